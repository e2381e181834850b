/*
 * Sends $JSHOW and collects its multi-line reply into a dictionary keyed by line type, then offers
 * readers for single settings. The base parser splits each line into fields and passes each one to
 * OnFieldParsed, which buffers it. When a line completes, ProcessChar files the buffered fields
 * under the type named by the first field. TryParse decides when the whole reply has ended. The
 * extension methods read the mask, the age and the modes from the dictionary, returning null or an
 * empty list when a value is absent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// $JSHOW: the receiver's configuration as lines "$&gt;JSHOW,TYPE,data...", e.g.
    /// "$&gt;JSHOW,ASC,GPGGA,1.0,OTHER", "$&gt;JSHOW,BAUD,19200", "$&gt;JSHOW,MASK,5",
    /// "$&gt;JSHOW,MODE,SURETRACK", "$&gt;JSHOW,THISPORT,PORTA". The reply is complete when other
    /// data follows whole JSHOW lines, or when the wait runs out after some lines arrived.
    /// </summary>
    public class JshowCommand : HemisphereAsciiCommand
    {
        /// <summary>
        /// Holds the fields of the line being parsed; cleared after each line is filed.
        /// </summary>
        private readonly List<string> _line = new List<string>();
        /// <summary>
        /// Counts the lines filed so far; completion is only considered once it is above zero.
        /// </summary>
        private int _lineCount;
        private bool _ended;

        public enum JshowType
        {
            Other,
            Asc,
            Bin,
            Baud,
            Mask,
            Age,
            Mode,
            ThisPort
        }

        public JshowCommand()
            : base("JSHOW", "$JSHOW\r\n")
        {
        }

        public Port ConnectedPort
        {
            get
            {
                Port port;
                // A missing or unknown THISPORT leaves the default PORTA, so PORTA and "unknown"
                // look the same.
                Enum.TryParse(GetThisPortName(), out port);
                return port;
            }
        }

        public bool Expired { get; set; }

        public ConcurrentDictionary<JshowType, List<JshowResponse>> Response { get; private set; }

        public IList<JMode> GetEnabledModes(IGnssReceiver receiver)
        {
            // Null until a line has been parsed; an empty list when there are no MODE lines.
            return Response?.GetEnabledModes();
        }

        public string GetThisPortName()
        {
            List<JshowResponse> lines = null;
            Response?.TryGetValue(JshowType.ThisPort, out lines);
            return lines?.FirstOrDefault()?.Data.FirstOrDefault();
        }

        public override ParseResult TryParse(ReceiverReplyArgs args)
        {
            var result = base.TryParse(args);
            // The reply is complete when at least one line was filed, the parser is between lines,
            // the result is not Failed, and either non-JSHOW data was seen or this chunk had no
            // bytes. Leftover unhandled data is reported as CompleteWithRemainder.
            if (_lineCount > 0 && State == ParseState.None && result != ParseResult.Failed && (_ended || args.BinaryData.Length == 0))
            {
                return args.UnhandledData.Count > 0 ? ParseResult.CompleteWithRemainder : ParseResult.Complete;
            }
            return result;
        }

        protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            var result = base.ProcessChar(ch, args);
            // A character the base parser does not handle, arriving between lines after one has
            // been filed, marks the end of the reply.
            if (result == ParseResult.Unhandled && _lineCount > 0 && State == ParseState.None)
            {
                _ended = true;
            }
            if (result != ParseResult.Complete)
            {
                return result;
            }
            // The dictionary is created on the first completed line only, so Response stays null
            // until then; later lines, including those of a repeated reply, add to it.
            if (_lineCount++ == 0)
            {
                Response = new ConcurrentDictionary<JshowType, List<JshowResponse>>();
            }
            JshowType type;
            // A line with no fields, or with a first field that is not a JshowType name, is filed
            // under Other.
            if (_line.Count == 0 || !Enum.TryParse(_line[0], true, out type))
            {
                type = JshowType.Other;
            }
            // The stored data leaves out the type, so "BAUD,19200" stores ["19200"].
            Response.GetOrAdd(type, t => new List<JshowResponse>()).Add(new JshowResponse(_line.Skip(1).ToList()));
            _line.Clear();
            return ParseResult.Handled;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            _line.Add(fieldData);
            return true;
        }
    }

    /// <summary>
    /// The data of one JSHOW line after its type.
    /// </summary>
    public class JshowResponse
    {
        public JshowResponse(List<string> data)
        {
            Data = data;
        }

        public List<string> Data { get; }

        public double GetDouble(int index)
        {
            double value;
            // An out-of-range index and a non-numeric field both give 0, so 0 cannot be told apart
            // from a missing value.
            return index < Data.Count && double.TryParse(Data[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }
    }

    public static class JshowResponseExtensions
    {
        public static int? GetMask(this IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response)
        {
            return GetInt(response, JshowCommand.JshowType.Mask);
        }

        public static int? GetAge(this IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response)
        {
            return GetInt(response, JshowCommand.JshowType.Age);
        }

        public static IList<JMode> GetEnabledModes(this IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response)
        {
            List<JshowResponse> lines;
            if (response == null || !response.TryGetValue(JshowCommand.JshowType.Mode, out lines))
            {
                return new List<JMode>();
            }
            var modes = new List<JMode>();
            // Reads every field of every MODE line, skipping unknown names and duplicates.
            foreach (var name in lines.SelectMany(l => l.Data))
            {
                JMode mode;
                if (Enum.TryParse(name, true, out mode) && !modes.Contains(mode))
                {
                    modes.Add(mode);
                }
            }
            return modes;
        }

        private static int? GetInt(IReadOnlyDictionary<JshowCommand.JshowType, List<JshowResponse>> response, JshowCommand.JshowType type)
        {
            List<JshowResponse> lines;
            int value;
            // Reads only the first field of the first line of that type, so "MASK,5" gives 5;
            // anything missing or non-numeric gives null.
            if (response != null && response.TryGetValue(type, out lines) && lines.Count > 0 && lines[0].Data.Count > 0
                && int.TryParse(lines[0].Data[0], out value))
            {
                return value;
            }
            return null;
        }
    }
}
