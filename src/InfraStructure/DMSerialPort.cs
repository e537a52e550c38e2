/*
 * Wraps a SerialPort set to 8 data bits, one stop bit, no parity and no handshake. When opened
 * with its thread argument true, it runs a background reader that queues each chunk it reads and
 * raises OnReceivedBytes. ReadLine, Read_waitString and Read poll that queue under one shared lock
 * and join the chunks into ASCII text until an end marker is seen or a timeout passes. The Write
 * overloads send either in one call or one unit at a time with short sleeps at certain baud rates,
 * then raise OnSentBytes. The queue is filled only while the reader thread runs, so reads after
 * Open(false) collect nothing and wait out their timeout.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace WF6000MultiDownLoader.InfraStructure
{
    class DMSerialPort
    {
        /// <summary>
        /// One chunk taken from the port: the whole buffer, of which only the first _length bytes
        /// are valid.
        /// </summary>
        class Received_Data
        {
            public byte[] _data;
            public int _length;

            public Received_Data(byte[] data, int length)
            {
                _data = data;
                _length = length;
            }
        }

        /// <summary>
        /// Raised on the reader thread while the queue lock is held, so a handler that calls one of
        /// the Read methods would block on that lock.
        /// </summary>
        public delegate void ReceivedBytes_Handler(byte[] bytes, int offset, int length);
        public event ReceivedBytes_Handler OnReceivedBytes;

        public delegate void SentBytes_Handler(byte[] bytes, int offset, int length);
        public event SentBytes_Handler OnSentBytes;

        System.IO.Ports.SerialPort _serialPort;
        /// <summary>
        /// Read by ReceiveThread as its loop condition; Close clears it so the reader stops at its
        /// next pass.
        /// </summary>
        public bool _Opened = false;
        private System.Threading.Thread _ReceivedThread;

        /// <summary>
        /// FIFO of received chunks: the reader thread appends and the Read methods remove from the
        /// front, always under _received_data_list_lock.
        /// </summary>
        private List<Received_Data> _received_data_list = new List<Received_Data>();
        private object _received_data_list_lock = new object();

        public DMSerialPort(string portName, int baudRate)
        {
            _serialPort = new SerialPort();
            _serialPort.ReceivedBytesThreshold = 1;
            _serialPort.DataBits = 8;
            _serialPort.PortName = portName;
            _serialPort.BaudRate = baudRate;
            _serialPort.StopBits = StopBits.One;
            _serialPort.Parity = Parity.None;
            _serialPort.Handshake = Handshake.None;
        }

        public SerialPort Get_SerialPort()
        {
            return _serialPort;
        }

        /// <summary>
        /// Returns false if the port cannot be opened. With thread true, ReadTimeout is set to -1
        /// so each Read in ReceiveThread blocks until data arrives, and the thread is a background
        /// thread so it does not keep the process alive.
        /// </summary>
        public bool Open(bool thread = true)
        {
            try
            {
                _serialPort.Open();
            }
            catch
            {
                return false;
            }
            if (_serialPort.IsOpen)
            {
                _Opened = true;
                if (thread)
                {
                    _serialPort.ReadTimeout = -1;
                    _ReceivedThread = new Thread(ReceiveThread);
                    _ReceivedThread.IsBackground = true;
                    _ReceivedThread.Start();
                }
            }

            if (!_Opened && _serialPort.IsOpen)
            {
                _serialPort.Dispose();
                _serialPort.Close();
            }

            return _Opened;
        }

        /// <summary>
        /// Also clears _Opened, which ends the reader loop; a Read that throws once the port is
        /// closed ends it as well.
        /// </summary>
        public void Close(bool sf_loader_state)
        {
            if (_serialPort.IsOpen)
            {
                _serialPort.Dispose();
                _serialPort.Close();
            }
            _Opened = false;
        }

        /// <summary>
        /// Collects queued text until the queue is empty and the text ends in a newline, "inc&gt; "
        /// or "sf&gt; ", or until timeout_msec passes, returning whatever was gathered (possibly
        /// ""). The end check runs only on an empty queue, so chunks after the marker are still
        /// appended: chunks "abc" and "inc&gt; " give "abcinc&gt; ". The loop polls without
        /// sleeping.
        /// </summary>
        public string ReadLine(int timeout_msec)
        {
            string message = "";
            DateTime time = DateTime.Now;
            while (true)
            {
                Received_Data received_data = null;

                TimeSpan tSpan = new TimeSpan((DateTime.Now.Ticks - time.Ticks));
                if (tSpan.TotalMilliseconds > timeout_msec)
                    break;

                lock (_received_data_list_lock)
                {
                    if (_received_data_list.Count > 0)
                    {
                        received_data = _received_data_list[0];
                        _received_data_list.RemoveAt(0);

                        message += System.Text.Encoding.ASCII.GetString(received_data._data, 0, received_data._length);                        
                    }
                    else
                    {                        
                        // Bytes above 127 decode to '?' under ASCII, which can hide a marker only
                        // if it is built from such bytes.
                        if (message.EndsWith("\n") || (message.EndsWith("inc> ") || (message.EndsWith("sf> "))))
                            break;
                    }                     
                }
            }
            return message;
        }

        /// <summary>
        /// Same polling as ReadLine, but ends on the caller's wait_string. An empty wait_string
        /// matches at once, so the call returns "" as soon as the queue is empty.
        /// </summary>
        public string Read_waitString(int timeout_msec, string wait_string)
        {
            string message = "";
            DateTime time = DateTime.Now;
            while (true)
            {
                Received_Data received_data = null;

                TimeSpan tSpan = new TimeSpan((DateTime.Now.Ticks - time.Ticks));
                if (tSpan.TotalMilliseconds > timeout_msec)
                    break;

                lock (_received_data_list_lock)
                {
                    if (_received_data_list.Count > 0)
                    {
                        received_data = _received_data_list[0];
                        _received_data_list.RemoveAt(0);

                        message += System.Text.Encoding.ASCII.GetString(received_data._data, 0, received_data._length);                       
                    }
                    else
                    {
                        if (message.EndsWith(wait_string))
                            break;
                    }
                }
            }
            return message;
        }

        /// <summary>
        /// Returns as soon as at least one chunk has been read and the queue is momentarily empty,
        /// so a reply split across later chunks can be cut short.
        /// </summary>
        public string Read(int timeout_msec)
        {
            string message = "";
            DateTime time = DateTime.Now;
            while (true)
            {
                Received_Data received_data = null;

                TimeSpan tSpan = new TimeSpan((DateTime.Now.Ticks - time.Ticks));
                if (tSpan.TotalMilliseconds > timeout_msec)
                    break;

                lock (_received_data_list_lock)
                {
                    if (_received_data_list.Count > 0)
                    {
                        received_data = _received_data_list[0];
                        _received_data_list.RemoveAt(0);

                        message += System.Text.Encoding.ASCII.GetString(received_data._data, 0, received_data._length);
                    }
                    else
                    {
                        if (message != "")
                            break;
                    }
                }
            }
            return message;
        }

        public void Write(string msg)
        {
            // At 3686400 baud and above, each character goes out in its own call with a 5 ms
            // pause: "select 0\r" (9 characters) takes at least 45 ms.
            if (_serialPort.BaudRate >= 3686400)
            {
                char[] tmp = msg.ToCharArray();
                for (int i = 0; i < msg.Length; i++)
                {
                    _serialPort.Write(tmp, i, 1);

                    System.Threading.Thread.Sleep(5);
                }
            }
            else
            {
                _serialPort.Write(msg);
            }
            if (OnSentBytes != null)
                OnSentBytes(System.Text.Encoding.ASCII.GetBytes(msg), 0, msg.Length);
        }

        /// <summary>
        /// Byte pacing here applies only at exactly 8000000 baud, with 3 ms per byte.
        /// </summary>
        public void Write(byte[] buffer, int offset, int length)
        {
            if (_serialPort.BaudRate == 8000000)
            {
                for (int i = 0; i < length; i++)
                {
                    _serialPort.Write(buffer, i + offset, 1);
                    System.Threading.Thread.Sleep(3);
                }

            }
            else
            {
                _serialPort.Write(buffer, offset, length);
            }
            if (OnSentBytes != null)
                OnSentBytes(buffer, offset, length);
        }

        /// <summary>
        /// Allocates a new 8192-byte buffer for every read, so each queued chunk owns its array and
        /// is not overwritten by the next read. Any exception, such as the port closing, ends the
        /// thread.
        /// </summary>
        void ReceiveThread()
        {
            while (_Opened)
            {
                try
                {
                    const int max_buffer = 8192;
                    byte[] buffer = new byte[max_buffer];

                    int length = _serialPort.Read(buffer, 0, max_buffer);

                    lock (_received_data_list_lock)
                    {
                        _received_data_list.Add(new Received_Data(buffer, length));

                        if (OnReceivedBytes != null)
                            OnReceivedBytes(buffer, 0, length);
                    }
                }
                catch
                {
                    break;
                }
            }
            System.Diagnostics.Debug.WriteLine("Exit Received Thread");
        }
    }
}
