using System;
using System.Buffers;
using System.Globalization;
using System.IO.Pipelines;
using System.Threading;
using System.Threading.Tasks;
using BitConverter = System.BitConverter;

namespace GARRINIX.Ntrip
{
  using Encoding = System.Text.Encoding;
  using LorroMex.Logging;

  /// <summary>
  /// Splits an NTRIP correction stream into RTCM payloads. In chunked mode a background reader
  /// decodes HTTP chunk framing from a pipe; otherwise each received buffer is raised unchanged.
  /// </summary>
  internal class NtripStreamParser : IDisposable
  {
    public event EventHandler<RtcmDataAvailableEventArgs> RtcmDataAvailable;

    private const int MaxBufferSize = 16384;
    private readonly ILogger _logger;
    private readonly Pipe _pipe;
    private readonly bool _useChunkedEncoding;
    private readonly CancellationTokenSource _pipeCancellationTokenSource;
    /// <summary>
    /// Holds the size of the chunk being waited for; null means the parser is still looking for a
    /// chunk-size header line.
    /// </summary>
    private int? _nextBlockSize;

    public NtripStreamParser(bool useChunkedEncoding, ILogger logger)
    {
      _useChunkedEncoding = useChunkedEncoding;
      _logger = logger;

      // Start a background task that manages the lifetime of the pipe and stops
      // once the pipe is marked as complete
      if (_useChunkedEncoding)
      {
        _pipeCancellationTokenSource = new CancellationTokenSource();
        _pipe = new Pipe(new PipeOptions(useSynchronizationContext: false));

        // The reader loop runs until the writer completes the pipe or the token is cancelled; the
        // continuation then disposes the token source, which is why Dispose tolerates
        // ObjectDisposedException.
        Task.Run(() => ProcessChunkedNtripDataFromPipe(_pipe.Reader, _pipeCancellationTokenSource.Token),
                 _pipeCancellationTokenSource.Token)
            .ContinueWith(t =>
                          {
                            _pipeCancellationTokenSource.Dispose();
                            if (t.Exception != null)
                            {
                              logger.Error("An error occurred during chunked NTRIP processing", t.Exception);
                            }
                          },
                          CancellationToken.None,
                          TaskContinuationOptions.None,
                          TaskScheduler.Default)
            .DoNotAwait();
      }
    }

    public void Dispose()
    {
      // Completing the writer first lets the reader drain buffered bytes and see IsCompleted
      // before cancellation stops it.
      _pipe?.Writer.Complete();

      try
      {
        _pipeCancellationTokenSource?.Cancel();
      }
      catch (ObjectDisposedException)
      {
      }
    }

    private SequencePosition ParseRtcmFromChunks(in ReadOnlySequence<byte> sequence, bool isComplete, CancellationToken cancellationToken)
    {
      var readSequence = new SequenceReader<byte>(sequence);

      // Continue parsing until we cannot parse more
      while (!readSequence.End && !cancellationToken.IsCancellationRequested)
      {
        var passStart = readSequence.Consumed;
        // Not currently at beginning of a chunk. Try to see if at the end of the chunk header by looking for the CRLF (\r\n)
        if (!_nextBlockSize.HasValue && readSequence.TryReadTo(out ReadOnlySpan<byte> match, (byte)'\r') && readSequence.TryRead(out var nextByte))
        {
          if (nextByte == '\n')
          {
            // If size is terminated by a semicolon, it's an extension. Trim it
            var semiColonPosition = match.IndexOf((byte)';');
            // A semicolon at index 0 leaves the span intact, so the parse below fails and the size
            // stays unknown.
            if (semiColonPosition > 0)
            {
              match = match.Slice(0, semiColonPosition);
            }

            // Parse the number in hexadecimal
            var blockSize = match.ToArray();
            // Example: header "1A" parses as 26, and the payload read then needs 28 bytes
            // including the trailing CRLF. The zero-size final chunk sets size 0 and reads just
            // its CRLF.
            if (int.TryParse(Encoding.UTF8.GetString(blockSize), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var parsedBlockSize))
            {
              _nextBlockSize = parsedBlockSize;
              _logger.Debug("Next block size is " + _nextBlockSize);
            }
            else
            {
              // On a failed parse the size stays null, so the next loop pass searches for the
              // following CRLF.
              _logger.Debug("Failed to parse block size. " + BitConverter.ToString(match.ToArray()));
            }
          }
        }
        // We have a known message size, now we need to check if we can pull the complete RTCM message
        // Payload + expected \r\n
        else if (_nextBlockSize.HasValue && readSequence.TryReadExact(_nextBlockSize.Value + 2, out var payload))
        {
          // We need to remove the CRLF from the payload
          var rtcmData = payload.Slice(0, _nextBlockSize.Value).ToArray();
          _logger.Debug("RTCM: " + BitConverter.ToString(rtcmData));
          RtcmDataAvailable?.Invoke(this, new RtcmDataAvailableEventArgs(rtcmData));

          _nextBlockSize = null;
        }
        else if (readSequence.Remaining > MaxBufferSize)
        {
          // Eat everything in buffer
          _logger.Warn("Maximum buffer reached for NTRIP chunk parsing");
          // Past 16384 unread bytes without a complete chunk, everything is dropped so the pipe
          // cannot grow without bound; any partially known chunk size is kept.
          readSequence.Advance(readSequence.Remaining);
        }
        else if (isComplete)
        {
          // Throw away remaining bytes
          readSequence.Advance(readSequence.Remaining);
        }
        else
        {
          // Prevent an infinite loop when we have an invalid message
          _logger.Debug($"Did not fall into any if statement. _nextBlockSize={_nextBlockSize}. Sequence.Remaining={readSequence.Remaining}");
          // Not enough data yet; the unread bytes, with a chunk-size header whose line feed has not
          // come, stay unconsumed until the pipe delivers more.
          readSequence.Rewind(readSequence.Consumed - passStart);
          break;
        }
      }

      // This is how much we read and the following operations will start at this position
      return readSequence.Position;
    }

    /// <summary>
    /// Consumes up to the last fully parsed position and marks the whole buffer as examined, so
    /// ReadAsync waits for new bytes rather than returning the same data.
    /// </summary>
    private async Task ProcessChunkedNtripDataFromPipe(PipeReader reader, CancellationToken cancellationToken)
    {
      try
      {
        // Loop forever trying to parse NTRIP data until cancel signal is received or pipe is marked as complete
        while (!cancellationToken.IsCancellationRequested)
        {
          var readResult = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);

          // Sequence is a collection of ReadOnlyMemory<bytes> segments
          var sequencePosition = ParseRtcmFromChunks(readResult.Buffer, readResult.IsCompleted, cancellationToken);


          // Mark what we have finished reading as consumed, and what we are done
          // iterating over as examined
          reader.AdvanceTo(sequencePosition, readResult.Buffer.End);

          if (readResult.IsCompleted)
          {
            break;
          }
        }
      }
      catch (OperationCanceledException)
      {
        // ignored
      }
      catch (Exception ex)
      {
        _logger.Error("An error occurred during chunked NTRIP processing", ex);

        // The finally block calls CompleteAsync again after this one.
        await reader.CompleteAsync(ex).ConfigureAwait(false);
      }
      finally
      {
        await reader.CompleteAsync().ConfigureAwait(false);
      }
    }

    /// <summary>
    /// In chunked mode the bytes are only queued; RtcmDataAvailable is raised later from the
    /// background reader thread, not from the caller's.
    /// </summary>
    public async Task ProcessNtripData(byte[] data)
    {
      if (_useChunkedEncoding)
      {
        _logger.Debug(BitConverter.ToString(data));
        // Send data to the pipe which returns a FlushResult which has a isCompleted field
        await _pipe.Writer.WriteAsync(data);
      }
      else
      {
        RtcmDataAvailable?.Invoke(this, new RtcmDataAvailableEventArgs(data));
      }
    }
  }
}
