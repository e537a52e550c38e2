/*
 * View model for one serial port that downloads the firmware image in SettingInfo to a device and
 * reports progress and status to the UI. StartBtnClick works as a toggle: depending on Status it
 * stops a waiting or running job, or opens a new DMSerialPort, sets total_size for the chosen bank
 * and calls StartStop. StartStop runs maskrom_download or download on a pool thread. Both paths
 * talk to the device console by text commands, then hand the raw SerialPort to XModem_Sender and
 * wait on stopEvent or its completion handle. The _stop flag, stopEvent, _dm_serialPort and the
 * progress fields are shared between the UI thread and that worker.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WF6000MultiDownLoader.InfraStructure;
using WF6000MultiDownLoader.Model;

namespace WF6000MultiDownLoader.ViewModel
{
    public class UCDownLoadViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Count of leading FWImage bytes left out of the transfer size for banks 1 and 2 and not
        /// sent in the second pass for bank 3.
        /// </summary>
        public readonly static int SF_LOADER_SIZE = 16384;

        /// <summary>
        /// Raised from the worker thread at the end of every run with a timestamp and the final
        /// Status.
        /// </summary>
        public event EventHandler<string> UpdateDone;

        public SettingInfo _Si;

        private DMSerialPort _dm_serialPort;
        private string comportname;
        public string COMPortName
        {
            get { return comportname;  }
            set { comportname = value; }
        }
        public int PortIndex { get; set; }
        public System.Windows.Controls.ProgressBar xProgressbar;
        public bool AutoStart { get; set; }

        /// <summary>
        /// The setter raises PropertyChanged on whichever thread assigns it, including the download
        /// worker.
        /// </summary>
        private eStatus _status;
        public eStatus Status
        {
            get { return _status; }
            set { _status = value;  NotifyPropertyChanged("Status"); }
        }

        private string _message;
        public string Message
        {
            get { return _message; }
            set { _message = value; NotifyPropertyChanged("Message"); }
        }

        /// <summary>
        /// Written by the UI thread in StartBtnClick and read by the worker loops; volatile so each
        /// check sees the latest value.
        /// </summary>
        private volatile bool _stop = false;
        private volatile bool is_test = false;
        /// <summary>
        /// Denominator of the progress percentage in ProgressCallback.
        /// </summary>
        private int total_size;
        /// <summary>
        /// Bytes already sent in an earlier transfer of the same run, added to each progress report
        /// so the bar continues instead of restarting.
        /// </summary>
        private long offset_size;

        public event EventHandler Startstop;
        public SimpleRelayCommand StartStopCommand { get; set; }
        public SimpleRelayCommand StartBtnCommand { get; set; }

        public EventType PortStatus { get; set; }

        private byte[] zero_addr = new byte[8] { 0, 0, 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// Set by the Start button while a run is active so that download() and maskrom_download()
        /// stop waiting in WaitAny on the XMODEM completion handle.
        /// </summary>
        public ManualResetEvent stopEvent = new ManualResetEvent(false);

        /// <summary>
        /// StartStopCommand raises Startstop and goes straight to StartStop without opening a port,
        /// while StartBtnCommand goes through StartBtnClick.
        /// </summary>
        public UCDownLoadViewModel(int index, SettingInfo si)
        {
            _Si = si;

            PortIndex = index;

            Startstop += new EventHandler(StartStop);
            StartStopCommand = new SimpleRelayCommand(x => Startstop(x, new EventArgs()));
            StartBtnCommand = new SimpleRelayCommand(x => StartBtnClick(x, new EventArgs()));
        }
        private void StartBtnClick(object sender, EventArgs e)
        {
            try
            {
                // When the main window is the sender, the click is ignored if no port is chosen or
                // a download is running.
                if (sender == System.Windows.Application.Current.MainWindow)
                {
                    if (string.IsNullOrEmpty(COMPortName))
                        return;
                    if (Status == eStatus.eDOWN)
                        return;
                }

                // Releases the port left open by a failed run before a new one is created below.
                if (Status == eStatus.eERROR)
                {
                    if (_dm_serialPort != null)
                        _dm_serialPort.Close(true);
                }

                // Clicking while waiting stops: closing the port makes pending reads and writes on
                // the worker fail, and stopEvent releases any WaitAny.
                if (Status == eStatus.eWAITING)
                {
                    Status = eStatus.eSTOP;

                    _stop = true;

                    if (_dm_serialPort != null)
                    {
                        _dm_serialPort.Close(true);
                    }
                    _dm_serialPort = null;

                    stopEvent.Set();
                    return;
                }

                // During a transfer only a stop request is made; the worker sees _stop after
                // WaitAny returns and stops the sender itself.
                if (Status == eStatus.eDOWN)
                {
                    _stop = true;
                    stopEvent.Set();
                    return;
                }

                if (COMPortName == null)
                    throw new Exception("Select Com Port");

                _dm_serialPort = new DMSerialPort(COMPortName, _Si.BaudRate);

                _dm_serialPort.OnReceivedBytes += _dm_serialPort_OnReceivedBytes;

                Message = "";
                Status = eStatus.eWAITING;
                // Masked-ROM mode reads the SerialPort directly, so the reader thread is started
                // only for flash mode, whose ReadLine calls depend on the queue it fills.
                if (!_dm_serialPort.Open(!_Si.bmaskrom))
                {
                    throw new Exception("Port Open Fail ");
                }

                // For a 100000-byte image: bank 0 gives 100000, banks 1 and 2 give 83616 (100000 -
                // 16384), and bank 3 gives 183616 because it sends the whole image and then the
                // image without its first 16384 bytes. Any other bank value leaves total_size
                // unchanged.
                switch (_Si.select_bank)
                {
                    case 0:
                        total_size = _Si.FWImage.Length;
                        break;

                    case 1:
                        total_size = _Si.FWImage.Length - SF_LOADER_SIZE;
                        break;

                    case 2:
                        total_size = _Si.FWImage.Length - SF_LOADER_SIZE;
                        break;

                    case 3:
                        total_size = (_Si.FWImage.Length + (_Si.FWImage.Length - SF_LOADER_SIZE));
                        break;
                }

                // StartStop is async void, so this returns to the UI once the pool task has been
                // started.
                StartStop(sender, e);
            }
            catch (Exception ex)
            {
                if (_dm_serialPort != null)
                    _dm_serialPort.Close(true);

                Status = eStatus.eERROR;

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    Message = ex.Message;
                }));
            }
        }

        private void _dm_serialPort_OnReceivedBytes(byte[] bytes, int offset, int length)
        {

        }

        /// <summary>
        /// Example for bank 3 with a 100000-byte image: in the second pass offset_size is 100000,
        /// so 41808 sent bytes give 141808 / 183616, about 77.2 %. Invoke blocks the sender's
        /// thread until the UI thread has applied the value.
        /// </summary>
        void ProgressCallback(long sent_bytes)
        {
            long sentsize = offset_size + sent_bytes;

            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                //Progressbar
                xProgressbar.Value = (double)sentsize / total_size * 100.0d;
            }));
        }

        void DebugMessageCallback(string debug_message)
        {
        }

        /// <summary>
        /// Repeats for one board after another: wait for a power-cycled board to show its ROM
        /// prompt, start its flash XMODEM receiver, send the whole image, reset it, then wait for
        /// the next. It ends only when a stop request raises EndOfStreamException; any other
        /// exception goes up to StartStop and becomes an error.
        /// </summary>
        private void maskrom_download()
        {
            SerialPort _serialPort = _dm_serialPort.Get_SerialPort();
            this.total_size = _Si.FWImage.Length;
            // Clears a stop signal left over from an earlier run so WaitAny does not return at
            // once.
            stopEvent.Reset();
            try
            {
                while (!_stop)
                {
                    Status = eStatus.eWAITING;

                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        //Status
                        Message = "Power reset, please.";
                        xProgressbar.Value = 0;
                    }));

                    bool bComplete = false;

                    // With a 5 ms timeout and "> " as the line end, each ReadLine either returns
                    // one prompt or times out quickly. The timeout is swallowed by the empty
                    // catch, so the loop keeps sending backspace until a line containing "ROM"
                    // arrives.
                    _serialPort.ReadTimeout = 5;
                    _serialPort.NewLine = "> ";
                    _serialPort.DiscardInBuffer();
                    while (!_stop)
                    {
                        try
                        {
                            _serialPort.Write("\b");
                            try
                            {
                                string message;
                                do
                                {
                                    message = _serialPort.ReadLine();
                                } while (!message.Contains("ROM"));
                                bComplete = true;
                                break;
                            }
                            catch
                            {
                            }
                        }
                        catch (InvalidOperationException)
                        {
                            if (_stop)
                                throw new EndOfStreamException("User Cancle");
                            throw;
                        }
                    }

                    if (_stop)
                        throw new EndOfStreamException("User Cancle");

                    if (!bComplete)
                    {
                        throw new Exception("Fail Enter Flash Write Mode");
                    }

                    // A one-second timeout for the command replies. NewLine changes to "\r" so the
                    // next ReadLine consumes the echo of the flash xmodem command.
                    _serialPort.ReadTimeout = 1000;
                    _serialPort.DiscardInBuffer();
                    _serialPort.Write("\n\r");
                    _serialPort.ReadLine();
                    _serialPort.NewLine = "\r";
                    _serialPort.Write("flash xmodem\n\r");
                    _serialPort.ReadLine();
                    Stopwatch _stopWatch = new Stopwatch();
                    _stopWatch.Start();
                    // Waits up to 5 s for 'C', which an XMODEM-CRC receiver sends to ask for the
                    // first block; read timeouts in between are ignored.
                    while (_stopWatch.ElapsedMilliseconds < 5000)
                    {
                        try
                        {
                            int c = _serialPort.ReadChar();
                            if (c == 'C')
                            {
                                _stopWatch.Stop();
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (_stop)
                        throw new EndOfStreamException("User Cancle");

                    // The stopwatch is stopped only when 'C' is seen, so if it is still running no
                    // request came within 5 s.
                    if (_stopWatch.IsRunning)
                    {
                        throw new Exception("Fail Enter Xmodem Mode");
                    }
                    _stopWatch.Stop();

                    XModem_Sender _xmodem_sender = new XModem_Sender();
                    var downloadcomplete = new EventWaitHandle(false, EventResetMode.AutoReset);

                    Status = eStatus.eDOWN;

                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        Message = "DownLoading...";
                    }));

                    _xmodem_sender.Start(_serialPort, _Si.FWImage, XModem_Sender.enXMODEM_TRANS_SIZE_TYPE.e1024, new XModem_Sender.ProgressCallback(ProgressCallback),
                                    new XModem_Sender.DebugMessageCallback(DebugMessageCallback), downloadcomplete);
                    // WaitAny has no timeout and returns only once the stop or the completion
                    // handle is signaled.
                    WaitHandle.WaitAny(new WaitHandle[] { stopEvent, downloadcomplete });
                    if (_stop)
                    {
                        _xmodem_sender.Stop();
                        throw new EndOfStreamException("User Cancle");
                    }
                    downloadcomplete.Dispose();

                    // Resets the flashed board, then after one second the loop goes back to
                    // waiting for the next board.
                    _serialPort.Write("reset 1\r");

                    Thread.Sleep(1000);

                    if (_stop)
                        throw new EndOfStreamException("User Cancle");
                }
            }
            catch (EndOfStreamException)
            {
                Status = eStatus.eSTOP;

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    //Status
                    Message = "Stop";
                }));
            }
        }

        /// <summary>
        /// Flash-mode download for one board. It wakes the console, finds the "inc&gt;" or "sf
        /// &gt;" prompt and, for banks 0, 1 and 3, forces the "sf &gt;" prompt with debug reset. It
        /// then selects the bank, sets up XMODEM, possibly lowering the baud rate, and reopens the
        /// raw port for XModem_Sender. Bank 3 adds a second transfer into bank 2. Finally it
        /// restores the baud rate and resets the board. Every failure or cancel is thrown as
        /// Exception and reported by StartStop as an error.
        /// </summary>
        private void download()
        {
            int bak_baudrate = 0;

            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                //Status
                Message = "Down Prepare";
                xProgressbar.Value = 0;
            }));

            is_test = true;
            offset_size = 0;
            int count = 0;
            bool bBankMode = false;
            SerialPort _serialPort = null;
            XModem_Sender _xmodem_sender = new XModem_Sender();
            // A manual-reset event stays signaled after the first transfer, so it is Reset before
            // the bank 2 pass; otherwise that WaitAny would return at once.
            var downloadcomplete = new ManualResetEvent(false);
            stopEvent.Reset();
            WaitHandle[] waitHandle = new WaitHandle[] { stopEvent, downloadcomplete };

            string message = "";
            // "sf >" must be seen three times before it is accepted: the first two sightings
            // decrement the count to 2 and then 1 and retry, and the third brings it to 0 and
            // breaks. The sightings need not be consecutive.
            int bank_try_count = 3;

            while (true)
            {
                if (_stop)
                    throw new Exception("User Cancle");

                _dm_serialPort.Write("\r\r\r\r\r\r");
                message = _dm_serialPort.ReadLine(1000);
                if (message.Contains("sf >"))
                {
                    if (--bank_try_count > 0)
                        continue;
                    bBankMode = true;
                    break;
                }
                if (message.Contains("inc>"))
                {
                    break;
                }

                // "Bank Copy" means the device is still busy, so the loop waits and resets the
                // failure count; the 11th reply with no prompt and no "Bank Copy" throws.
                if (message.Contains("Bank Copy"))
                {
                    Thread.Sleep(1000);
                    count = 0;
                }
                else if (++count > 10)
                {
                    throw new Exception("Invalid port selection, or HW Reset required.");
                }
            };

            if (!bBankMode)
            {
                // Bank 2 goes on from the "inc>" prompt without bank mode, while the other banks
                // need the "sf >" prompt reached through debug reset.
                if (this._Si.select_bank == 0 || this._Si.select_bank == 1 || this._Si.select_bank == 3)
                {
                    if (!message.Contains("sf >"))
                    {
                        int try_count = 3;
                        _dm_serialPort.Write("debug reset\r");
                        if (_stop)
                            throw new Exception("User Cancle");

                        count = 0;
                        while (true)
                        {
                            if (_stop)
                                throw new Exception("User Cancle");

                            Thread.Sleep(10);
                            _dm_serialPort.Write("\r\r\r\r\r\r\r");
                            string readmessage = _dm_serialPort.ReadLine(1000);
                            if (readmessage.Contains("sf >"))
                            {
                                bBankMode = true;
                                break;
                            }
                            if (readmessage.Contains("inc>"))
                            {
                                // Gives up after four more "inc>" replies, or after more than
                                // ten replies with neither prompt.
                                if (try_count-- == 0)
                                    break;
                            }
                            else if (++count > 10)
                                break;
                        }

                        if (!bBankMode)
                            throw new Exception("Try again.");
                    }
                }
            }

            if (_stop)
                throw new Exception("User Cancle");

            // Bank 3 writes bank 0 first, the same as bank 0, and selects bank 2 later for its
            // second pass.
            if (bBankMode)
            {
                switch (this._Si.select_bank)
                {
                    case 0:
                    case 3:
                        _dm_serialPort.Write("select 0\r");
                        _dm_serialPort.ReadLine(1000);
                        break;

                    case 1:
                        _dm_serialPort.Write("select 1\r");
                        _dm_serialPort.ReadLine(1000);
                        break;

                    case 2:
                        _dm_serialPort.Write("select 2\r");
                        _dm_serialPort.ReadLine(1000);
                        break;
                }

            }

            if (!bBankMode)
            {
                _dm_serialPort.Write("flash xdelay 1\r");
                Thread.Sleep(200);
                message = _dm_serialPort.ReadLine(1000);
            }

            //Baud High
            if ((_dm_serialPort.Get_SerialPort().BaudRate > 3686400))
            {
                _dm_serialPort.Write("uart baud 3686400\r");
                Thread.Sleep(200);
                message = _dm_serialPort.ReadLine(1000);

                bak_baudrate = _dm_serialPort.Get_SerialPort().BaudRate;
                _dm_serialPort.Get_SerialPort().BaudRate = 3686400;
            }
            if (_stop)
                throw new Exception("User Cancle");

            _dm_serialPort.Write("flash xmodem\r");
            message = _dm_serialPort.ReadLine(1000);
            // Closing clears _Opened so the reader thread stops taking bytes from the port. The
            // direct Open below starts no new reader, leaving the port to XModem_Sender.
            _dm_serialPort.Close(bBankMode);
            Thread.Sleep(1000);

            _serialPort = _dm_serialPort.Get_SerialPort();
            _serialPort.Open();

            if (_serialPort != null)
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    //Status
                    Message = "Bank(0/1) Downloading";
                }));

                _xmodem_sender.Start(_serialPort, this._Si.FWImage, XModem_Sender.enXMODEM_TRANS_SIZE_TYPE.e1024, new XModem_Sender.ProgressCallback(ProgressCallback), new XModem_Sender.DebugMessageCallback(DebugMessageCallback), downloadcomplete);

                WaitHandle.WaitAny(waitHandle);
                if (_stop)
                {
                    _xmodem_sender.Stop();
                    throw new Exception("User Cancle");
                }


                // The second pass continues the progress bar from offset_size = image length and
                // sends the image without its first SF_LOADER_SIZE bytes. For example, a
                // 100000-byte image sends 83616 bytes copied from index 16384. Each
                // DiscardInBuffer drops command echoes so the sender does not see them as protocol
                // replies.
                if (bBankMode && this._Si.select_bank == 3)
                {
                    XModem_Sender _xmodem_sender1 = new XModem_Sender();
                    downloadcomplete.Reset();
                    offset_size = this._Si.FWImage.Length;
                    Thread.Sleep(1000);

                    _serialPort.DiscardInBuffer();
                    _serialPort.Write("select 2\r");
                    Thread.Sleep(500);
                    _serialPort.DiscardInBuffer();

                    _serialPort.Write("flash xmodem\r");
                    Thread.Sleep(1000);
                    _serialPort.DiscardInBuffer();
                    byte[] tmpbytes = new byte[this._Si.FWImage.Length - SF_LOADER_SIZE];
                    Array.Copy(this._Si.FWImage, SF_LOADER_SIZE, tmpbytes, 0, this._Si.FWImage.Length - SF_LOADER_SIZE);
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        //Status
                        Message = "Bank2 Downloading";
                    }));

                    _xmodem_sender1.Start(_serialPort, tmpbytes, XModem_Sender.enXMODEM_TRANS_SIZE_TYPE.e1024, new XModem_Sender.ProgressCallback(ProgressCallback), new XModem_Sender.DebugMessageCallback(DebugMessageCallback), downloadcomplete);
                    WaitHandle.WaitAny(waitHandle);
                    if (_stop)
                    {
                        _xmodem_sender1.Stop();
                        throw new Exception("User Cancle");
                    }
                }

                // Still at 3686400 baud, the device is told to go back to the saved rate one byte
                // at a time; the host rate is restored after the port is closed.
                if ((bak_baudrate != 0))
                {
                    byte[] bytes = System.Text.Encoding.Default.GetBytes(string.Format("uart baud {0}\r", bak_baudrate));
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        _serialPort.Write(bytes, i, 1);
                        System.Threading.Thread.Sleep(5);
                    }
                }

                _serialPort.Close();

                if ((bak_baudrate != 0))
                    _dm_serialPort.Get_SerialPort().BaudRate = bak_baudrate;

                // Waits 5 s, then reopens without the reader thread, since only writes follow. The
                // final reset command depends on whether the board was in "sf >" bank mode.
                Thread.Sleep(5000);
                _dm_serialPort.Open(false);
                _dm_serialPort.Write("\r");
                Thread.Sleep(500);
                _dm_serialPort.Get_SerialPort().DiscardInBuffer();
                if ((bBankMode))
                {
                    _dm_serialPort.Write("reset 1\r");

                }
                else
                {
                    _dm_serialPort.Write("debug reset\r");
                }
            }
            else
            {
                throw new Exception("xmodem error");
            }

            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                //Status
                Message = "";
            }));

        }

        /// <summary>
        /// Runs the chosen download on a pool thread. Any exception sets _stop and eERROR and shows
        /// its message. A masked-ROM cancel is caught inside maskrom_download and ends as eSTOP,
        /// while a flash-mode cancel throws and ends as eERROR.
        /// </summary>
        private async void StartStop(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                try
                {
                    _stop = false;

                    #region "Maskrom mode download"

                    if (_Si.bmaskrom)
                    {
                        maskrom_download();
                    }
                    #endregion

                    #region "FLASH mode download"
                    else
                    {
                        Status = eStatus.eDOWN;
                        download();

                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    _stop = true;
                    Status = eStatus.eERROR;

                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        Message = ex.Message;
                    }));

                    if (_dm_serialPort != null)
                        _dm_serialPort.Close(true);
                }
                finally
                {
                    // With AutoStart the port stays open and a successful run returns to eWAITING
                    // for the next start; otherwise the port is closed and the status becomes
                    // eSTOP unless it is eERROR.
                    if (this.AutoStart)
                    {
                        if (Status != eStatus.eERROR)
                        {
                            Status = eStatus.eWAITING;
                        }
                    }
                    else
                    {
                        if (_dm_serialPort != null)
                            _dm_serialPort.Close(false);
                        
                        if (Status != eStatus.eERROR)
                            Status = eStatus.eSTOP;
                    }

                    is_test = false;

                    // The timestamp is formatted with the ko-KR culture.
                    this.UpdateDone(this, String.Format("{0} {1}", DateTime.Now.ToString(new CultureInfo("ko-KR")), Status.ToString()));

                }
            });
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised on the calling thread, which for Status and Message can be the worker thread.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

    }
}
