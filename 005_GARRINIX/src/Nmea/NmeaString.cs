using System;
using System.Globalization;

namespace GARRINIX.Nmea
{
    /// <summary>
    /// One NMEA 0183 sentence: "$TTMMM,f0,f1,...*hh". Subclasses read their fields in
    /// <see cref="OnParse"/>. Sentences that carry only a time of day are dated with
    /// <see cref="DateBasis"/>, the date of the last RMC or ZDA, so that times of every sentence
    /// compare on one basis.
    /// </summary>
    public class NmeaString
    {
        private static readonly string[] WhiteList = { "$RD1," };
        private static long _dateBasisTicks;

        /// <summary>
        /// The date used for sentences that carry only a time: the last RMC/ZDA date, else today (UTC).
        /// </summary>
        public static DateTime DateBasis
        {
            get
            {
                var ticks = System.Threading.Interlocked.Read(ref _dateBasisTicks);
                return ticks == 0 ? DateTime.UtcNow.Date : new DateTime(ticks);
            }
        }

        public string Checksum { get; private set; }

        public string[] Fields { get; private set; }

        /// <summary>
        /// The message id without talker, e.g. "GGA", "PJSI", "RD1".
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// The sentence with '$' and checksum, without the line end.
        /// </summary>
        public string RawString { get; private set; }

        /// <summary>
        /// The two-letter talker ("GP", "GN"...); empty for proprietary sentences.
        /// </summary>
        public string Talker { get; private set; }

        public static string GetMessage(string sentence)
        {
            var header = GetHeader(sentence);
            if (header.Length == 5 && header[0] != 'P')
            {
                return header.Substring(2);
            }
            return header;
        }

        public static bool HasValidChecksum(string sentence)
        {
            var star = sentence.LastIndexOf('*');
            if (!sentence.StartsWith("$") || star < 0 || sentence.Length < star + 3)
            {
                return false;
            }
            return string.Equals(ComputeChecksum(sentence.Substring(1, star - 1)), sentence.Substring(star + 1, 2), StringComparison.OrdinalIgnoreCase);
        }

        public static string ComputeChecksum(string body)
        {
            byte sum = 0;
            foreach (var ch in body)
            {
                sum ^= (byte)ch;
            }
            return sum.ToString("X2");
        }

        /// <summary>
        /// True for "$" followed by an alphanumeric header ("$BIN" binary frames are not NMEA).
        /// Whitelisted sentences ($RD1) carry no checksum.
        /// </summary>
        public static bool IsNmeaString(string line, out bool isWhiteListed)
        {
            isWhiteListed = false;
            if (line == null || line.Length < 4 || line[0] != '$' || line.StartsWith("$BIN"))
            {
                return false;
            }
            var header = GetHeader(line);
            if (header.Length < 3)
            {
                return false;
            }
            foreach (var ch in header)
            {
                if (!char.IsLetterOrDigit(ch) || ch > 127)
                {
                    return false;
                }
            }
            foreach (var prefix in WhiteList)
            {
                isWhiteListed |= line.StartsWith(prefix);
            }
            return true;
        }

        /// <summary>
        /// Gives the time of sentences that carry one, on the same date basis for every type.
        /// </summary>
        public static bool TryGetTimeStamp(string messageType, string line, out DateTime utc)
        {
            NmeaString sentence = null;
            switch (messageType)
            {
                case "GGA": TryParseString(line, out NmeaStringGga gga); sentence = gga; break;
                case "RMC": TryParseString(line, out NmeaStringRmc rmc); sentence = rmc; break;
                case "GLL": TryParseString(line, out NmeaStringGll gll); sentence = gll; break;
                case "GNS": TryParseString(line, out NmeaStringGns gns); sentence = gns; break;
                case "GST": TryParseString(line, out NmeaStringGst gst); sentence = gst; break;
                case "GBS": TryParseString(line, out NmeaStringGbs gbs); sentence = gbs; break;
                case "ZDA": TryParseString(line, out NmeaStringZda zda); sentence = zda; break;
            }
            var time = (sentence as ITimedSentence)?.UtcTime;
            utc = time ?? default(DateTime);
            return time.HasValue;
        }

        /// <summary>
        /// Parses a sentence into <typeparamref name="T"/>; false, never an exception, when it is
        /// not one or its checksum is wrong.
        /// </summary>
        public static bool TryParseString<T>(string raw, out T result, bool ignoreChecksum = false) where T : NmeaString, new()
        {
            result = null;
            bool whiteListed;
            raw = raw?.Trim();
            if (!IsNmeaString(raw, out whiteListed))
            {
                return false;
            }
            var star = raw.LastIndexOf('*');
            if (!ignoreChecksum && !whiteListed && !HasValidChecksum(raw))
            {
                return false;
            }
            var body = star > 0 ? raw.Substring(1, star - 1) : raw.Substring(1);
            var parts = body.Split(',');
            var sentence = new T
            {
                RawString = raw,
                Checksum = star > 0 ? raw.Substring(star + 1) : string.Empty,
                Message = GetMessage(raw),
                Talker = parts[0].Length == 5 && parts[0][0] != 'P' ? parts[0].Substring(0, 2) : string.Empty,
                Fields = new string[parts.Length - 1]
            };
            Array.Copy(parts, 1, sentence.Fields, 0, sentence.Fields.Length);
            try
            {
                if (!sentence.OnParse())
                {
                    return false;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                return false;
            }
            result = sentence;
            return true;
        }

        public override string ToString()
        {
            return RawString;
        }

        protected virtual bool OnParse()
        {
            return true;
        }

        protected string Field(int index)
        {
            return index < Fields.Length ? Fields[index] : string.Empty;
        }

        protected double? Double(int index)
        {
            var text = Field(index);
            return text.Length == 0 ? (double?)null : double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        protected int? Int(int index)
        {
            var text = Field(index);
            return text.Length == 0 ? (int?)null : int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An hhmmss.ss field dated with <see cref="DateBasis"/>, or with the given date.
        /// </summary>
        protected DateTime? Time(int index, DateTime? date = null)
        {
            var text = Field(index);
            if (text.Length < 6)
            {
                return null;
            }
            var time = new TimeSpan(0, int.Parse(text.Substring(0, 2)), int.Parse(text.Substring(2, 2)), int.Parse(text.Substring(4, 2)))
                       + TimeSpan.FromSeconds(text.Length > 7 ? double.Parse("0" + text.Substring(6), CultureInfo.InvariantCulture) : 0);
            return DateTime.SpecifyKind((date ?? DateBasis) + time, DateTimeKind.Utc);
        }

        protected static void SetDateBasis(DateTime date)
        {
            System.Threading.Interlocked.Exchange(ref _dateBasisTicks, date.Date.Ticks);
        }

        private static string GetHeader(string sentence)
        {
            var end = sentence.IndexOfAny(new[] { ',', '*' });
            return (end < 0 ? sentence : sentence.Substring(0, end)).TrimStart('$');
        }
    }

    /// <summary>
    /// A sentence that carries a UTC time.
    /// </summary>
    public interface ITimedSentence
    {
        DateTime? UtcTime { get; }
    }
}
