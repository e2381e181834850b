using System;
using System.Collections.Generic;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// A Hemisphere "$J..." command. Sent from a configuration page while another port than the
    /// connected one is configured, it goes out in the variant for that port.
    /// </summary>
    public abstract class HemisphereAsciiCommand : ReceiverCommand
    {
        protected const string SAVE = "SAVE";

        protected HemisphereAsciiCommand(string commandId, string command)
            : base(commandId, command)
        {
        }

        protected HemisphereAsciiCommand(string commandId, string command, string fixedReply)
            : base(commandId, command, fixedReply)
        {
        }

        protected HemisphereAsciiCommand(string commandId, byte[] command)
            : base(commandId, command)
        {
        }

        public ReceiverUpdateRates Rate { get; set; }

        /// <summary>
        /// Rewrites the last argument of the command to the given rate.
        /// </summary>
        public HemisphereAsciiCommand AtRate(ReceiverUpdateRates rate)
        {
            Rate = rate;
            var text = ToString();
            var comma = text.LastIndexOf(',');
            UpdateCommand((comma < 0 ? text : text.Substring(0, comma)) + "," + rate.AsHemisphereString() + "\r\n");
            return this;
        }

        /// <summary>
        /// Switches the command to its variant for the given port.
        /// </summary>
        public HemisphereAsciiCommand ForPort(Port port)
        {
            UpdateCommand(PopulateAlternateAsciiCommands(CommandId, AsciiCommand)[port]);
            return this;
        }

        public virtual Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command)
        {
            throw new NotImplementedException($"{commandId} has no per-port variants");
        }

        /// <summary>
        /// "$JASC,GPGGA,1\r\n" for PORTB becomes "$JASC,GPGGA,1,PORTB\r\n" (",SAVE" appended when saving).
        /// </summary>
        protected string AppendPortToCommand(string command, Port port, bool save)
        {
            return command.TrimEnd('\r', '\n') + "," + port + (save ? "," + SAVE : string.Empty) + "\r\n";
        }

        protected internal override void OnSend(IGnssReceiver receiver, bool originatesAtConfiguration)
        {
            if (originatesAtConfiguration && receiver is HemisphereReceiver hemisphere && !hemisphere.IsConfiguringConnectedPort)
            {
                string alternate = null;
                try
                {
                    PopulateAlternateAsciiCommands(CommandId, AsciiCommand).TryGetValue(hemisphere.PortToConfigure, out alternate);
                }
                catch (NotImplementedException)
                {
                }
                if (!string.IsNullOrEmpty(alternate))
                {
                    StartTimer();
                    receiver.DataProvider.SendCommand(alternate);
                    return;
                }
            }
            base.OnSend(receiver, originatesAtConfiguration);
        }
    }
}
