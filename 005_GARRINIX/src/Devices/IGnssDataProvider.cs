using System;

namespace GARRINIX.Devices
{
    /// <summary>
    /// A byte stream to and from a receiver (serial port, Bluetooth link, simulator).
    /// ToString() identifies the source; detection results are kept under it.
    /// </summary>
    public interface IGnssDataProvider
    {
        event EventHandler<GnssDataReceivedEventArgs> DataReceived;
        event EventHandler<GnssDeviceErrorEventArgs> Error;
        event EventHandler<bool> IsEnabledChanged;
        event EventHandler PulseReceived;

        bool IsEnabled { get; }

        void Enable();

        void Disable();

        void SendCommand(byte[] data);

        void SendCommand(string text);
    }

    /// <summary>
    /// A data provider on a serial port.
    /// </summary>
    public interface ISerialGnssDataProvider : IGnssDataProvider
    {
        string PortName { get; }

        int BaudRate { get; }
    }

    public enum DetectionResult
    {
        Success,
        NoData,
        Timeout,
        Failed,
        ErrorCountExceeded,
        ErrorOut,
        NoMatchingMessage
    }

    /// <summary>
    /// Output rates, in ascending order of frequency after Unspecified.
    /// </summary>
    public enum ReceiverUpdateRates
    {
        Unspecified,
        Zero,
        FiveSeconds,
        One,
        Two,
        Four,
        Five,
        Ten,
        Twenty
    }

    public static class ReceiverUpdateRatesExtensions
    {
        private static readonly double[] Periods = { double.NaN, double.PositiveInfinity, 5000, 1000, 500, 250, 200, 100, 50 };
        private static readonly string[] HemisphereStrings = { "1", "0", "0.2", "1", "2", "4", "5", "10", "20" };

        /// <summary>
        /// The rate argument of JASC and JBIN.
        /// </summary>
        public static string AsHemisphereString(this ReceiverUpdateRates rate)
        {
            return HemisphereStrings[(int)rate];
        }

        /// <summary>
        /// The rate whose period is nearest to the gap between two epochs.
        /// </summary>
        public static ReceiverUpdateRates FromMilliseconds(this double milliseconds)
        {
            var best = ReceiverUpdateRates.Unspecified;
            var bestDiff = double.MaxValue;
            for (var i = (int)ReceiverUpdateRates.FiveSeconds; i < Periods.Length; i++)
            {
                var diff = Math.Abs(Math.Log(milliseconds / Periods[i]));
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = (ReceiverUpdateRates)i;
                }
            }
            return best;
        }

        public static ReceiverUpdateRates ToUpdateRate(this double hz)
        {
            return hz <= 0 ? ReceiverUpdateRates.Zero : (1000 / hz).FromMilliseconds();
        }
    }
}
