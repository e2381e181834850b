namespace GARRINIX.Positioning
{
    /// <summary>
    /// Fix quality; the values are GGA's quality digits.
    /// </summary>
    public enum FixQuality
    {
        Invalid = 0,
        GPS = 1,
        DGPS = 2,
        PPS = 3,
        RTK = 4,
        RTKFloat = 5,
        DeadReckoning = 6,
        Manual = 7,
        Simulation = 8
    }

    /// <summary>
    /// Fix type; the values are GSA's fix digits.
    /// </summary>
    public enum FixType
    {
        NoFix = 1,
        TwoDimensional = 2,
        ThreeDimensional = 3
    }

    public enum GnssPositionStatus
    {
        Disabled,
        Initializing,
        NoData
    }
}
