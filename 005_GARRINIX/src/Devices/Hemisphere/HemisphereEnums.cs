/*
 * Enumerations and small types shared by the Hemisphere receiver code, plus helpers that turn some
 * of them into command or display text. Several enums need their member names to match the
 * receiver's text exactly, because callers format them with ToString or read them with
 * Enum.TryParse. NotificationHelper holds a static callback through which user messages leave this
 * code. Binary1Message and BinaryMessageHeader are plain data holders.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// Receiver ports; the names are sent to the receiver.
    /// </summary>
    public enum Port
    {
        /// <summary>
        /// The names are written into commands as they stand, for example ",PORTB", so renaming a
        /// member changes the text sent.
        /// </summary>
        PORTA,
        PORTB,
        PORTU
    }

    /// <summary>
    /// Baud rates; the values are the rates.
    /// </summary>
    public enum BaudRate
    {
        /// <summary>
        /// A parsed rate such as 19200 casts straight to B19200.
        /// </summary>
        Unknown = 0,
        B4800 = 4800,
        B9600 = 9600,
        B19200 = 19200,
        B38400 = 38400,
        B57600 = 57600,
        B115200 = 115200
    }

    /// <summary>
    /// GPS engines as the $JT reply names them.
    /// </summary>
    public enum GpsEngine
    {
        None = 0,
        X5,
        DF5r
    }

    public enum HemisphereNmeaSentences
    {
        Gbs,
        Gga,
        Gll,
        Gns,
        Gsa,
        Gst,
        Gsv,
        Rmc,
        Vtg,
        Zda,
        D1
    }

    /// <summary>
    /// Binary messages by their BIN number; Handler is the parser of the binary stream.
    /// </summary>
    public enum HemisphereBinaryMessages
    {
        None = 0,
        /// <summary>
        /// Handler and None share the value 0, so they compare equal and cannot be told apart.
        /// </summary>
        Handler = None,
        Bin1 = 1,
        Bin35 = 35,
        Bin36 = 36,
        Bin65 = 65,
        Bin66 = 66,
        Bin76 = 76,
        Bin93 = 93,
        Bin94 = 94,
        Bin95 = 95
    }

    /// <summary>
    /// The navigation mode of a BIN1 message.
    /// </summary>
    public enum HemisphereNavMode
    {
        NoFix = 0,
        Fix2DNoDiff = 1,
        Fix3DNoDiff = 2,
        Fix2DDiff = 3,
        Fix3DDiff = 4,
        RtkFloat = 5,
        RtkFixed = 6,
        Manual = 7
    }

    /// <summary>
    /// Correction sources as JDIFF and JDIFFX name them.
    /// </summary>
    public enum CorrectionSourceType
    {
        /// <summary>
        /// The names go into JDIFFX text unchanged and are parsed from replies ignoring case;
        /// values follow declaration order starting with None = 0.
        /// </summary>
        None,
        ATLAS,
        SBAS,
        NTRIP,
        NTRIP_CONNECTING,
        GALHAS,
        RTCM3,
        CMR,
        ROX
    }

    public enum CorrectionOption
    {
        Unknown,
        Auto,
        SBAS,
        ATLAS,
        NTRIP,
        GALHAS,
        None
    }

    public enum SBAS
    {
        None,
        Auto,
        WAAS,
        EGNOS,
        MSAS,
        GAGAN,
        SDCM,
        SouthPAN
    }

    /// <summary>
    /// JMODE flags; the upper-case names are sent.
    /// </summary>
    public enum JMode
    {
        /// <summary>
        /// The names are upper-cased for JMODE commands and parsed ignoring case from JSHOW MODE
        /// lines, so SureTrack matches "SURETRACK".
        /// </summary>
        SureTrack,
        Mixed,
        NullNmea,
        SbasR,
        Tunnel,
        GloFix,
        L1Only
    }

    public enum ReceiverEnvironment
    {
        OpenSky,
        Forest,
        Fast,
        Custom
    }

    public enum JDiffXCommandTypes
    {
        INCLUDE,
        EXCLUDE
    }

    public enum BatteryReportRate
    {
        /// <summary>
        /// Off is the default value, which lookups fall back to when nothing matches.
        /// </summary>
        Off,
        OneSecond,
        TenSecond,
        Minute
    }

    public enum CaptureType
    {
        Nmea,
        Binary
    }

    public enum Severity
    {
        Normal,
        Warning,
        Error
    }

    public enum UserNotificationActionGroup
    {
        None,
        NtripConfiguration
    }

    /// <summary>
    /// The values are bits that combine. ExpirableSubscriptions (7) covers the three Atlas tiers;
    /// MultiConstellation (8) and MultiFrequency (16) are outside it and never drop out on expiry.
    /// </summary>
    [Flags]
    public enum SubscriptionFeatures
    {
        None = 0,
        AtlasBasic = 1,
        AtlasH30 = 2,
        AtlasH10 = 4,
        MultiConstellation = 8,
        MultiFrequency = 16,
        ExpirableSubscriptions = AtlasBasic | AtlasH30 | AtlasH10
    }

    public static class HemisphereEnumExtensions
    {
        /// <summary>
        /// The CFG,BAT value: the report period in seconds, 0 for off.
        /// </summary>
        public static string AsHzString(this BatteryReportRate rate)
        {
            // The value is a period in seconds; Off and any unlisted value give "0".
            switch (rate)
            {
                case BatteryReportRate.OneSecond: return "1";
                case BatteryReportRate.TenSecond: return "10";
                case BatteryReportRate.Minute: return "60";
                default: return "0";
            }
        }

        public static string ToFriendlyString(this SubscriptionFeatures features)
        {
            // None is handled first because it has no entry in the name table and would otherwise
            // produce an empty string.
            return features == SubscriptionFeatures.None ? "None" : string.Join(", ", features.ToFriendlyStringCollection());
        }

        public static IEnumerable<string> ToFriendlyStringCollection(this SubscriptionFeatures features)
        {
            // ExpirableSubscriptions has no entry, so a combined value lists its single tiers;
            // 0x0B gives Atlas Basic, Atlas H30 and Multi-Constellation.
            var names = new Dictionary<SubscriptionFeatures, string>
            {
                { SubscriptionFeatures.AtlasBasic, "Atlas Basic" },
                { SubscriptionFeatures.AtlasH30, "Atlas H30" },
                { SubscriptionFeatures.AtlasH10, "Atlas H10" },
                { SubscriptionFeatures.MultiConstellation, "Multi-Constellation" },
                { SubscriptionFeatures.MultiFrequency, "Multi-Frequency" }
            };
            return names.Where(n => features.HasFlag(n.Key)).Select(n => n.Value).ToList();
        }
    }

    /// <summary>
    /// Geode model numbers ("GNS3M", "GNS3S", "GNS3H").
    /// </summary>
    public static class GeodeModelNames
    {
        /// <summary>
        /// A null model gives false, and case is ignored. IsGns3 accepts any model that starts with
        /// "GNS3".
        /// </summary>
        public static bool IsGns3(string modelNumber) => modelNumber?.StartsWith("GNS3", StringComparison.OrdinalIgnoreCase) ?? false;
        public static bool IsGns3H(string modelNumber) => string.Equals(modelNumber, "GNS3H", StringComparison.OrdinalIgnoreCase);
        public static bool IsGns3M(string modelNumber) => string.Equals(modelNumber, "GNS3M", StringComparison.OrdinalIgnoreCase);
        public static bool IsGns3S(string modelNumber) => string.Equals(modelNumber, "GNS3S", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Passes messages for the user to the application, which assigns <see cref="SendUser"/>.
    /// </summary>
    public static class NotificationHelper
    {
        /// <summary>
        /// Starts as a no-op, so notifications sent before the application assigns a handler are
        /// dropped.
        /// </summary>
        public static Action<object, NotificationArgs> SendUser { get; set; } = (sender, args) => { };
    }

    public class NotificationArgs : EventArgs
    {
        public NotificationArgs(string message, string caption, Severity severity, UserNotificationActionGroup group = UserNotificationActionGroup.None)
        {
            Message = message;
            Caption = caption;
            Severity = severity;
            Group = group;
        }

        public string Message { get; }
        public string Caption { get; }
        public Severity Severity { get; }
        public UserNotificationActionGroup Group { get; }
    }

    public class GenerateActivationRequestArgs : EventArgs
    {
    }

    public class Binary1Message
    {
        public byte AgeOfDifferential { get; set; }
        public byte NumberOfSatellites { get; set; }
        public ushort GpsWeek { get; set; }
        public double GpsTimeOfWeek { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public float Height { get; set; }
        public float VelocityNorth { get; set; }
        public float VelocityEast { get; set; }
        public float VelocityUp { get; set; }
        public float StandardDeviationOfResiduals { get; set; }
        public ushort NavMode { get; set; }
        public ushort LongAgeOfDifferential { get; set; }
    }

    public struct BinaryMessageHeader
    {
        public ushort ID { get; set; }
        public ushort DataLength { get; set; }
    }
}
