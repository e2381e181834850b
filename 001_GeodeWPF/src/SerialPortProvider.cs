/*
 * Supplies System.IO.Ports serial ports behind the library's ISerialPort interface.
 * SerialPortWrapper subclasses SerialPort, re-raises its error and pin events as the library's
 * event types, and hands received bytes to the single callback given to Enable. Reads run in one
 * of two modes. With traditional events a DataReceived handler reads whatever is available.
 * Otherwise a chain of BeginRead calls on BaseStream runs, each completion starting the next.
 * Three consecutive read errors in the chained mode move the port to the DataReceived path for
 * good. _portLock serialises opening, closing and read completion, while writes use their own
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using LorroMex.IO.Ports;
using SerialError = LorroMex.IO.Ports.SerialError;
using SerialPinChange = LorroMex.IO.Ports.SerialPinChange;

namespace Geode.WPF
{
    public class SerialPortProvider : ISerialPortProvider
    {
        /// <summary>
        /// Each call creates a new, unopened wrapper; the caller sets PortName and then calls
        /// Enable.
        /// </summary>
        public ISerialPort GetPort(bool useTraditionalEvents = false)
        {
            return new SerialPortWrapper(useTraditionalEvents);
        }

        public IEnumerable<string> GetPortNames()
        {
            return SerialPort.GetPortNames();
        }

        public class SerialPortWrapper : SerialPort, ISerialPort
        {
            private readonly bool _useTraditionalEvents;

            /// <summary>
            /// Held by Enable, Disable and every step of the chained read, so the port cannot close
            /// between an IsOpen check and EndRead.
            /// </summary>
            private readonly object _portLock = new object();
            /// <summary>
            /// Kept apart from _portLock so a write never waits on a read completion or on opening
            /// and closing.
            /// </summary>
            private readonly object _writePortLock = new object();
            /// <summary>
            /// The target of the DataReceived path, set by Enable in traditional mode or by
            /// HandleReadError on fallback.
            /// </summary>
            private Action<byte[]> _callback;
            /// <summary>
            /// Shared by both read paths. Each read copies its bytes out before calling back, so
            /// every callback gets its own array. Bytes beyond 4096 wait for the next read.
            /// </summary>
            private readonly byte[] _buffer = new byte[4096];
            private bool _disposed;
            /// <summary>
            /// Consecutive failed chained reads: reset to 0 after a successful read, and set to -1
            /// after the fallback, which stops further counting.
            /// </summary>
            private int _readErrorCount;

            /// <summary>
            /// Every constructor chains here, so the base error and pin events are always routed
            /// through the wrapper.
            /// </summary>
            public SerialPortWrapper()
            {
                base.ErrorReceived += WhenErrorReceived;
                base.PinChanged += WhenPinChanges;
            }

            /// <summary>
            /// In traditional mode DataReceived is hooked before the port is opened, while the
            /// callback is only set later by Enable.
            /// </summary>
            public SerialPortWrapper(bool useTraditionalEvents) : this()
            {
                _useTraditionalEvents = useTraditionalEvents;
                if (_useTraditionalEvents)
                {
                    DataReceived += WhenDataReceived;
                }
            }

            /// <summary>
            /// Reads at most BytesToRead bytes, capped at 4096, and copies them only when a
            /// callback exists; otherwise the bytes are read and dropped. A read failure is logged
            /// and reported as ReadFail. The callback runs outside the try, so its exceptions are
            /// not caught here.
            /// </summary>
            private void WhenDataReceived(object sender, SerialDataReceivedEventArgs e)
            {
                byte[] buf = null;
                try
                {
                    var readLen = Read(_buffer, 0, Math.Min(BytesToRead, _buffer.Length));

                    if (_callback != null)
                    {
                        buf = new byte[readLen];
                        for (var k = 0; k < readLen; k++)
                            buf[k] = _buffer[k];
                    }
                }
                catch (Exception ex)
                {
                    App.Logger.Error("Read failed.", ex);
                    RaiseErrorReceived(new SerialPortErrorReceivedEventArgs(SerialError.ReadFail));
                }

                if (_callback != null && buf != null)
                    _callback(buf);
            }

            /// <summary>
            /// The base class disposes the port first; the flag and the unhooking follow. Removing
            /// DataReceived when it was never added has no effect.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                if (disposing)
                {
                    _disposed = true;
                    base.ErrorReceived -= WhenErrorReceived;
                    base.PinChanged -= WhenPinChanges;
                    DataReceived -= WhenDataReceived;
                }

            }

            /// <summary>
            /// Skipped once disposed or closed. An IOException while reading the pin states becomes
            /// a ReadFail error. An InvalidOperationException, thrown when the port closes between
            /// the check and the read, is only logged.
            /// </summary>
            private void WhenPinChanges(object sender, SerialPinChangedEventArgs e)
            {
                if (_disposed || !IsOpen)
                    return;

                try
                {
                    RaisePinChanged(new SerialPortPinChangedEventArgs(ConvertPinType(e.EventType), CDHolding,
                        CtsHolding, DsrHolding));
                }
                catch (IOException)
                {
                    RaiseErrorReceived(new SerialPortErrorReceivedEventArgs(SerialError.ReadFail));
                }
                catch (InvalidOperationException)
                {
                    App.Logger.Error("Port is closed. InvalidOperationException");
                }
            }

            /// <summary>
            /// Maps each pin kind one to one and throws for any value outside the five known kinds.
            /// </summary>
            private SerialPinChange ConvertPinType(System.IO.Ports.SerialPinChange e)
            {
                switch (e)
                {
                    case System.IO.Ports.SerialPinChange.CtsChanged:
                        return SerialPinChange.CtsChanged;
                    case System.IO.Ports.SerialPinChange.DsrChanged:
                        return SerialPinChange.DsrChanged;
                    case System.IO.Ports.SerialPinChange.CDChanged:
                        return SerialPinChange.CDChanged;
                    case System.IO.Ports.SerialPinChange.Break:
                        return SerialPinChange.Break;
                    case System.IO.Ports.SerialPinChange.Ring:
                        return SerialPinChange.Ring;
                    default:
                        throw new ArgumentOutOfRangeException("e", e, null);
                }
            }

            /// <summary>
            /// Every native error is re-raised as the wrapper's own ErrorReceived event with the
            /// matching kind.
            /// </summary>
            private void WhenErrorReceived(object sender, SerialErrorReceivedEventArgs e)
            {
                RaiseErrorReceived(new SerialPortErrorReceivedEventArgs(ConvertErrorType(e.EventType)));
            }

            private SerialError ConvertErrorType(System.IO.Ports.SerialError e)
            {
                switch (e)
                {
                    case System.IO.Ports.SerialError.Frame:
                        return SerialError.Frame;
                    case System.IO.Ports.SerialError.Overrun:
                        return SerialError.Overrun;
                    case System.IO.Ports.SerialError.RXOver:
                        return SerialError.RXOver;
                    case System.IO.Ports.SerialError.RXParity:
                        return SerialError.RXParity;
                    case System.IO.Ports.SerialError.TXFull:
                        return SerialError.TXFull;
                    default:
                        throw new ArgumentOutOfRangeException("e", e, null);
                }
            }

            /// <summary>
            /// Hides SerialPort's events with the library's argument types; the base events are
            /// consumed only inside the wrapper.
            /// </summary>
            public new event EventHandler<SerialPortErrorReceivedEventArgs> ErrorReceived;

            public new event EventHandler<SerialPortPinChangedEventArgs> PinChanged;

            public event EventHandler<SerialPortChangedEventArgs> PortChanged;

            /// <summary>
            /// Comes from the static SerialPort.GetPortNames, so every instance reports the same
            /// list.
            /// </summary>
            public string[] SerialPortNames => GetPortNames();

            #region ISerialPort Members

            /// <summary>
            /// DTR is dropped before closing. PortChanged carries the same arguments as in Enable,
            /// so a handler tells open from closed by reading IsOpen.
            /// </summary>
            public void Disable()
            {
                lock (_portLock)
                {
                    DtrEnable = false;
                    Close();
                    PortChanged?.Invoke(this, new SerialPortChangedEventArgs(this, SerialPortChangedEventType.PortOpenChanged, false));
                }
            }

            /// <summary>
            /// The 2000 ms write timeout is set before Open, and DTR is raised after it. If Open
            /// throws, no callback is stored and no read starts.
            /// </summary>
            public void Enable(Action<byte[]> callback)
            {
                lock (_portLock)
                {
                    WriteTimeout = 2000;
                    Console.WriteLine("WriteTimeout: " + WriteTimeout);
                    Open();
                    DtrEnable = true;
                    if (_useTraditionalEvents)
                    {
                        _callback = callback;
                    }
                    else
                    {
                        SetupReadCallback(callback);
                    }
                    PortChanged?.Invoke(this, new SerialPortChangedEventArgs(this, SerialPortChangedEventType.PortOpenChanged, false));
                }
            }

            /// <summary>
            /// A write that exceeds the timeout clears the pending output buffer, then rethrows the
            /// TimeoutException to the caller.
            /// </summary>
            public void Write(byte[] data)
            {
                try
                {
                    lock (_writePortLock)
                    {
                        Write(data, 0, data.Length);
                    }
                }
                catch (TimeoutException e)
                {
                    DiscardOutBuffer();
                    App.Logger.Error("SerialPortProvider.Write timeout", e);
                    throw;
                }
            }

            #endregion

            protected virtual void RaiseErrorReceived(SerialPortErrorReceivedEventArgs e)
            {
                ErrorReceived?.Invoke(this, e);
            }

            protected virtual void RaisePinChanged(SerialPortPinChangedEventArgs e)
            {
                PinChanged?.Invoke(this, e);
            }

            /// <summary>
            /// Keeps exactly one BeginRead outstanding. Each completion copies its bytes under the
            /// lock, calls the callback outside it, then starts the next read. The chain ends when
            /// the port is found closed or when HandleReadError reports the fallback. Only
            /// IOException is handled inside the completion.
            /// </summary>
            private void SetupReadCallback(Action<byte[]> callback)
            {
                // Assigned null first so the delegate can refer to itself and restart the read.
                Action kickoffRead = null;
                kickoffRead = delegate
                {
                    lock (_portLock)
                    {
                        if (!IsOpen)
                            return;

                        try
                        {
                            BaseStream.BeginRead(_buffer, 0, _buffer.Length, delegate(IAsyncResult ar)
                            {
                                try
                                {
                                    int numBytes;
                                    byte[] buf;

                                    lock (_portLock)
                                    {
                                        // A completion that arrives after Disable closed the port
                                        // ends the chain without calling EndRead.
                                        if (!IsOpen)
                                            return;

                                        numBytes = BaseStream.EndRead(ar);
                                        buf = new byte[numBytes];
                                        Buffer.BlockCopy(_buffer, 0, buf, 0, numBytes);
                                    }

                                    callback(buf);
                                    // Reset only after the callback returns, so only consecutive
                                    // failures count toward the limit.
                                    _readErrorCount = 0;
                                }
                                catch (IOException exc)
                                {
                                    // True means DataReceived now carries the data, so this chain
                                    // must stop rather than start another read.
                                    if (HandleReadError(callback, exc))
                                        return;
                                }

                                kickoffRead();
                            }, null);
                        }
                        catch (IOException exc)
                        {
                            // Below the error limit the read is tried again, as after a failed
                            // completion; at the limit DataReceived takes over.
                            if (HandleReadError(callback, exc))
                                App.Logger.Error("Failed to begin read on serial port base stream");
                            else
                                kickoffRead();
                        }
                    }
                };
                kickoffRead();
            }

            /// <summary>
            /// Logs the error, raises ReadFail and counts it. Example: the third consecutive
            /// failure brings the count to 3. The count then becomes -1, the callback moves to the
            /// DataReceived path, and true is returned. Once the count is -1 it no longer grows,
            /// and the method returns false.
            /// </summary>
            private bool HandleReadError(Action<byte[]> callback , IOException exc)
            {
                App.Logger.Error("Read error occurred: " + exc.Message, exc);
                RaiseErrorReceived(new SerialPortErrorReceivedEventArgs(SerialError.ReadFail));

                if (_readErrorCount >= 0)
                    _readErrorCount++;
                    
                if (_readErrorCount >= 3)
                {
                    lock (_portLock)
                    {
                        // A second caller that passed the limit check before the first set -1
                        // returns here, so DataReceived is hooked only once.
                        if (_readErrorCount == -1)
                        {
                            return true;
                        }
                        _readErrorCount = -1;
                        App.Logger.Error("Received too many read errors to maintain serial connection via " +
                                         "async callbacks");


                        // try old fashioned way
                        _callback = callback;
                        DataReceived += WhenDataReceived;
                        return true;
                    }
                }

                return false;
            }

            #region ISerialPort Members

            /// <summary>
            /// Explicit interface members forward straight to the SerialPort properties and methods
            /// of the same names.
            /// </summary>
            string ISerialPort.PortName
            {
                get => PortName;
                set => PortName = value;
            }

            int ISerialPort.BaudRate
            {
                get => BaudRate;
                set => BaudRate = value;
            }

            bool ISerialPort.IsOpen => IsOpen;

            bool ISerialPort.CDHolding => CDHolding;

            bool ISerialPort.BreakState => BreakState;

            /// <summary>
            /// The base WriteLine appends the port's NewLine and uses its Encoding.
            /// </summary>
            void ISerialPort.WriteLine(string data)
            {
                WriteLine(data);
            }

            void ISerialPort.Write(string text)
            {
                Write(text);
            }

            #endregion
        }
    }
}
