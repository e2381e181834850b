/*
 * Holds one position fix in signed decimal degrees, along with its time, altitude, fix and motion
 * data. The NMEA constructor converts degree-minute text through FromNmea and applies the
 * hemisphere signs. GnssPositionAccuracy collects the dilutions of precision from GSA and a
 * horizontal error from GST, GBS or RRE. Whichever of the error updates runs last sets
 * HorizontalError.
 */
using System;
using System.Globalization;
using GARRINIX.Units;

namespace GARRINIX.Positioning
{
    /// <summary>
    /// A position in decimal degrees (south and west negative) with its fix and accuracy.
    /// </summary>
    public class GnssPosition
    {
        public GnssPosition()
        {
            // The parameterless constructor stamps the current UTC time, so the fields are filled
            // in afterwards.
            TimeStamp = DateTime.UtcNow;
        }

        /// <summary>
        /// From NMEA "ddmm.mmmm"/"dddmm.mmmm" fields and their N/S, E/W indicators; an empty field gives NaN.
        /// </summary>
        public GnssPosition(DateTime utcTime, string nmeaLatitude, string nmeaLongitude, string northSouth, string eastWest, double altitude)
        {
            TimeStamp = utcTime;
            // Latitude has 2 degree digits and longitude 3. Only an exact "S" or "W" makes the
            // value negative; any other indicator, empty included, leaves it positive.
            Latitude = FromNmea(nmeaLatitude, 2, northSouth == "S");
            Longitude = FromNmea(nmeaLongitude, 3, eastWest == "W");
            SeaLevelAltitude = altitude;
        }

        public DateTime TimeStamp { get; set; }
        public DateTime? ReceiveTime { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double SeaLevelAltitude { get; set; }
        public double? GeoidalAltitude { get; set; }
        public FixQuality FixQuality { get; set; }
        public FixType FixType { get; set; }
        public GnssPositionAccuracy Accuracy { get; set; }
        public int SatellitesInFix { get; set; }
        public double? AgeOfDifferentialCorrection { get; set; }
        public int? DifferentialReferenceStationId { get; set; }
        public Speed Speed { get; set; }
        public double? TrueHeading { get; set; }
        public double? MagneticHeading { get; set; }

        public override string ToString()
        {
            // Invariant culture keeps the decimal point and the comma separator the same on every
            // locale.
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0000000},{1:0.0000000} {2:0.00} m {3} {4} sats", Latitude, Longitude, SeaLevelAltitude, FixQuality, SatellitesInFix);
        }

        /// <summary>
        /// Splits off the degree digits and adds the remaining minutes divided by 60; e.g.
        /// "4807.038" with 2 digits gives 48 + 7.038 / 60 = 48.1173. Text that double.Parse cannot
        /// read throws instead of giving NaN.
        /// </summary>
        private static double FromNmea(string value, int degreeDigits, bool negative)
        {
            if (string.IsNullOrEmpty(value) || value.Length < degreeDigits)
            {
                return double.NaN;
            }
            var degrees = double.Parse(value.Substring(0, degreeDigits), CultureInfo.InvariantCulture)
                          + double.Parse(value.Substring(degreeDigits), CultureInfo.InvariantCulture) / 60.0;
            return negative ? -degrees : degrees;
        }
    }

    /// <summary>
    /// Dilutions of precision and the horizontal error estimate in metres; the latest source wins.
    /// </summary>
    public class GnssPositionAccuracy
    {
        public double? Pdop { get; private set; }
        public double? Hdop { get; private set; }
        public double? HorizontalError { get; private set; }

        /// <summary>
        /// Leaves HorizontalError untouched, so it mixes with whichever error source was seen last.
        /// </summary>
        public void UpdateFromGsa(Nmea.NmeaStringGsa gsa)
        {
            Pdop = gsa.Pdop;
            Hdop = gsa.Hdop;
        }

        public void UpdateFromGst(Nmea.NmeaStringGst gst)
        {
            UpdateErrors(gst.LatitudeError, gst.LongitudeError);
        }

        public void UpdateFromGbs(Nmea.NmeaStringGbs gbs)
        {
            UpdateErrors(gbs.LatitudeError, gbs.LongitudeError);
        }

        public void UpdateFromRre(Nmea.NmeaStringRre rre)
        {
            // Taken as given, so a null from the RRE replaces an earlier value.
            HorizontalError = rre.HorizontalError;
        }

        /// <summary>
        /// Combines the latitude and longitude errors as a root sum of squares; e.g. 3 m and 4 m
        /// give 5 m. If either one is missing, the result is null, which clears any earlier value.
        /// </summary>
        private void UpdateErrors(double? latitude, double? longitude)
        {
            HorizontalError = latitude.HasValue && longitude.HasValue
                ? Math.Sqrt(latitude.Value * latitude.Value + longitude.Value * longitude.Value)
                : (double?)null;
        }
    }
}
