/*
 * Defines enums for install type, install scope, driver errors and reader states, each member with
 * an explicit value.
 */
namespace Geode.WPF
{
    public enum InstallType
    {
        Install = 0,
        Upgrade = 1,
        Repair = 2,
        Downgrade = 3,
        Uninstall = 4,
    }

    public enum InstallLevel
    {
        Local = 0,
        AllUsers = 1
    }

    /// <summary>
    /// The error and reader-state enums use uint as their underlying type.
    /// </summary>
    public enum LocationDriverError : uint
    {
        None = 0,
        PortSetupFailed = 1,
        ReadFailed = 2,
        SourceOpenFailed = 3,
    }

    public enum LocationDriverReaderState : uint
    {
        OpenPort = 0,
        Active = 1,
        Failed = 2,
        Idle = 3,
    }
}
