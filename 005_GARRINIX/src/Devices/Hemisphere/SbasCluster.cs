/*
 * Groups SBAS satellite PRN numbers by SBAS system and answers whether a PRN belongs to any of
 * them. Each named property builds a new cluster from a fixed PRN list. SbasClusters gathers all
 * six once and caches them for the IsSbas lookups, including one string form that also tests the
 * PRN shifted by 87.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace GARRINIX.Devices.Hemisphere
{
    public class SbasCluster
    {
        public SbasCluster(SBAS sbasCode, params int[] prnCodes)
        {
            SbasCode = sbasCode;
            _prnList = new List<int>(prnCodes);
        }

        /// <summary>
        /// Every access creates a new instance, so these properties hand out fresh objects rather
        /// than shared ones.
        /// </summary>
        public static SbasCluster Egnos => new SbasCluster(SBAS.EGNOS, 136, 123, 126);

        public static SbasCluster Gagan => new SbasCluster(SBAS.GAGAN, 127, 128, 132);

        public static SbasCluster Msas => new SbasCluster(SBAS.MSAS, 129, 137, 139);

        public static SbasCluster Sdcm => new SbasCluster(SBAS.SDCM, 125, 140, 141);

        public static SbasCluster Span => new SbasCluster(SBAS.SouthPAN, 122);

        public static SbasCluster Waas => new SbasCluster(SBAS.WAAS, 131, 135, 133);

        /// <summary>
        /// Wraps the private list on each call, so callers cannot change a cluster's PRNs.
        /// </summary>
        public ReadOnlyCollection<int> PrnCodes => new ReadOnlyCollection<int>(_prnList);

        public SBAS SbasCode { get; }

        /// <summary>
        /// Built on first use and then reused.
        /// </summary>
        public static ICollection<SbasCluster> SbasClusters => _sbasClusters ?? (_sbasClusters = GetSbasClusters());

        static List<SbasCluster> _sbasClusters;

        private readonly List<int> _prnList;

        private static List<SbasCluster> GetSbasClusters()
        {
            return new List<SbasCluster>
            {
                Egnos,
                Gagan,
                Msas,
                Sdcm,
                Span,
                Waas
            };
        }

        public static bool IsSbas(int prnNumber)
        {
            return SbasClusters.Any(x => x.PrnCodes.Any(y => y == prnNumber));
        }

        public static bool IsSbas(string prnNumber)
        {
            int.TryParse(prnNumber, out var parsedPrn);
            // A string that does not parse leaves parsedPrn at 0, and neither 0 nor 87 is in any
            // cluster, so the result is false. For example, "48" is not itself listed but
            // 48+87=135 is a WAAS PRN, so the result is true.
            return IsSbas(parsedPrn) || IsSbas(parsedPrn + 87);
        }
    }
}
