namespace GARRINIX.Devices.Commands
{
    /// <summary>
    /// The outcome of offering reply data, or one character of it, to a command.
    /// </summary>
    public enum ParseResult
    {
        Unhandled,
        PartiallyHandled,
        Handled,
        Complete,
        CompleteWithRemainder,
        Failed,
        FailedCommandId
    }

    /// <summary>
    /// Where the reply parser of a <see cref="ReceiverCommand"/> stands within a line.
    /// </summary>
    public enum ParseState
    {
        None,
        Header,
        Fields,
        Checksum,
        EndOfLine
    }
}
