/*
 * Plays two roles depending on Message. With a real message ID it is an ordinary JBIN command
 * carrying that ID and a rate, parsed through the base ASCII path with a "$>" fixed response.
 * Built with None, its OnSend only captures the receiver. From then on it parses the incoming
 * stream itself: a state machine recognizes "$BIN" and reads a length-prefixed packet. Each
 * finished packet is decoded on a thread-pool task, and Bin1 position messages or other packets
 * are forwarded to that receiver.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using LorroMex;
using LorroMex.Logging;
using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
    internal class JBinCommand : HemisphereAsciiCommand
    {
        /// <summary>
        /// Provisional length, used until the four header bytes arrive and give the real one.
        /// </summary>
        private const int MinDataLength = 16;
        /// <summary>
        /// Serializes per-character parsing for the binary handler; decoding of finished packets
        /// runs outside it.
        /// </summary>
        private readonly object _gate = new object();

        public JBinCommand(HemisphereBinaryMessages message, ReceiverUpdateRates rate)
            : base("JBIN" + ((int)message), "$JBIN," + ((int)message) + "," + rate.AsHemisphereString() + "\r\n")
        {
            _rate = rate;
            Message = message;
            if (message == HemisphereBinaryMessages.None)
            {
                // The binary handler has no reply to wait for, hence the zero timeout.
                Timeout = TimeSpan.Zero;
            }
            else
            {
                FixedResponse = "$>\r\n";
            }
        }

        public enum BinaryParseState
        {
            AwaitStartOfSequence,
            B,
            I,
            N,
            Data,
            LineFeed,
        }

        /// <summary>
        /// Tracks progress through the "$BIN" prefix, the packet body and the closing CR LF.
        /// </summary>
        public BinaryParseState BinaryState { get; protected set; }

        /// <summary>
        /// Bytes of the current packet: a 2-byte ID, a 2-byte length, the payload, then 2 more
        /// bytes.
        /// </summary>
        protected List<byte> Data { get; set; }

        public HemisphereBinaryMessages Message { get; }

        public ReceiverUpdateRates Rate
        {
            get { return _rate; }
            set
            {
                _rate = value;
                UpdateCommand();
            }
        }

        public JBinCommand AtRate(ReceiverUpdateRates rate)
        {
            Rate = rate;
            return this;
        }

        private int _dataLength;
        private ReceiverUpdateRates _rate;
        /// <summary>
        /// Set only in OnSend of the None instance; until then, decoded packets are dropped by the
        /// null-conditional calls.
        /// </summary>
        private HemisphereReceiver _receiver;

        private void HandleBinary1MessageData(byte[] messageData, ILogger logger)
        {
            // The fields read below end at byte 52, and the 54 also covers the two trailing bytes
            // the sliced data carries. A reported payload length of 52 gives exactly 54 bytes
            // here.
            if (messageData.Length < 54)
            {
                logger.WarnFormatted("Failed to parse binary 1 message data {0}", BitConverter.ToString(messageData));
                return;
            }

            var message = new Binary1Message
            {
                AgeOfDifferential = messageData[0],             // unit8 - Age of differential in seconds
                NumberOfSatellites = messageData[1],            // unit8 - Number of satellites
                GpsWeek = BitConverter.ToUInt16(messageData, 2),        // uint16 - GPS Week Number
                GpsTimeOfWeek = BitConverter.ToDouble(messageData, 4),  // double - GPS Time of Week, seconds
                Latitude = BitConverter.ToDouble(messageData, 12),      // double - Latitude in radians
                Longitude = BitConverter.ToDouble(messageData, 20),     // double - Longitude in radians
                Height = BitConverter.ToSingle(messageData, 28),        // float - Height in meters
                VelocityNorth = BitConverter.ToSingle(messageData, 32), // float - North velocity in m/s
                VelocityEast = BitConverter.ToSingle(messageData, 36),  // float - East  velocity in m/s
                VelocityUp = BitConverter.ToSingle(messageData, 40),    // float - Up    velocity in m/s
                StandardDeviationOfResiduals = BitConverter.ToSingle(messageData, 44),  // float - Standard deviation of residuals (m)
                NavMode = BitConverter.ToUInt16(messageData, 48),       // uint16 - Nav mode. 0-no pos 1-spp 2-wp 3-fix 4-ser or flt 5-sdff 6-wdff 7-df/sr
                LongAgeOfDifferential = BitConverter.ToUInt16(messageData, 50), // uint16 - Age of differential in 0.1 seconds
                // Checksum skipped
            };

            _receiver?.HandleBinaryPositionData(message, GetCurrentElapsed(), messageData);
        }

        /// <summary>
        /// Runs one character at a time under the gate. Prefix characters are kept in ResponseData
        /// only until "N" completes "$BIN", and are then cleared. Any mismatch returns to waiting
        /// for "$".
        /// </summary>
        private ParseResult HandleBinaryData(char ch, ReceiverReplyArgs args)
        {
            switch (BinaryState)
            {
                case BinaryParseState.AwaitStartOfSequence:
                    if (ch == '$')
                    {
                        ResponseData.Add(ch);
                        BinaryState = BinaryParseState.B;
                        return ParseResult.Handled;
                    }

                    return ParseResult.Unhandled;

                case BinaryParseState.B:
                    if (ch == 'B')
                    {
                        ResponseData.Add(ch);
                        BinaryState = BinaryParseState.I;
                        return ParseResult.Handled;
                    }

                    BinaryState = BinaryParseState.AwaitStartOfSequence;
                    return ParseResult.FailedCommandId;

                case BinaryParseState.I:
                    if (ch == 'I')
                    {
                        ResponseData.Add(ch);
                        BinaryState = BinaryParseState.N;
                        return ParseResult.Handled;
                    }

                    BinaryState = BinaryParseState.AwaitStartOfSequence;
                    return ParseResult.FailedCommandId;

                case BinaryParseState.N:
                    if (ch == 'N')
                    {
                        ResponseData.Clear();
                        BinaryState = BinaryParseState.Data;
                        // A new list is created for each packet; the finished list's contents are
                        // copied to an array before being handed to a background task.
                        Data = new List<byte>();
                        _dataLength = MinDataLength;
                        return ParseResult.Handled;
                    }

                    args.Logger.WarnFormatted("Failed parsing binary response on character '{0}'", ch);
                    BinaryState = BinaryParseState.AwaitStartOfSequence;
                    return ParseResult.FailedCommandId;

                case BinaryParseState.Data:

                    // A packet is known to be complete only when the next character arrives, so
                    // this branch takes that character as the expected carriage return. A wrong
                    // byte still dispatches the packet but skips the line-feed step.
                    if (Data.Count == _dataLength)
                    {
                        var package = Data.ToArray();
                        if (ch != '\r')
                        {
                            args.Logger.WarnFormatted("Completed binary data at length {0} but the following byte was not a carriage return but was {1:X2} ({2}) " +
                                                      "ARGS: {3}", _dataLength, (byte)ch, ch, args);
                            BinaryState = BinaryParseState.AwaitStartOfSequence;
                        }
                        else
                        {
                            BinaryState = BinaryParseState.LineFeed;
                        }

                        Data.Clear();

                        // Decoding runs on the thread pool with its own array copy, so the parser
                        // can go on to the next packet while this one is handled.
                        Task.Run(() =>
                        {
                            HandleBinaryData(package, args.Logger);
                        });
                        return ParseResult.Handled;
                    }

                    // Narrowing the char keeps its low 8 bits as the raw byte.
                    Data.Add((byte)ch);

                    if (Data.Count == 4)
                    {
                        var header = new BinaryMessageHeader { ID = BitConverter.ToUInt16(Data.ToArray(), 0), DataLength = BitConverter.ToUInt16(Data.ToArray(), 2) };
                        // The size is the 4 header bytes plus the payload plus 2 trailing bytes,
                        // so a reported length of 52 means collecting 58 bytes. Any total above
                        // 358 resets the parser and fails.
                        _dataLength = header.DataLength + 4 + 2;
                        if (_dataLength > 358 /*max binary message length*/)
                        {
                            args.Logger.WarnFormatted("Binary message ID {0} reported an invalid data length {1}", header.ID, header.DataLength);
                            ResetState();
                            return ParseResult.FailedCommandId;
                        }
                    }

                    return ParseResult.Handled;

                case BinaryParseState.LineFeed:
                    BinaryState = BinaryParseState.AwaitStartOfSequence;
                    // The state returns to waiting for "$" before the check, so a wrong final byte
                    // costs only this character.
                    if (ch != '\n')
                    {
                        args.Logger.WarnFormatted(
                            "Completed binary packet but the ending byte was not a line feed but was {1:X2} ({2}) " +
                            "ARGS: {3}", _dataLength, (byte)ch, ch, args);
                        return ParseResult.Unhandled;
                    }

                    return ParseResult.Handled;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Drops any packet whose size is not the header's length plus 6. Bin1 packets become a
        /// position message; every other ID goes to the receiver's unhandled-binary callback with
        /// the whole packet.
        /// </summary>
        protected void HandleBinaryData(byte[] data, ILogger logger)
        {
            var header = new BinaryMessageHeader { ID = BitConverter.ToUInt16(data, 0), DataLength = BitConverter.ToUInt16(data, 2) };
            var messageID = (HemisphereBinaryMessages)header.ID;
            if (data.Length != header.DataLength + 4 + 2)
            {
                logger.WarnFormatted("Expected data length {1} but received {2} bytes: [{0}]", BitConverter.ToString(data), header.DataLength, data.Length - 4 - 2);
                return;
            }

            // Skips the 4 header bytes and keeps the payload plus the 2 trailing bytes.
            var messageData = data.SubArray(4, header.DataLength + 2);

            if (messageID == HemisphereBinaryMessages.Bin1)
            {
                HandleBinary1MessageData(messageData, logger);
                return;
            }

            _receiver?.OnUnhandledBinaryDataReceived(header, data);
        }

        /// <summary>
        /// Reached only through the ASCII path; each field is logged as a warning and accepted.
        /// </summary>
        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            logger.WarnFormatted("JBIN parsed a field {0}", fieldData);
            return true;
        }

        /// <summary>
        /// For the None instance the base send step is skipped, and the receiver that decoded
        /// packets go to is recorded here.
        /// </summary>
        protected internal override void OnSend(IGnssReceiver receiver, bool originatesAtConfiguration)
        {
            if (Message == HemisphereBinaryMessages.None)
            {
                receiver.Logger.Info("Configured hemisphere binary handler");
                _receiver = (HemisphereReceiver)receiver;
                return;
            }

            base.OnSend(receiver, originatesAtConfiguration);
        }

        public override Dictionary<Port, string> PopulateAlternateAsciiCommands(string commandId, string command)
        {
            throw new NotImplementedException();
        }

        protected override ParseResult ProcessChar(char ch, ReceiverReplyArgs args)
        {
            if (Message != HemisphereBinaryMessages.None)
            {
                return base.ProcessChar(ch, args);
            }

            // Handling that takes longer than 10 ms for one character is logged with the character
            // and the binary state.
            var sw = Stopwatch.StartNew();
            try
            {
                lock (_gate)
                    return HandleBinaryData(ch, args);
            }
            finally
            {
                if (sw.ElapsedMilliseconds > 10)
                {
                    args.Logger.WarnFormatted("It took {0} ms to process {1} at state {2}", sw.ElapsedMilliseconds, ch, BinaryState);
                }
            }
        }

        /// <summary>
        /// Also resets the base ASCII parse state, so the next character begins a new command or
        /// packet.
        /// </summary>
        private void ResetState(bool clearResponseData = true)
        {
            State = ParseState.None;
            if (clearResponseData)
            {
                ResponseData.Clear();
            }

            BinaryState = BinaryParseState.AwaitStartOfSequence;
        }

        public override ParseResult TryParse(ReceiverReplyArgs args)
        {
            if (Message != HemisphereBinaryMessages.None)
            {
                return base.TryParse(args);
            }

            // For the binary handler, Complete becomes Handled, CompleteWithRemainder becomes
            // PartiallyHandled, and failures become Unhandled. Each of these resets both parse
            // states so the handler stays ready for more data.
            var result = base.TryParse(args);
            if (result == ParseResult.Complete)
            {
                result = ParseResult.Handled;
                ResetState();
            }
            else if (result == ParseResult.CompleteWithRemainder)
            {
                result = ParseResult.PartiallyHandled;
                ResetState();
            }
            else if (result == ParseResult.Failed || result == ParseResult.FailedCommandId)
            {
                args.Logger.Warn("Failed parsing binary data");
                result = ParseResult.Unhandled;
                ResetState();
            }

            return result;
        }

        /// <summary>
        /// Rebuilds the sent text from Message and the current Rate and is called from the Rate
        /// setter; the command id set at construction is left as it was.
        /// </summary>
        public void UpdateCommand()
        {
            UpdateCommand("$JBIN," + ((int)Message) + "," + Rate.AsHemisphereString() + "\r\n");
        }
    }
}
