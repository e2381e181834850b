/*
 * Defines typed parsers for several NMEA sentences. Each is a subclass of NmeaString whose OnParse
 * checks the message id and a minimum field count, then reads fields by zero-based index after the
 * address. Empty fields become null through the base helpers, and malformed numbers throw
 * exceptions that TryParseString turns into a false result. RMC and ZDA also set the shared date
 * basis used to date time-only sentences, so the order in which sentences arrive affects their
 * times. BatteryInfo is a plain holder for battery values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GARRINIX.Positioning;

namespace GARRINIX.Nmea
{
    /// <summary>
    /// GGA: time, position, fix quality, satellites, HDOP, altitude, geoid separation, differential age and station.
    /// </summary>
    public class NmeaStringGga : NmeaString, ITimedSentence
    {
        /// <summary>
        /// Null when the time field is shorter than six characters; otherwise it is dated with
        /// DateBasis.
        /// </summary>
        public DateTime? UtcTime { get; private set; }
        public string Latitude { get; private set; }
        public string NorthSouthIndicator { get; private set; }
        public string Longitude { get; private set; }
        public string EastWestIndicator { get; private set; }
        public FixQuality FixQuality { get; private set; }
        public int? SatelitesUsed { get; private set; }
        public double? Hdop { get; private set; }
        public double MslAltitude { get; private set; }
        public double? GeoidSeparation { get; private set; }
        public double? AgeOfDiffCorr { get; private set; }
        public int? DiffRefStationId { get; private set; }

        protected override bool OnParse()
        {
            // Nine fields reach altitude at index 8. Geoid separation, differential age and
            // station id beyond that read as null when absent, because Field returns empty past
            // the array.
            if (Message != "GGA" || Fields.Length < 9)
            {
                return false;
            }
            // A malformed time throws FormatException, which TryParseString catches, so the whole
            // sentence fails instead of getting a null time.
            UtcTime = Time(0);
            Latitude = Field(1);
            NorthSouthIndicator = Field(2);
            Longitude = Field(3);
            EastWestIndicator = Field(4);
            // An empty quality field becomes 0 cast to FixQuality; a non-numeric one throws and
            // fails the parse.
            FixQuality = (FixQuality)(Int(5) ?? 0);
            SatelitesUsed = Int(6);
            Hdop = Double(7);
            // Unlike the other numbers, a missing altitude becomes NaN rather than null, since
            // MslAltitude is not nullable.
            MslAltitude = Double(8) ?? double.NaN;
            // Index 9 (altitude units) and index 11 (separation units) are skipped.
            GeoidSeparation = Double(10);
            AgeOfDiffCorr = Double(12);
            DiffRefStationId = Int(13);
            return true;
        }
    }

    /// <summary>
    /// RMC: date and time, position, speed over ground (knots) and course. Its date
    /// becomes the date basis of all sentences.
    /// </summary>
    public class NmeaStringRmc : NmeaString, ITimedSentence
    {
        public DateTime? UtcTime { get; private set; }
        public string Latitude { get; private set; }
        public string NorthSouthIndicator { get; private set; }
        public string Longitude { get; private set; }
        public string EastWestIndicator { get; private set; }
        public double? SpeedOverGround { get; private set; }
        public double? CourseOverGround { get; private set; }

        protected override bool OnParse()
        {
            if (Message != "RMC" || Fields.Length < 9)
            {
                return false;
            }
            DateTime date;
            // Field 8 holds two digits each of day, month and year. If it does not parse, the date
            // basis stays unchanged and the sentence still parses.
            if (DateTime.TryParseExact(Field(8), "ddMMyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                // Set before Time(0), so this sentence's own time is dated with its own date.
                SetDateBasis(date);
            }
            UtcTime = Time(0);
            // Index 1, the status flag, is skipped.
            Latitude = Field(2);
            NorthSouthIndicator = Field(3);
            Longitude = Field(4);
            EastWestIndicator = Field(5);
            // Knots and degrees as sent; null when empty.
            SpeedOverGround = Double(6);
            CourseOverGround = Double(7);
            return true;
        }
    }

    /// <summary>
    /// GLL: position and time.
    /// </summary>
    public class NmeaStringGll : NmeaString, ITimedSentence
    {
        public DateTime? UtcTime { get; private set; }
        public string Latitude { get; private set; }
        public string NorthSouthIndicator { get; private set; }
        public string Longitude { get; private set; }
        public string EastWestIndicator { get; private set; }

        protected override bool OnParse()
        {
            if (Message != "GLL" || Fields.Length < 5)
            {
                return false;
            }
            // GLL puts position first and the time at index 4, unlike GGA and RMC.
            Latitude = Field(0);
            NorthSouthIndicator = Field(1);
            Longitude = Field(2);
            EastWestIndicator = Field(3);
            UtcTime = Time(4);
            return true;
        }
    }

    /// <summary>
    /// GNS: multi-constellation fix data with one mode character per system.
    /// </summary>
    public class NmeaStringGns : NmeaString, ITimedSentence
    {
        public DateTime? UtcTime { get; private set; }
        public string Latitude { get; private set; }
        public string NorthSouthIndicator { get; private set; }
        public string Longitude { get; private set; }
        public string EastWestIndicator { get; private set; }
        public char? GpsMode { get; private set; }
        public int? SatsInPosition { get; private set; }
        public double? AntennaAltitude { get; private set; }

        protected override bool OnParse()
        {
            if (Message != "GNS" || Fields.Length < 9)
            {
                return false;
            }
            UtcTime = Time(0);
            Latitude = Field(1);
            NorthSouthIndicator = Field(2);
            Longitude = Field(3);
            EastWestIndicator = Field(4);
            // Only the first character of the mode field is kept, so "AN" gives 'A' and an empty
            // field gives null.
            GpsMode = Field(5).Length > 0 ? Field(5)[0] : (char?)null;
            SatsInPosition = Int(6);
            // Index 7 is not read; altitude is index 8.
            AntennaAltitude = Double(8);
            return true;
        }
    }

    /// <summary>
    /// VTG: true and magnetic course, speed in km/h.
    /// </summary>
    public class NmeaStringVtg : NmeaString
    {
        public double? TrueCourse { get; private set; }
        public double? MagneticCourse { get; private set; }
        public double? MetricSpeed { get; private set; }

        protected override bool OnParse()
        {
            if (Message != "VTG" || Fields.Length < 8)
            {
                return false;
            }
            // Indices 1, 3, 5 and 7 are unit letters and 4 is speed in knots; only true course,
            // magnetic course and km/h speed are read.
            TrueCourse = Double(0);
            MagneticCourse = Double(2);
            MetricSpeed = Double(6);
            return true;
        }
    }

    /// <summary>
    /// GSA: fix type, the PRNs used in the fix and the dilutions of precision.
    /// </summary>
    public class NmeaStringGsa : NmeaString
    {
        public FixType FixType { get; private set; }
        /// <summary>
        /// Starts empty on each instance, and TryParseString creates a new instance per parse, so
        /// entries never carry over between sentences.
        /// </summary>
        public IList<int> SatellitesUsed { get; } = new List<int>();
        public double? Pdop { get; private set; }
        public double? Hdop { get; private set; }
        public double? Vdop { get; private set; }

        protected override bool OnParse()
        {
            if (Message != "GSA" || Fields.Length < 17)
            {
                return false;
            }
            // An empty fix type defaults to 1; the mode at index 0 is not read.
            FixType = (FixType)(Int(1) ?? 1);
            // Indices 2 to 13 are the twelve PRN slots. Empty slots are skipped, so the list holds
            // only filled slots, in slot order.
            for (var i = 2; i < 14; i++)
            {
                var prn = Int(i);
                if (prn.HasValue)
                {
                    SatellitesUsed.Add(prn.Value);
                }
            }
            Pdop = Double(14);
            Hdop = Double(15);
            Vdop = Double(16);
            return true;
        }
    }

    /// <summary>
    /// GSV: one message of a series listing the satellites in view.
    /// </summary>
    public class NmeaStringGsv : NmeaString
    {
        public int TotalMessages { get; private set; }
        public int MessageNumber { get; private set; }
        public int SatellitesInView { get; private set; }
        public IList<GnssSatellite> Satellites { get; } = new List<GnssSatellite>();

        protected override bool OnParse()
        {
            if (Message != "GSV" || Fields.Length < 3)
            {
                return false;
            }
            // Missing counts become 0 rather than null.
            TotalMessages = Int(0) ?? 0;
            MessageNumber = Int(1) ?? 0;
            SatellitesInView = Int(2) ?? 0;
            // Satellites come in groups of four (PRN, elevation, azimuth, SNR) from index 3, and a
            // group is read only if its last field exists. For example, 19 fields give groups at
            // 3, 7, 11 and 15 (15+3=18<19). A trailing partial group or extra field is ignored.
            for (var i = 3; i + 3 < Fields.Length; i += 4)
            {
                var prn = Int(i);
                if (prn.HasValue)
                {
                    // Each satellite keeps the sentence's talker; elevation, azimuth and SNR may
                    // each be null.
                    Satellites.Add(new GnssSatellite(Talker, prn.Value, Int(i + 1), Int(i + 2), Int(i + 3)));
                }
            }
            return true;
        }
    }

    /// <summary>
    /// GST: pseudorange error statistics.
    /// </summary>
    public class NmeaStringGst : NmeaString, ITimedSentence
    {
        public DateTime? UtcTime { get; private set; }
        public double? Rms { get; private set; }
        public double? LatitudeError { get; private set; }
        public double? LongitudeError { get; private set; }
        public double? AltitudeError { get; private set; }

        protected override bool OnParse()
        {
            if (Message != "GST" || Fields.Length < 8)
            {
                return false;
            }
            UtcTime = Time(0);
            Rms = Double(1);
            // Indices 2 to 4 are skipped; 5 to 7 are the latitude, longitude and altitude errors.
            LatitudeError = Double(5);
            LongitudeError = Double(6);
            AltitudeError = Double(7);
            return true;
        }
    }

    /// <summary>
    /// GBS: expected position errors from the fault detection.
    /// </summary>
    public class NmeaStringGbs : NmeaString, ITimedSentence
    {
        public DateTime? UtcTime { get; private set; }
        public double? LatitudeError { get; private set; }
        public double? LongitudeError { get; private set; }
        public double? AltitudeError { get; private set; }

        protected override bool OnParse()
        {
            if (Message != "GBS" || Fields.Length < 4)
            {
                return false;
            }
            UtcTime = Time(0);
            LatitudeError = Double(1);
            LongitudeError = Double(2);
            AltitudeError = Double(3);
            return true;
        }
    }

    /// <summary>
    /// RRE (Hemisphere): range residuals, then horizontal and vertical position error.
    /// </summary>
    public class NmeaStringRre : NmeaString
    {
        public int SatelliteCount { get; private set; }
        public double? HorizontalError { get; private set; }
        public double? VerticalError { get; private set; }

        protected override bool OnParse()
        {
            if (Message != "RRE" || Fields.Length < 3)
            {
                return false;
            }
            SatelliteCount = Int(0) ?? 0;
            // After the count come two fields per satellite, so the errors start at 1 + 2n. For
            // example, 3 satellites put the horizontal error at index 7 and the vertical at 8. A
            // missing count gives index 1, and indices past the array read as null.
            var errors = 1 + 2 * SatelliteCount;
            HorizontalError = Double(errors);
            VerticalError = Double(errors + 1);
            return true;
        }
    }

    /// <summary>
    /// ZDA: date and time; its date becomes the date basis of all sentences.
    /// </summary>
    public class NmeaStringZda : NmeaString, ITimedSentence
    {
        public DateTime? UtcTime { get; private set; }

        protected override bool OnParse()
        {
            if (Message != "ZDA" || Fields.Length < 4)
            {
                return false;
            }
            // Fields 1 to 3 are day, month and year. A missing or out-of-range part makes the
            // constructor throw ArgumentOutOfRangeException, an ArgumentException that
            // TryParseString catches, so the sentence fails to parse.
            var date = new DateTime(Int(3) ?? 0, Int(2) ?? 0, Int(1) ?? 0);
            SetDateBasis(date);
            // The time is dated with this sentence's own date directly rather than read back from
            // DateBasis.
            UtcTime = Time(0, date);
            return true;
        }
    }

    /// <summary>
    /// $PJSI,BAT,percent,status,id: the battery report of the Bluetooth module. Other PJSI
    /// replies are not battery reports and do not parse as this type.
    /// </summary>
    public class NmeaStringPjsi : NmeaString
    {
        public int? BatteryPercentage { get; private set; }
        public string BatteryStatus { get; private set; }
        public string BatteryId { get; private set; }

        protected override bool OnParse()
        {
            // Field(0) returns empty even with no fields, so the BAT check is safe before the
            // length check. Three fields are enough, so BatteryId may be empty.
            if (Message != "PJSI" || Field(0) != "BAT" || Fields.Length < 3)
            {
                return false;
            }
            BatteryPercentage = Int(1);
            BatteryStatus = Field(2);
            BatteryId = Field(3);
            return true;
        }
    }

    /// <summary>
    /// $RD1 (Hemisphere Atlas L-band diagnostics, no checksum):
    /// SecOfWeek,WeekNum,FreqMHz,DSPLocked,BER,AGC,DDS,Doppler,DSPStat,ARMStat,DiffStatus,NavCondition.
    /// </summary>
    public class NmeaStringJascD1 : NmeaString
    {
        public int? SecondOfWeek { get; private set; }
        public int? WeekNumber { get; private set; }
        public double? FrequencyMHz { get; private set; }
        public bool DspLocked { get; private set; }
        public double? Agc { get; private set; }

        protected override bool OnParse()
        {
            // Twelve fields are required, though only indices 0 to 3 and 5 are read.
            if (Message != "RD1" || Fields.Length < 12)
            {
                return false;
            }
            SecondOfWeek = Int(0);
            WeekNumber = Int(1);
            FrequencyMHz = Double(2);
            // Only exactly "1" counts as locked; anything else, including empty, is false.
            DspLocked = Field(3) == "1";
            Agc = Double(5);
            return true;
        }
    }

    /// <summary>
    /// Immutable holder for the same three battery values that NmeaStringPjsi reads.
    /// </summary>
    public class BatteryInfo
    {
        public BatteryInfo(int? percentage, string status, string id)
        {
            Percentage = percentage;
            Status = status;
            Id = id;
        }

        public int? Percentage { get; }
        public string Status { get; }
        public string Id { get; }
    }
}
