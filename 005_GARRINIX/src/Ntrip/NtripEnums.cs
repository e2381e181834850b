namespace GARRINIX.Ntrip
{
    public enum NtripConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }

    public enum NtripState
    {
        Inactive,
        Connecting,
        CorrectionsApplied,
        Disconnected
    }

    public enum NTripAuthenticationType
    {
        None = 0,
        Basic,
        Digest
    }

    public enum NtripVersion
    {
        Version1,
        Version2
    }

    /// <summary>
    /// The carrier field of a source-table STR record: 0 none, 1 L1, 2 L1 and L2.
    /// </summary>
    public enum NTripStreamCarrierInfoType
    {
        None = 0,
        L1 = 1,
        L1L2 = 2
    }

    public enum NTripStreamSolution
    {
        SingleBase,
        Network
    }

    /// <summary>
    /// How RTK corrections are fetched: from an NTRIP caster or a raw TCP source.
    /// </summary>
    public enum RtkProtocol
    {
        Ntrip,
        DirectIp
    }

    /// <summary>
    /// Marks the configurations that belong to an NTRIP connection.
    /// </summary>
    public interface INtripConfiguration
    {
    }

    /// <summary>
    /// A receiver that takes NTRIP corrections.
    /// </summary>
    public interface INtripDevice
    {
    }
}
