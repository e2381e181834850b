/*
 * Connects to a Bluetooth device's serial-port service and turns its incoming bytes into
 * DataReceived events. Enable connects synchronously, takes the network stream and starts an
 * asynchronous read loop. Each completed read is copied out of the shared buffer under the port
 * lock and then passed to subscribers outside the lock, after which the loop rearms. IOExceptions
 * are reported through Error and do not stop the loop. Disable and the read callbacks share
 * _client, BaseStream and _buffer under _portLock.
 */
using System;
using System.IO;
using System.Net.Sockets;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using GARRINIX.Devices;

namespace Geode.WPF
{
    /// <summary>
    /// Delivers the receiver's byte stream from a Bluetooth serial-port connection as events. Reads
    /// run in a self-rearming loop that stops once IsEnabled turns false or the remote device
    /// closes the connection.
    /// </summary>
    public class DirectBluetoothConnectionProvider : IGnssDataProvider, IDisposable
    {
        private readonly BluetoothDevice _bluetoothDevice;
        private BluetoothClient _client;
        private readonly object _portLock = new object();
        /// <summary>
        /// One buffer is reused by every read; this works because each completion rearms only after
        /// copying its bytes out, so at most one read is pending.
        /// </summary>
        private readonly byte[] _buffer = new byte[4096];

        public DirectBluetoothConnectionProvider(BluetoothDevice bluetoothDevice)
        {
            _bluetoothDevice = bluetoothDevice;
        }

        public event EventHandler<GnssDataReceivedEventArgs> DataReceived;
        public event EventHandler PulseReceived;
        public event EventHandler<GnssDeviceErrorEventArgs> Error;

        public void Disable()
        {
            // The stream is disposed before the client it came from. Clearing the fields under
            // the port lock makes IsEnabled false, so a pending read callback returns instead of
            // reading the disposed stream or rearming.
            lock (_portLock)
            {
                var clientCopy = _client;
                BaseStream?.Dispose();
                BaseStream = null;
                clientCopy?.Dispose();
                _client = null;
            }

            // Raised outside the lock, so subscribers receive false here. When Disable is called
            // from the read callback it runs inside the same lock, which the monitor allows
            // because it is reentrant.
            RaiseIsEnabledChanged(IsEnabled);
        }

        protected NetworkStream BaseStream { get; private set; }

        public void Enable()
        {
            // If Connect throws, _client stays set but not connected and BaseStream stays null, so
            // IsEnabled remains false and no read loop starts.
            _client = new BluetoothClient();
            _client.Connect(new BluetoothEndPoint(_bluetoothDevice.DeviceInfo.DeviceAddress, BluetoothService.SerialPort));
            BaseStream = _client.GetStream();

            // The loop must start after BaseStream is assigned, because the first read returns at
            // once unless IsEnabled is true.
            SetupReadCallback(OnDataReceived);
            RaiseIsEnabledChanged(IsEnabled);
        }

        private void OnDataReceived(byte[] data)
        {
            // No timestamp is attached to the data.
            RaiseDataReceived(new GnssDataReceivedEventArgs(data, default(TimeSpan?)));
        }

        private void SetupReadCallback(Action<byte[]> callback)
        {
            // Declared as null first so the lambda can call itself when rearming from the
            // completion callback.
            Action kickoffRead = null;
            kickoffRead = () =>
            {
                lock (_portLock)
                {
                    if(!IsEnabled)
                        return;

                    try
                    {
                        BaseStream.BeginRead(_buffer, 0, _buffer.Length, ar =>
                        {
                            try
                            {
                                byte[] data;
                                lock (_portLock)
                                {
                                    if(!IsEnabled)
                                        return;
                                    // Checked again because Disable may have run between BeginRead
                                    // and its completion.
                                    int bytesRead = BaseStream.EndRead(ar);
                                    // Zero bytes is the end of the stream: the remote device
                                    // closed the connection, so the provider disables itself.
                                    if (bytesRead == 0)
                                    {
                                        Disable();
                                        return;
                                    }
                                    data = new byte[bytesRead];
                                    Buffer.BlockCopy(_buffer, 0, data, 0, bytesRead);
                                }
                                // Called outside the lock, so slow DataReceived handlers do not
                                // block Disable.
                                callback(data);
                            }
                            catch (IOException exc)
                            {
                                App.Logger.Error(exc.Message, exc);
                                RaiseErrorReceived(new GnssDeviceErrorEventArgs(exc, false));
                            }
                            // Rearms after both success and an IOException; after a disable,
                            // kickoffRead returns at its IsEnabled check, which ends the loop.
                            kickoffRead();
                        }, null);
                    }
                    catch (IOException exc)
                    {
                        App.Logger.Error(exc.Message, exc);
                        RaiseErrorReceived(new GnssDeviceErrorEventArgs(exc, false));
                    }
                }
            };

            kickoffRead();
        }

        /// <summary>
        /// Requires a live connection as well as non-null fields, so a dropped link ends the read
        /// loop at its next check.
        /// </summary>
        public bool IsEnabled => _client != null && _client.Connected && BaseStream != null;

        public event EventHandler<bool> IsEnabledChanged;

        public void SendCommand(string text)
        {
            // ASCII encodes one byte per character, so text.Length bytes are always enough;
            // characters outside ASCII are written as '?'.
            byte[] bytes = new byte[text.Length];
            System.Text.Encoding.ASCII.GetBytes(text, 0, text.Length, bytes, 0);
            SendCommand(bytes);
        }

        public void SendCommand(byte[] data)
        {
            // Writes without taking the port lock, and it needs a successful Enable, because
            // BaseStream is null before Enable and after Disable.
            BaseStream.Write(data, 0, data.Length);
        }

        protected virtual void RaiseIsEnabledChanged(bool e)
        {
            IsEnabledChanged?.Invoke(this, e);
        }

        protected virtual void RaiseDataReceived(GnssDataReceivedEventArgs e)
        {
            DataReceived?.Invoke(this, e);
        }
        protected virtual void RaiseErrorReceived(GnssDeviceErrorEventArgs e)
        {
            Error?.Invoke(this, e);
        }
        
        public void Dispose()
        {
            // Repeated calls only dispose null fields and raise IsEnabledChanged with false again.
            Disable();
        }
    }
}
