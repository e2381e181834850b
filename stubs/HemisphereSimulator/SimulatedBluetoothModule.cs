// Stand-in, part of the simulated Hemisphere receiver: the Bluetooth module behind the receiver's
// port A. The receiver relays $PJSI sentences to it ($JRELAY) and, while $JCONN joins the app's
// port to it, hands it every byte that is not a $J command. Its application answers $PJSI and
// AT+AB commands from what it holds; its bootloader takes a new application over YModem and then
// runs it, reporting the version the received file is named with.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace HemisphereSimulator
{
    public class SimulatedBluetoothModule
    {
        private const byte Soh = 0x01, Stx = 0x02, Eot = 0x04, Ack = 0x06, Nak = 0x15;
        private const string Menu = "\r\nDownload Application Image ------- 1\r\nEnter:";
        private static readonly Regex VersionInFileName = new Regex(@"(\d+\.\d+\.\d+)\.bin$");
        private readonly SimulatedHemisphereReceiver _unit;
        private readonly List<byte> _received = new List<byte>();
        private readonly List<byte> _image = new List<byte>();
        private State _state = State.Application;
        private string _fileName;
        private long _fileSize;
        private byte _nextBlock;

        public SimulatedBluetoothModule(SimulatedHemisphereReceiver unit)
        {
            _unit = unit;
            // Every AT+AB setting the module lists, as it ships until the app configures it: the
            // maker's identity, and plain values chosen for this stand-in.
            foreach (var setting in new[]
                     {
                         "DeviceName=Amp'ed Up!", "PIN=1234", "HostEvents=true", "COD=000000", "DefaultAuth=0", "ProfileRole=p",
                         "BLEModemMode=0", "EnableIAP=false", "iAPAppID=0", "IAPAppIDStr=", "iAPProtocolStrMain=", "iAPProtocolStrAlt=",
                         "iAP2LocationInfoName=", "AccName=", "AccManufacturer=", "AccModelNumber=Demo", "AccSerialNumber=Amp'ed Up!",
                         "StreamingSerial=true", "iAPAutoLaunchEnable=true", "iAP2HardwareVersion=", "iAP2ProductPlanUID=", "iAP2FirmwareVersion=",
                     })
            {
                var pair = setting.Split('=');
                Config[pair[0]] = pair[1];
            }
        }

        private enum State
        {
            Application,
            Bootloader,
            Receiving
        }

        public Version Version { get; set; } = new Version(2, 1, 0);
        public string Hardware { get; set; } = "BT53H";

        /// <summary>
        /// What the module holds, by key: $PJSI,CFG values (MODEL and SERIAL start as the unit's)
        /// and AT+AB config settings.
        /// </summary>
        public ConcurrentDictionary<string, string> Config { get; } = new ConcurrentDictionary<string, string>();

        /// <summary>False for a module that loses what a $PJSI,CFG write sets.</summary>
        public bool KeepsCfgWrites { get; set; } = true;

        /// <summary>The application image the bootloader received last; null until one is.</summary>
        public byte[] Image { get; private set; }

        /// <summary>
        /// Takes bytes sent to the module and gives its answer, or null when it answers nothing.
        /// </summary>
        public string Receive(byte[] data)
        {
            lock (_received)
            {
                if (_state == State.Receiving)
                {
                    _received.AddRange(data);
                    return ReceiveYModem();
                }
                var text = Encoding.ASCII.GetString(data);
                if (_state == State.Bootloader)
                {
                    if (text.Trim() != "1")
                    {
                        return Menu;
                    }
                    _state = State.Receiving;
                    _nextBlock = 0;
                    return "C";
                }
                var replies = text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Select(Answer).Where(r => r != null).ToList();
                return replies.Any() ? string.Concat(replies) : null;
            }
        }

        /// <summary>
        /// One line for the application: a $PJSI sentence or an AT+AB command.
        /// </summary>
        private string Answer(string line)
        {
            if (line.StartsWith("$PJSI,"))
            {
                var fields = line.Substring(6).Split('*')[0].Split(',');
                switch (fields[0])
                {
                    case "BUILD":
                        return SimulatedHemisphereReceiver.Sentence("PJSI,BUILD," + Version.ToString(3));
                    case "HWVER":
                        return SimulatedHemisphereReceiver.Sentence("PJSI,HWVER," + Hardware);
                    case "CFG" when fields.Length == 2:
                        var value = Config.GetOrAdd(fields[1], key => key == "MODEL" ? _unit.Model : key == "SERIAL" ? _unit.SerialNumber : "10");
                        return SimulatedHemisphereReceiver.Sentence("PJSI,CFG," + fields[1] + "," + value);
                    case "CFG":
                        if (KeepsCfgWrites)
                        {
                            Config[fields[1]] = fields[2];
                        }
                        return null;
                    case "BOOT":
                        _state = State.Bootloader;
                        return Menu;
                    default:
                        return null;
                }
            }
            var words = line.Split(new[] { ' ' }, 3);
            if (words[0] != "at+ab" || words.Length < 2)
            {
                return null;
            }
            switch (words[1])
            {
                case "config" when words.Length == 2:
                    return string.Concat(Config.Select(c => c.Key + " = " + c.Value + "\r\n")) + "HardwareType = " + Hardware + "\r\n";
                case "config":
                    var setting = words[2].Split(new[] { '=' }, 2);
                    Config[setting[0].Trim()] = setting.Length > 1 ? setting[1].Trim() : string.Empty;
                    return "at-ab ConfigOK\r\n";
                case "AutoReconnectSetup":
                    return "at-ab AutoReconnectSetupDone\r\n";
                case "reset":
                    return "at-ab -CommandMode-\r\n";
                case "invalidateapplication":
                    _state = State.Bootloader;
                    return Menu;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The YModem receive: block 0 names the file and its size, 1 KiB (or 128 byte) blocks
        /// carry it with a CRC-16, EOT ends the file, which becomes the application, and an empty
        /// block 0 ends the batch, after which the application runs.
        /// </summary>
        private string ReceiveYModem()
        {
            var reply = new StringBuilder();
            while (_received.Count > 0)
            {
                var start = _received[0];
                if (start == Eot)
                {
                    _received.RemoveAt(0);
                    if (_fileName != null)
                    {
                        Install();
                    }
                    _nextBlock = 0;
                    reply.Append((char)Ack).Append('C');
                    continue;
                }
                if (start != Soh && start != Stx)
                {
                    _received.RemoveAt(0);
                    continue;
                }
                var length = 3 + (start == Soh ? 128 : 1024) + 2;
                if (_received.Count < length)
                {
                    break;
                }
                var packet = _received.Take(length).ToArray();
                _received.RemoveRange(0, length);
                var data = packet.Skip(3).Take(length - 5).ToArray();
                if (packet[1] != (byte)~packet[2] || Crc16(data) != (packet[length - 2] << 8 | packet[length - 1]))
                {
                    reply.Append((char)Nak);
                    continue;
                }
                reply.Append((char)Ack);
                if (packet[1] != _nextBlock)
                {
                    // A block sent again after its ACK was lost.
                    continue;
                }
                if (_fileName == null)
                {
                    var header = Encoding.ASCII.GetString(data).Split('\0');
                    if (header[0].Length == 0)
                    {
                        // An empty block 0 ends the batch, and the application runs.
                        _state = State.Application;
                        break;
                    }
                    _fileName = header[0];
                    _fileSize = long.Parse(header[1]);
                    _image.Clear();
                    reply.Append('C');
                }
                else
                {
                    _image.AddRange(data);
                }
                _nextBlock++;
            }
            return reply.Length > 0 ? reply.ToString() : null;
        }

        private void Install()
        {
            Image = _image.Take((int)_fileSize).ToArray();
            var match = VersionInFileName.Match(_fileName);
            if (match.Success)
            {
                Version = new Version(match.Groups[1].Value);
            }
            _fileName = null;
        }

        /// <summary>
        /// CRC-16 (polynomial 0x1021, start 0) worked out bit by bit, as the message's bits come in.
        /// </summary>
        private static int Crc16(byte[] data)
        {
            var crc = 0;
            foreach (var b in data)
            {
                for (var bit = 7; bit >= 0; bit--)
                {
                    var feedback = ((crc >> 15) ^ (b >> bit)) & 1;
                    crc = ((crc << 1) & 0xFFFF) ^ (feedback * 0x1021);
                }
            }
            return crc;
        }
    }
}
