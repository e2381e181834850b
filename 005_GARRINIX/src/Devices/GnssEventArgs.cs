/*
 * Event payloads for a GNSS device: raw data with the time it arrived, an error with a flag saying
 * whether it is fatal, and processed output that holds either a parsed NMEA sentence or a message
 * with its bytes.
 */
using System;
using System.Text;
using GARRINIX.Nmea;

namespace GARRINIX.Devices
{
    public class GnssDataReceivedEventArgs : EventArgs
    {
        public GnssDataReceivedEventArgs(byte[] data, TimeSpan? receiveTimeElapsed)
        {
            Data = data;
            // The timestamp is taken when these args are built, not from the device.
            ReceiveTime = DateTime.UtcNow;
            // A null elapsed time becomes zero, so readers never see null.
            ReceiveTimeElapsed = receiveTimeElapsed ?? TimeSpan.Zero;
        }

        public byte[] Data { get; }

        /// <summary>
        /// Text data from a provider that delivers characters rather than bytes; null otherwise.
        /// </summary>
        public string DecodedString { get; }

        /// <summary>
        /// Bytes are decoded as ASCII; when Data is null, DecodedString is returned instead.
        /// </summary>
        public string AsciiData => Data != null ? Encoding.ASCII.GetString(Data) : DecodedString;

        /// <summary>
        /// When the data arrived on this host (UTC).
        /// </summary>
        public DateTime ReceiveTime { get; }

        public TimeSpan ReceiveTimeElapsed { get; }
    }

    public class GnssDeviceErrorEventArgs : EventArgs
    {
        public GnssDeviceErrorEventArgs(Exception exception, bool isFatal)
        {
            Exception = exception;
            IsFatal = isFatal;
        }

        public Exception Exception { get; }

        public bool IsFatal { get; }
    }

    public class GnssProcessedDataEventArgs : EventArgs
    {
        public GnssProcessedDataEventArgs(NmeaEventArgs e)
        {
            NmeaEventArgs = e;
        }

        public GnssProcessedDataEventArgs(string message, byte[] data)
        {
            Message = message;
            Data = data;
        }

        public string Message { get; }

        public byte[] Data { get; }

        public NmeaEventArgs NmeaEventArgs { get; }

        /// <summary>
        /// True only after the NMEA constructor; the message constructor leaves NmeaEventArgs null.
        /// </summary>
        public bool IsNmea => NmeaEventArgs != null;
    }
}
