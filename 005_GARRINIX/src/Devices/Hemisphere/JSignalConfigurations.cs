using System.Linq;
using static GARRINIX.Devices.Hemisphere.JSignalCommand;

namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    /// Contains recommended configurations for Hemisphere GNSS receivers
    /// </summary>
    public static class JSignalConfigurations
    {
        #region Signals

        #region Singles
        /// <summary>
        /// GNS3H combined signals
        /// </summary>
        private static readonly JSignals[] _gns3hCombinedSignals = null;
        /// <summary>
        /// GNS3M combined signals
        /// </summary>
        private static readonly JSignals[] _gns3mCombinedSignals = null;
        /// <summary>
        /// GNS3S combined signals
        /// </summary>
        private static readonly JSignals[] _gns3sCombinedSignals = null;
        /// <summary>
        /// Gnss classic and legacy model combined signals
        /// </summary>
        private static readonly JSignals[] _gnsLegacyCombinedSignals = null;
        #endregion
        #region Gns3h
        /// <summary>
        /// GNS3H GPS signals
        /// </summary>
        public static readonly JSignals[] Gns3hGpsSignals = new JSignals[]{ JSignals.L1C,JSignals.L1Ca,JSignals.L1P,JSignals.L2P ,JSignals.L2C ,JSignals.L5 };
        /// <summary>
        /// Multi-gnss signals
        /// </summary>
        public static readonly JSignals[] Gns3hMultiGnssSignals = new JSignals[]
        {
             JSignals.G1 ,
             JSignals.G2 ,
             JSignals.G3OC ,
             JSignals.E1Bc ,
             JSignals.E5A ,
             JSignals.E5B ,
             JSignals.E5ALT ,
             JSignals.E6BC ,
             JSignals.B1 ,
             JSignals.B1C ,
             JSignals.B2 ,
             JSignals.B3 ,
             JSignals.B2A ,
             JSignals.B2B ,
             JSignals.B2ACE ,
             JSignals.QZSL1CA ,
             JSignals.QZSL2C ,
             JSignals.QZSL5 ,
             JSignals.IRNL5
        };
        /// <summary>
        /// GNS3H combined signals
        /// </summary>
        public static readonly JSignals[] Gns3hCombinedSignals = _gns3hCombinedSignals ??= Gns3hGpsSignals.Concat(Gns3hMultiGnssSignals).ToArray();
        #endregion

        #region Gns3m
        /// <summary>
        /// GNS3M GPS signals
        /// </summary>
        public static readonly JSignals[] Gns3mGpsSignals = new JSignals[] {
          JSignals.L1C, JSignals.L1Ca, JSignals.L1P, JSignals.L2P, JSignals.L2C, JSignals.L5
          };
        /// <summary>
        /// GEO3M Multi-Gnss signals
        /// </summary>
        public static readonly  JSignals[] Gns3mMultiGnssSignals = new JSignals[]
        {
            JSignals.G1  ,
            JSignals.G2  ,
            JSignals.G3OC  ,
            JSignals.E1Bc  ,
            JSignals.E5A  ,
            JSignals.E5B  ,
            JSignals.E5ALT  ,
            JSignals.B1  ,
            JSignals.B1C  ,
            JSignals.B2  ,
            JSignals.B3  ,
            JSignals.B2A ,
            JSignals.B2B ,
            JSignals.B2ACE ,
            JSignals.QZSL1CA  ,
            JSignals.QZSL2C  ,
            JSignals.QZSL5  ,
            JSignals.IRNL5
        };
        /// <summary>
        ///GNS3M combined signals
        /// </summary>
        public static readonly JSignals[] Gns3mCombinedSignals = _gns3mCombinedSignals ??= Gns3mGpsSignals.Concat(Gns3mMultiGnssSignals).ToArray();
        #endregion

        #region Gns3s
        /// <summary>
        /// GNS3S GPS signals
        /// </summary>
        public static readonly JSignals[] Gns3sGpsSignals = new JSignals[]{
                            JSignals.L1C,JSignals.L1Ca,JSignals.L1P  };

        /// <summary>
        /// GNS3S Multi-gnss signals
        /// </summary>
        public static readonly JSignals[] Gns3sMultiGnssSignals = new JSignals[]
        {
            JSignals.G1  ,
            JSignals.E1Bc  ,
            JSignals.B1  ,
            JSignals.B1C  ,
            JSignals.QZSL1CA
        };
        /// <summary>
        /// GGS3S Combined signals
        /// </summary>
        public static readonly JSignals[] Gns3sCombinedSignals = _gns3sCombinedSignals ??= Gns3sGpsSignals.Concat(Gns3sMultiGnssSignals).ToArray();

        #endregion
        #region GnsLegacy
        /// <summary>
        /// GNS Classic/Legacy GPS signals
        /// </summary>
        public static readonly JSignals[] GnsLegacyGpsSignals = new JSignals[]{ JSignals.L1Ca };
        /// <summary>
        /// GNS Classic/Legacy Multi-Gnss signals
        /// </summary>
        public static readonly JSignals[] GnsLegacyMultiGnssSignals = new JSignals[]   {  JSignals.G1  , JSignals.E1Bc , JSignals.B1};
        /// <summary>
        /// GNS Classic, Legacy combined signals
        /// </summary>
        public static readonly JSignals[] GnsLegacyCombinedSignals =   _gnsLegacyCombinedSignals ??= GnsLegacyGpsSignals.Concat(GnsLegacyMultiGnssSignals).ToArray();
        #endregion
        /// <summary>
        /// Gets the gps signals for given model.
        /// </summary>
        /// <param name="receiver">The receiver.</param>
        /// <returns></returns>
        public static JSignals[] GetGpsSignalsForReceiver(IGnssReceiver receiver)
        {
            JSignals[] ret;
            // Each model check is tried in turn from GNS3S to GNS3H. A model that matches none of
            // them gets the legacy single-signal set.
            if (GeodeModelNames.IsGns3S(receiver.ReceiverModel))
            {
                ret = Gns3sGpsSignals;
            }
            else if (GeodeModelNames.IsGns3M(receiver.ReceiverModel))
            {
                return Gns3mGpsSignals;
            }
            else
            {
                if (GeodeModelNames.IsGns3H(receiver.ReceiverModel))
                    return Gns3hGpsSignals;
                return GnsLegacyGpsSignals;
            }
            return ret;
        }
        /// <summary>
        /// Gets the combined signals for the given receiver.
        /// </summary>
        /// <param name="receiver">The receiver.</param>
        /// <returns></returns>
        public static JSignals[] GetCombinedSignalsForReceiver(HemisphereReceiver receiver)
        {
            JSignals[] ret;
            // A receiver without a MultiFrequency subscription, or with no subscription at all, is
            // capped at the GNS3S single-frequency set whatever its model. GNS3S itself also gets
            // that set.
            if (GeodeModelNames.IsGns3S(receiver.ReceiverModel)
                || !(receiver.ActiveSubscription?.GetFeatureSubscriptions().HasFlag(SubscriptionFeatures.MultiFrequency) ?? false))
            {

                ret = Gns3sCombinedSignals;
            }else if (GeodeModelNames.IsGns3M(receiver.ReceiverModel))
            {
                return Gns3mCombinedSignals;
            }
            else
            {
                if (GeodeModelNames.IsGns3H(receiver.ReceiverModel))
                    return Gns3hCombinedSignals;
                // The legacy set is the fallback for any model that is not recognised.
                return GnsLegacyCombinedSignals;
            }
            return ret;
        }
        #endregion
     

    }
}
