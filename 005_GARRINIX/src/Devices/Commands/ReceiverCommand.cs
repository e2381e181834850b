/*
 * Sends one receiver command and picks its reply out of a raw byte stream, one character at a
 * time. TryParse feeds each byte to ProcessChar. A '$' moves the parser from None to Header, where
 * MatchHeader checks the text against FixedResponse or the CommandId headers. Fields are then
 * split on ',' until '*', CR or LF, and Finish closes the line. ResponseData, the field buffer,
 * State and the field index persist between TryParse calls, so a reply may span several buffers.
 * Bytes that belong to no reply go back through UnhandledData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using LorroMex.Logging;

namespace GARRINIX.Devices.Commands
{
    /// <summary>
    /// A command written to the receiver and the parser of its reply. A reply is either the
    /// <see cref="FixedResponse"/> text, or a line "$&gt;ID,field,field...[*hh]" (also "$ID,...")
    /// whose fields go to <see cref="OnFieldParsed"/>. Equality is by reference.
    /// </summary>
    public class ReceiverCommand
    {
        /// <summary>
        /// StartTimer restarts this on every send, and Elapsed reads it while the reply is awaited.
        /// </summary>
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private readonly StringBuilder _field = new StringBuilder();
        /// <summary>
        /// Only the byte-array constructor sets this. When it is non-null, OnSend writes these raw
        /// bytes instead of AsciiCommand, and UpdateCommand clears it.
        /// </summary>
        private byte[] _binaryCommand;
        private int _fieldIndex;
        /// <summary>
        /// Finish sets this to the last line it produced, and ResetParser does not clear it.
        /// </summary>
        private string _responseLine;

        public ReceiverCommand(string commandId, string command)
        {
            CommandId = commandId;
            AsciiCommand = command;
            // Every constructor chains here, so each command starts out expecting a reply within
            // three seconds.
            HasReply = true;
            Timeout = TimeSpan.FromSeconds(3);
        }

        public ReceiverCommand(string commandId, string command, string fixedResponse)
            : this(commandId, command)
        {
            FixedResponse = fixedResponse;
        }

        public ReceiverCommand(string commandId, byte[] command)
            : this(commandId, Encoding.ASCII.GetString(command))
        {
            // AsciiCommand keeps the ASCII decoding of these bytes for display, while the bytes
            // themselves are what gets sent.
            _binaryCommand = command;
        }

        public string AsciiCommand { get; private set; }

        public string CommandId { get; }

        public TimeSpan Elapsed => _stopwatch.Elapsed;

        public bool FailSilently { get; set; }

        public string FixedResponse { get; set; }

        public bool HasReply { get; protected set; }

        public virtual string ResponseString => GetResponseString();

        public TimeSpan Timeout { get; set; }

        protected List<char> ResponseData { get; } = new List<char>();

        protected ParseState State { get; set; }

        public void StartTimer()
        {
            _stopwatch.Restart();
        }

        /// <summary>
        /// Writes the command through the receiver's data provider and starts the timer.
        /// </summary>
        protected internal virtual void OnSend(IGnssReceiver receiver, bool originatesAtConfiguration)
        {
            StartTimer();
            if (_binaryCommand != null)
            {
                receiver.DataProvider.SendCommand(_binaryCommand);
            }
            else
            {
                receiver.DataProvider.SendCommand(AsciiCommand);
            }
        }

        /// <summary>
        /// Called with an empty reply when the timeout passed; returns how much longer to wait.
        /// </summary>
        public virtual TimeSpan OnTimeout(ReceiverReplyArgs lastChance)
        {
            return TimeSpan.Zero;
        }

        /// <summary>
        /// Offers each byte to <see cref="ProcessChar"/>. Bytes that are not part of this
        /// command's reply are left in <see cref="ReceiverReplyArgs.UnhandledData"/>.
        /// </summary>
        public virtual ParseResult TryParse(ReceiverReplyArgs args)
        {
            var data = args.BinaryData;
            var consumed = false;
            for (var i = 0; i < data.Length; i++)
            {
                var result = ProcessChar((char)data[i], args);
                if (result == ParseResult.FailedCommandId)
                {
                    // The tentative start was someone else's line: give back the characters taken
                    // before this one and offer this one again as a possible new start.
                    foreach (var ch in ResponseData)
                    {
                        args.UnhandledData.Add((byte)ch);
                    }
                    // After the reset the retried character starts from None, where only '$' can
                    // begin a new line.
                    ResetParser();
                    result = ProcessChar((char)data[i], args);
                    if (result == ParseResult.FailedCommandId)
                    {
                        result = ParseResult.Unhandled;
                        ResetParser();
                    }
                }
                switch (result)
                {
                    case ParseResult.Handled:
                    case ParseResult.PartiallyHandled:
                        consumed = true;
                        break;
                    case ParseResult.Unhandled:
                        args.UnhandledData.Add(data[i]);
                        break;
                    case ParseResult.Complete:
                    case ParseResult.CompleteWithRemainder:
                    case ParseResult.Failed:
                        // After a finished or failed line, the rest of the buffer is not parsed
                        // here but handed back.
                        for (var j = i + 1; j < data.Length; j++)
                        {
                            args.UnhandledData.Add(data[j]);
                        }
                        if (result == ParseResult.Failed)
                        {
                            return result;
                        }
                        // Example: for CommandId "ABC" and the buffer "xx$ABC\n", both x bytes
                        // were Unhandled, so the result is CompleteWithRemainder.
                        return args.UnhandledData.Count > 0 ? ParseResult.CompleteWithRemainder : ParseResult.Complete;
                }
            }
            if (!consumed)
            {
                return ParseResult.Unhandled;
            }
            // PartiallyHandled means some bytes went into the pending reply while others were left
            // or given back.
            return args.UnhandledData.Count > 0 ? ParseResult.PartiallyHandled : ParseResult.Handled;
        }

        /// <summary>
        /// Steps the line parser by one character.
        /// </summary>
        protected virtual ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            switch (State)
            {
                // Outside a line, anything but '$' is left for others, so noise between replies
                // passes through.
                case ParseState.None:
                    if (ch != '$')
                    {
                        return ParseResult.Unhandled;
                    }
                    ResponseData.Add(ch);
                    State = ParseState.Header;
                    return ParseResult.Handled;
                case ParseState.Header:
                    ResponseData.Add(ch);
                    var header = MatchHeader(args);
                    if (header == ParseResult.FailedCommandId)
                    {
                        // Only the characters before this one are given back; this one is offered again.
                        ResponseData.RemoveAt(ResponseData.Count - 1);
                    }
                    return header;
                case ParseState.Fields:
                    ResponseData.Add(ch);
                    // '*', CR and LF also end the last field, so that field reaches OnFieldParsed
                    // before the checksum or the line end.
                    if (ch == ',' || ch == '*' || ch == '\r' || ch == '\n')
                    {
                        var field = _field.ToString();
                        _field.Clear();
                        // Field indexes count from 0 after the header's comma. A false return
                        // abandons the line as Failed but still records it as the response line.
                        if (!OnFieldParsed(field, _fieldIndex++, args.Logger))
                        {
                            return Finish(ParseResult.Failed);
                        }
                        if (ch == '*')
                        {
                            State = ParseState.Checksum;
                        }
                        else if (ch != ',')
                        {
                            // A CR waits in EndOfLine for the LF, while a LF alone ends the line
                            // at once.
                            return EndOfLine(ch);
                        }
                        return ParseResult.Handled;
                    }
                    _field.Append(ch);
                    return ParseResult.Handled;
                // Checksum and EndOfLine both land here: characters are stored until a CR or LF,
                // which is handled as in Fields.
                default:
                    ResponseData.Add(ch);
                    return ch == '\r' || ch == '\n' ? EndOfLine(ch) : ParseResult.Handled;
            }
        }

        protected virtual bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            return true;
        }

        /// <summary>
        /// The last matched reply line, without its line end.
        /// </summary>
        protected string GetResponseString()
        {
            // Until a line has finished, this falls back to the characters gathered so far.
            return _responseLine ?? new string(ResponseData.ToArray()).TrimEnd('\r', '\n');
        }

        protected TimeSpan GetCurrentElapsed()
        {
            return _stopwatch.Elapsed;
        }

        protected void UpdateCommand(string command)
        {
            AsciiCommand = command;
            // Clearing the bytes makes OnSend write the new text rather than the bytes from the
            // constructor.
            _binaryCommand = null;
        }

        public override string ToString()
        {
            return (AsciiCommand ?? CommandId).TrimEnd('\r', '\n');
        }

        private ParseResult EndOfLine(char ch)
        {
            if (ch == '\r')
            {
                State = ParseState.EndOfLine;
                return ParseResult.Handled;
            }
            return Finish(ParseResult.Complete);
        }

        private ParseResult Finish(ParseResult result)
        {
            // The line is captured before ResetParser clears ResponseData; Complete and Failed
            // ends both pass through here.
            _responseLine = new string(ResponseData.ToArray()).TrimEnd('\r', '\n');
            ResetParser();
            return result;
        }

        private ParseResult MatchHeader(ReceiverReplyArgs args)
        {
            var text = new string(ResponseData.ToArray());
            // With a fixed response the CommandId is ignored. Because a line only starts on '$',
            // such a response can match only if it begins with '$'.
            if (!string.IsNullOrEmpty(FixedResponse))
            {
                if (text == FixedResponse)
                {
                    // A fixed response ending in LF completes as soon as it matches; otherwise the
                    // parser waits in EndOfLine for a CR or LF.
                    if (FixedResponse.EndsWith("\n"))
                    {
                        return Finish(ParseResult.Complete);
                    }
                    State = ParseState.EndOfLine;
                    return ParseResult.Handled;
                }
                // A prefix of the fixed response keeps matching; any other text means the line
                // belongs to someone else.
                return FixedResponse.StartsWith(text) ? ParseResult.Handled : ParseResult.FailedCommandId;
            }
            foreach (var header in new[] { "$>" + CommandId, "$" + CommandId })
            {
                // A header matches when the text is the header plus one character, and that
                // character decides what follows. For "ABC", "$>ABC," leads to the fields and
                // "$ABC*" to the checksum.
                if (text.Length == header.Length + 1 && text.StartsWith(header))
                {
                    var last = text[text.Length - 1];
                    if (last == ',')
                    {
                        State = ParseState.Fields;
                        _fieldIndex = 0;
                        return ParseResult.Handled;
                    }
                    if (last == '\r' || last == '\n' || last == '*')
                    {
                        State = last == '*' ? ParseState.Checksum : ParseState.EndOfLine;
                        // Only a LF right after the header finishes the line at once; a CR or '*'
                        // keeps it open.
                        return last == '\n' ? Finish(ParseResult.Complete) : ParseResult.Handled;
                    }
                }
                else if (header.StartsWith(text))
                {
                    return ParseResult.Handled;
                }
            }
            // Reached when the text fits neither header, or reaches full length with a character
            // other than ',', '*', CR or LF.
            return ParseResult.FailedCommandId;
        }

        private void ResetParser()
        {
            // _responseLine and _fieldIndex are kept; MatchHeader resets the index when the next
            // fields begin.
            ResponseData.Clear();
            _field.Clear();
            State = ParseState.None;
        }
    }
}
