// Stand-in: a simulated Hemisphere (Geode) GNSS receiver behind an IGnssDataProvider. There is no
// receiver on this machine. It streams NMEA made from its own state (position, fix, satellites) at
// its own rate, answers the $J commands the code sends, holds what they set, and takes RTCM bytes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using GARRINIX.Devices;
using GARRINIX.Nmea;

namespace HemisphereSimulator
{
    public class SimulatedSatellite
    {
        public SimulatedSatellite(string talker, int prn, int elevation, int azimuth, int snr, bool used)
        {
            Talker = talker;
            Prn = prn;
            Elevation = elevation;
            Azimuth = azimuth;
            Snr = snr;
            Used = used;
        }

        public string Talker { get; }
        public int Prn { get; }
        public int Elevation { get; }
        public int Azimuth { get; }
        public int Snr { get; }
        public bool Used { get; }
    }

    public class SimulatedHemisphereReceiver : IGnssDataProvider, IDisposable
    {
        // What this port streams at the epoch rate until a $JASC changes it; GSV is streamed for
        // every constellation while any talker's GSV is on.
        private static readonly string[] Streamed = { "GNGGA", "GNRMC", "GNVTG", "GNGSA", "GPGSV" };
        private readonly BlockingCollection<byte[]> _output = new BlockingCollection<byte[]>();
        private Thread _worker;
        private volatile bool _enabled;
        private DateTime _clock = DateTime.UtcNow;
        private volatile bool _bridged;
        private DateTime _lastCorrection;

        public SimulatedHemisphereReceiver()
        {
            BluetoothModule = new SimulatedBluetoothModule(this);
        }

        public event EventHandler<GnssDataReceivedEventArgs> DataReceived;
        public event EventHandler<GnssDeviceErrorEventArgs> Error;
        public event EventHandler<bool> IsEnabledChanged;
        public event EventHandler PulseReceived;

        // The receiver's state; change it while running and the NMEA follows.
        public double Latitude { get; set; } = 51.4779;
        public double Longitude { get; set; } = -0.0015;
        public double Altitude { get; set; } = 45.2;
        public int FixQuality { get; set; } = 1;
        public List<SimulatedSatellite> Satellites { get; set; } = new List<SimulatedSatellite>();
        public TimeSpan EpochPeriod { get; set; } = TimeSpan.FromMilliseconds(200);
        public string GpsEngine { get; set; } = "DF5r";
        public string Model { get; set; } = "GNS3M";
        public string SerialNumber { get; set; } = "1234-5678";
        /// <summary>What $JK,SHOW reports: expiry (MM/dd/yyyy), active and downgrade features (hex), max rate (Hz).</summary>
        public string Subscription { get; set; } = "12/31/2099,1F,0,20";
        /// <summary>When true the receiver sends nothing at all (a dead port).</summary>
        public bool Silent { get; set; }
        /// <summary>The receiver's port the app is connected on, as $JSHOW reports it (PORTU: USB).</summary>
        public string ThisPort { get; set; } = "PORTA";
        public SimulatedBluetoothModule BluetoothModule { get; }

        // What the commands set, by setting name (e.g. "JASC,GPGGA" -> "1", "JMASK" -> "5").
        public ConcurrentDictionary<string, string> Settings { get; } = new ConcurrentDictionary<string, string>();
        public List<string> CommandsReceived { get; } = new List<string>();
        /// <summary>The correction (RTCM) bytes sent to the receiver, in order.</summary>
        public List<byte> Corrections { get; } = new List<byte>();

        public bool IsEnabled => _enabled;

        public void Enable()
        {
            _enabled = true;
            _worker = new Thread(Run) { IsBackground = true, Name = "Simulated receiver" };
            _worker.Start();
            IsEnabledChanged?.Invoke(this, true);
        }

        public void Disable()
        {
            _enabled = false;
            _worker?.Join();
            IsEnabledChanged?.Invoke(this, false);
        }

        public void Dispose()
        {
            if (_enabled)
            {
                Disable();
            }
        }

        public void SendCommand(string text)
        {
            SendCommand(Encoding.ASCII.GetBytes(text));
        }

        public void SendCommand(byte[] data)
        {
            var text = Encoding.ASCII.GetString(data);
            if (!text.StartsWith("$J"))
            {
                if (_bridged)
                {
                    // $JCONN joined this port to the Bluetooth module's: the bytes are the module's.
                    Output(BluetoothModule.Receive(data));
                    return;
                }
                // RTCM corrections: the receiver's correction input.
                lock (Corrections)
                {
                    Corrections.AddRange(data);
                }
                _lastCorrection = DateTime.UtcNow;
                return;
            }
            // A command runs once its line ends: text after the last line end is not run.
            var end = text.LastIndexOf("\r\n", StringComparison.Ordinal);
            foreach (var line in text.Substring(0, Math.Max(end, 0)).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                lock (CommandsReceived)
                {
                    CommandsReceived.Add(line);
                }
                Output(Answer(line.Substring(1)));
            }
        }

        private void Output(string reply)
        {
            if (reply != null && !Silent)
            {
                _output.Add(Encoding.ASCII.GetBytes(reply));
            }
        }

        public override string ToString()
        {
            return "SIM@115200";
        }

        internal static string Sentence(string body)
        {
            return "$" + body + "*" + NmeaString.ComputeChecksum(body) + "\r\n";
        }

        private static string Nmea(double degrees, int degreeDigits)
        {
            var abs = Math.Abs(degrees);
            var whole = Math.Floor(abs);
            return whole.ToString(new string('0', degreeDigits), CultureInfo.InvariantCulture)
                   + ((abs - whole) * 60).ToString("00.0000000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The reply to one command, or null for a command this receiver does not know.
        /// </summary>
        private string Answer(string command)
        {
            var parts = command.Split(',');
            var name = parts[0];
            switch (name)
            {
                case "JT":
                    return "$>JT," + GpsEngine + ",AUTO\r\n";
                case "JI":
                    return $"$>JI,{SerialNumber},1,7,05032019,01/01/2020,12/31/2099,6.4Aa02,1.0\r\n";
                case "JSHOW":
                    return Jshow();
                case "JK" when parts.Length > 1 && parts[1] == "SHOW":
                    return "$>JK,SHOW," + Subscription + "\r\n";
                case "JK" when parts.Length > 1 && Regex.IsMatch(parts[1], "^[0-9]{8}[0-9A-F]{2}[0-9]{2}.{44}$"):
                    // A code carries what it unlocks in its first 12 characters: expiry (MMddyyyy),
                    // active features (hex) and max rate (Hz).
                    var code = parts[1];
                    Subscription = $"{code.Substring(0, 2)}/{code.Substring(2, 2)}/{code.Substring(4, 4)},{code.Substring(8, 2)},0,{int.Parse(code.Substring(10, 2))}";
                    return "$> Subscription Accepted\r\n";
                case "JRELAY":
                    return BluetoothModule.Receive(Encoding.ASCII.GetBytes(string.Join(",", parts.Skip(2)) + "\r\n"));
                case "JCONN":
                    // $JCONN,<port>,<port> joins this port to the Bluetooth module's (A) until $JCONN,X.
                    _bridged = parts.Length == 3 && parts.Skip(1).Any(p => p.EndsWith("A")) && parts.Skip(1).Any(p => ThisPort.EndsWith(p));
                    return "$>\r\n";
                case "JASC":
                case "JBIN":
                case "JMODE":
                    // Output set for another port than this one is held as "OTHER", as JSHOW reports it.
                    var other = parts.Length > 3 && parts[3] != ThisPort ? ",OTHER" : string.Empty;
                    return Set(name + "," + parts[1] + other, parts.Length > 2 ? parts[2] : string.Empty);
                case "JDIFFX" when parts.Length > 1:
                    // The correction sources it includes: the INCLUDE query lists them, INCLUDE or
                    // EXCLUDE with sources adds or takes them out.
                    var sources = Settings.GetOrAdd("JDIFFX,INCLUDE", Default("JDIFFX,INCLUDE")).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2)
                    {
                        return parts[1] == "INCLUDE" ? "$>JDIFFX,INCLUDE," + string.Join(",", sources) + "\r\n" : null;
                    }
                    return Set("JDIFFX,INCLUDE", string.Join(",", parts[1] == "INCLUDE" ? sources.Union(parts.Skip(2)) : sources.Except(parts.Skip(2))));
                case "JDIFF":
                case "JMASK":
                case "JAGE":
                case "JWAASPRN":
                case "JFREQ":
                case "JATLAS":
                case "JSIGNAL":
                    // These hold one value, or one per sub-command ("JATLAS,LIMIT", "JSIGNAL,INCLUDE").
                    var keyed = name == "JATLAS" || name == "JSIGNAL";
                    var fields = keyed ? 2 : 1;
                    var key = string.Join(",", parts.Take(fields));
                    if (parts.Length <= fields)
                    {
                        var held = Settings.GetOrAdd(key, Default(key));
                        return "$>" + key + (held.Length > 0 ? "," + held : string.Empty) + "\r\n";
                    }
                    return Set(key, name == "JDIFF" ? parts[1] + "," + parts[1] : string.Join(",", parts.Skip(fields)));
                case "JNMEA":
                    if (parts.Length == 2)
                    {
                        return $"$>JNMEA,{parts[1]},{Settings.GetOrAdd("JNMEA," + parts[1], "8")}\r\n";
                    }
                    return Set("JNMEA," + parts[1], parts[2]);
                case "JSAVE":
                case "JOFF":
                case "JPHOENIX":
                    return Set(command, string.Empty);
                case "JBAUD":
                    // Held per port; without a port it is this one's.
                    Settings["JBAUD," + (parts.Length > 2 ? parts[2] : ThisPort)] = parts[1];
                    return "$>" + command + "\r\n";
                case "JRESET":
                    Settings.Clear();
                    return "$> Resetting Memory\r\n";
                default:
                    return null;
            }
        }

        private static string Default(string key)
        {
            switch (key)
            {
                case "JDIFF": return "SBAS,SBAS";
                case "JMASK": return "5";
                case "JAGE": return "1800";
                case "JWAASPRN": return "AUTO";
                case "JFREQ": return "AUTO";
                case "JATLAS,LIMIT": return "HORI,0.500";
                case "JSIGNAL,INCLUDE": return "L1CA,L2P,G1,G2,E1BC,B1";
                case "JSIGNAL,EXCLUDE": return string.Empty;
                default: return "ATLAS,SBAS,RTCM3,CMR,ROX";
            }
        }

        private string Jshow()
        {
            var text = new StringBuilder();
            text.Append($"$>JSHOW,BAUD,{Settings.GetOrAdd("JBAUD," + ThisPort, "115200")}\r\n$>JSHOW,THISPORT,{ThisPort}\r\n");
            Settings.GetOrAdd("JBAUD,PORTB", "19200");
            foreach (var baud in Settings.Where(s => s.Key.StartsWith("JBAUD,") && s.Key != "JBAUD," + ThisPort))
            {
                text.Append($"$>JSHOW,BAUD,{baud.Value},{baud.Key.Substring(6)}\r\n");
            }
            foreach (var asc in Outputs().Where(o => o.Value != "0"))
            {
                var key = asc.Key.Split(',');
                text.Append($"$>JSHOW,{key[0].Substring(1)},{key[1]},{asc.Value}{(key.Length > 2 ? "," + key[2] : string.Empty)}\r\n");
            }
            text.Append($"$>JSHOW,MASK,{Settings.GetOrAdd("JMASK", "5")}\r\n$>JSHOW,AGE,{Settings.GetOrAdd("JAGE", "1800")}\r\n");
            foreach (var mode in Settings.Where(s => s.Key.StartsWith("JMODE,") && s.Value == "YES"))
            {
                text.Append($"$>JSHOW,MODE,{mode.Key.Substring(6)}\r\n");
            }
            return text.ToString();
        }

        /// <summary>
        /// The $JASC and $JBIN outputs with their rates: the streamed ones, then what the commands set.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> Outputs()
        {
            var rate = (1000 / EpochPeriod.TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
            return Streamed.Select(s => "JASC," + s).Where(k => !Settings.ContainsKey(k)).Select(k => new KeyValuePair<string, string>(k, rate))
                .Concat(Settings.Where(s => s.Key.StartsWith("JASC,") || s.Key.StartsWith("JBIN,")));
        }

        private string Set(string key, string value)
        {
            Settings[key] = value;
            return "$>\r\n";
        }

        private void Run()
        {
            var next = DateTime.UtcNow;
            while (_enabled)
            {
                if (DateTime.UtcNow >= next)
                {
                    next += EpochPeriod;
                    _clock += EpochPeriod;
                    if (!Silent && !_bridged)
                    {
                        _output.Add(Encoding.ASCII.GetBytes(Epoch()));
                    }
                }
                byte[] data;
                while (_output.TryTake(out data, 5))
                {
                    DataReceived?.Invoke(this, new GnssDataReceivedEventArgs(data, TimeSpan.Zero));
                }
            }
        }

        /// <summary>
        /// The fix reported: RTK (4) while corrections arrive (the last within 2 s), else FixQuality.
        /// </summary>
        private int Fix => DateTime.UtcNow - _lastCorrection < TimeSpan.FromSeconds(2) ? 4 : FixQuality;

        /// <summary>
        /// One epoch: GGA, RMC, VTG, then GSA and GSV for each constellation, all from the state;
        /// each only while this port outputs it.
        /// </summary>
        private string Epoch()
        {
            var outputs = Outputs().Where(o => o.Value != "0" && !o.Key.EndsWith(",OTHER")).Select(o => o.Key).ToList();
            bool Streams(string sentence) => outputs.Any(k => k.EndsWith(sentence));
            // One fix for the whole epoch, so its sentences agree.
            var fix = Fix;
            var inv = CultureInfo.InvariantCulture;
            var time = _clock.ToString("HHmmss.ff", inv);
            var lat = Nmea(Latitude, 2) + "," + (Latitude < 0 ? "S" : "N");
            var lon = Nmea(Longitude, 3) + "," + (Longitude < 0 ? "W" : "E");
            var sats = Satellites.ToList();
            var text = new StringBuilder();
            if (Streams("GGA"))
            {
                text.Append(Sentence(string.Format(inv, "GNGGA,{0},{1},{2},{3},{4:00},0.9,{5:0.000},M,47.0,M,{6},{7}", time, lat, lon, fix,
                    sats.Count(s => s.Used), Altitude, fix >= 2 ? "1.0" : "", fix >= 2 ? "0100" : "")));
            }
            if (Streams("RMC"))
            {
                text.Append(Sentence(string.Format(inv, "GNRMC,{0},{1},{2},{3},0.02,12.5,{4},,,{5}", time, fix > 0 ? "A" : "V", lat, lon,
                    _clock.ToString("ddMMyy", inv), fix >= 4 ? "R" : fix >= 2 ? "D" : "A")));
            }
            if (Streams("VTG"))
            {
                text.Append(Sentence("GNVTG,12.5,T,10.1,M,0.02,N,0.04,K,A"));
            }
            foreach (var group in sats.GroupBy(s => s.Talker))
            {
                var used = group.Where(s => s.Used).Select(s => s.Prn.ToString(inv)).Concat(Enumerable.Repeat("", 12)).Take(12);
                if (Streams("GSA"))
                {
                    text.Append(Sentence("GNGSA,A," + (fix > 0 ? "3" : "1") + "," + string.Join(",", used) + ",1.6,0.9,1.3"));
                }
                var list = group.ToList();
                var count = Streams("GSV") ? (list.Count + 3) / 4 : 0;
                for (var i = 0; i < count; i++)
                {
                    var body = string.Format(inv, "{0}GSV,{1},{2},{3:00}", group.Key, count, i + 1, list.Count);
                    foreach (var s in list.Skip(i * 4).Take(4))
                    {
                        body += string.Format(inv, ",{0:00},{1:00},{2:000},{3:00}", s.Prn, s.Elevation, s.Azimuth, s.Snr);
                    }
                    text.Append(Sentence(body));
                }
            }
            return text.ToString();
        }
    }
}
