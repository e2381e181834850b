/*
 * Reduces an epoch's GSA and GSV sentences to two lists: the PRNs used in the fix and one entry
 * per satellite in view. The file also declares the event-argument types that carry a position, a
 * status, satellite info, or a fix quality and type to event subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Nmea;

namespace GARRINIX.Positioning
{
    /// <summary>
    /// One satellite from a GSV report; every value is fixed at construction.
    /// </summary>
    public class GnssSatellite
    {
        public GnssSatellite(string talker, int prn, int? elevation, int? azimuth, int? snr)
        {
            Talker = talker;
            Prn = prn;
            Elevation = elevation;
            Azimuth = azimuth;
            Snr = snr;
        }

        /// <summary>
        /// The constellation's talker ("GP", "GL", "GA", "GB", "GQ").
        /// </summary>
        public string Talker { get; }
        public int Prn { get; }
        public int? Elevation { get; }
        public int? Azimuth { get; }
        public int? Snr { get; }
    }

    /// <summary>
    /// Satellites in view (from GSV) and the PRNs used in the fix (from GSA).
    /// </summary>
    public class GnssSatelliteInfo
    {
        public GnssSatelliteInfo(IList<NmeaStringGsa> gsa, IList<NmeaStringGsv> gsv)
        {
            // Merges the PRNs of all GSA sentences and removes duplicates by number alone, with no
            // talker; e.g. {5, 12} and {12, 70} give [5, 12, 70]. A PRN used by two constellations
            // therefore counts once.
            SatellitesInFix = gsa.SelectMany(s => s.SatellitesUsed).Distinct().ToList();
            // Groups by talker and PRN and keeps the last report of each, in order of first
            // appearance. Example: GP 12 seen twice gives one entry with the later values, while
            // GP 12 and GL 12 stay as two entries.
            SatellitesInView = gsv.SelectMany(s => s.Satellites)
                .GroupBy(s => Tuple.Create(s.Talker, s.Prn))
                .Select(g => g.Last())
                .ToList();
        }

        public IList<int> SatellitesInFix { get; }

        public IList<GnssSatellite> SatellitesInView { get; }

        public override string ToString()
        {
            return $"{SatellitesInFix.Count} in fix, {SatellitesInView.Count} in view";
        }
    }

    /// <summary>
    /// The event-argument classes only hold the values passed to their constructors.
    /// </summary>
    public class GnssPositionReceivedEventArgs : EventArgs
    {
        public GnssPositionReceivedEventArgs(GnssPosition position)
        {
            Position = position;
        }

        public GnssPosition Position { get; }
    }

    public class GnssPositionStatusChangedEventArgs : EventArgs
    {
        public GnssPositionStatusChangedEventArgs(GnssPositionStatus status)
        {
            Status = status;
        }

        public GnssPositionStatus Status { get; }
    }

    public class GnssSatelliteInfoReceivedEventArgs : EventArgs
    {
        public GnssSatelliteInfoReceivedEventArgs(GnssSatelliteInfo info)
        {
            GnssSatelliteInfo = info;
        }

        public GnssSatelliteInfo GnssSatelliteInfo { get; }
    }

    public class GnssFixQualityChangedEventArgs : EventArgs
    {
        public GnssFixQualityChangedEventArgs(FixQuality fixQuality, FixType fixType)
        {
            FixQuality = fixQuality;
            FixType = fixType;
        }

        public FixQuality FixQuality { get; }

        public FixType FixType { get; }
    }
}
