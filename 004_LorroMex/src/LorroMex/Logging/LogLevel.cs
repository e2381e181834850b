namespace LorroMex.Logging
{
    /// <summary>
    /// Log levels, from the most detailed to the most severe.
    /// </summary>
    public enum LogLevel
    {
        AdvancedDebug,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
