/*
 * Sends a stream to the receiver as a YMODEM batch holding one file. Bytes arriving through the
 * provider's DataReceived event are queued from construction until Dispose. SendFile runs on a
 * pool thread and pulls each reply from that queue with a ten-second limit. A missing reply fails
 * the returned task with a TimeoutException, and a refused block or end fails it with an
 * IOException.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using LorroMex;

namespace GARRINIX.Devices.Geode.BluetoothFirmware
{
    /// <summary>
    /// Sends a file with YMODEM over a data provider: block 0 with name and size, then 1 KiB
    /// blocks with CRC-16, EOT, and an empty block 0 to end the batch. The receiver's first 'C'
    /// must have been read before <see cref="SendFile"/>.
    /// </summary>
    public class YModemClient : IDisposable
    {
        private const byte Soh = 0x01, Stx = 0x02, Eot = 0x04, Ack = 0x06, Nak = 0x15, Can = 0x18, Crc = (byte)'C';
        private const int MaxRetries = 10;
        private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);
        private readonly IGnssDataProvider _provider;
        private readonly BlockingCollection<byte> _received = new BlockingCollection<byte>();

        public YModemClient(IGnssDataProvider provider)
        {
            _provider = provider;
            _provider.DataReceived += OnDataReceived;
        }

        public event EventHandler<ProgressEventArgs> ProgressUpdated;

        public void Dispose()
        {
            _provider.DataReceived -= OnDataReceived;
        }

        public Task SendFile(Stream stream, string fileName)
        {
            return Task.Run(() =>
            {
                var header = new byte[128];
                // Block 0 carries the file name without folders, a NUL, the decimal length and a
                // NUL, cut to 128 bytes and padded with zeros.
                var info = Encoding.ASCII.GetBytes(Path.GetFileName(fileName) + "\0" + stream.Length + "\0");
                Array.Copy(info, header, Math.Min(info.Length, header.Length));
                SendBlock(Soh, 0, header);
                // Once block 0 is acknowledged, the receiver sends another 'C' to ask for the data
                // blocks.
                WaitFor(Crc);

                var block = new byte[1024];
                long sent = 0;
                byte number = 1;
                int read;
                while ((read = ReadBlock(stream, block)) > 0)
                {
                    for (var i = read; i < block.Length; i++)
                    {
                        block[i] = 0x1A;
                    }
                    SendBlock(Stx, number++, block);
                    sent += read;
                    // Example: a 3000-byte file reports about 34.1, 68.3 and 100 after its three
                    // blocks.
                    ProgressUpdated?.Invoke(this, new ProgressEventArgs(100.0 * sent / Math.Max(1, stream.Length)));
                }

                // EOT is sent up to MaxRetries + 1 times; any reply other than ACK or CAN sends it
                // again.
                for (var attempt = 0; ; attempt++)
                {
                    _provider.SendCommand(new[] { Eot });
                    var reply = Next();
                    if (reply == Ack)
                    {
                        break;
                    }
                    if (reply == Can || attempt >= MaxRetries)
                    {
                        throw new IOException("YModem transfer was not acknowledged at its end");
                    }
                }
                // The receiver's 'C' here asks for the next file of the batch.
                WaitFor(Crc);
                SendBlock(Soh, 0, new byte[128]);
            });
        }

        private static int ReadBlock(Stream stream, byte[] block)
        {
            var total = 0;
            int read;
            // Stream.Read may return fewer bytes than asked, so reading goes on until the block is
            // full or the stream ends; only the last block can come back short.
            while (total < block.Length && (read = stream.Read(block, total, block.Length - total)) > 0)
            {
                total += read;
            }
            return total;
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021, start value 0 and most significant bit first, as XMODEM
        /// and YMODEM use; it is sent high byte first.
        /// </summary>
        private static ushort Crc16(byte[] data)
        {
            ushort crc = 0;
            foreach (var b in data)
            {
                crc ^= (ushort)(b << 8);
                for (var i = 0; i < 8; i++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        private byte Next()
        {
            byte value;
            // Each call waits at most ReplyTimeout for one byte, and the exception ends the
            // transfer task.
            if (!_received.TryTake(out value, ReplyTimeout))
            {
                throw new TimeoutException("No YModem reply from the receiver");
            }
            return value;
        }

        private void OnDataReceived(object sender, GnssDataReceivedEventArgs e)
        {
            foreach (var b in e.Data ?? new byte[0])
            {
                _received.Add(b);
            }
        }

        /// <summary>
        /// Sends a block until it is acknowledged; a NAK repeats it, CAN aborts.
        /// </summary>
        private void SendBlock(byte start, byte number, byte[] data)
        {
            var crc = Crc16(data);
            var packet = new byte[3 + data.Length + 2];
            packet[0] = start;
            packet[1] = number;
            // The third byte is the one's complement of the block number, for example 0xFE for
            // block 1.
            packet[2] = (byte)~number;
            Array.Copy(data, 0, packet, 3, data.Length);
            packet[packet.Length - 2] = (byte)(crc >> 8);
            packet[packet.Length - 1] = (byte)crc;
            // Up to MaxRetries + 1 sends; any reply other than ACK or CAN, such as a NAK, sends
            // the packet again.
            for (var attempt = 0; attempt <= MaxRetries; attempt++)
            {
                _provider.SendCommand(packet);
                var reply = Next();
                if (reply == Ack)
                {
                    return;
                }
                if (reply == Can)
                {
                    throw new IOException("YModem transfer cancelled by the receiver");
                }
            }
            throw new IOException($"YModem block {number} was not acknowledged");
        }

        private void WaitFor(byte expected)
        {
            // Other bytes are dropped while waiting, and each read may still time out.
            while (Next() != expected)
            {
            }
        }
    }
}
