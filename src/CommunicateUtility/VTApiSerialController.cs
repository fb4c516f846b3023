/*
 * Drives a Windows serial port through kernel32 calls: it sends text commands and binary data, and
 * turns the text it receives into events. open creates an overlapped handle, applies the port
 * settings and starts a background read thread. send and binarySend write under a one-shot timeout
 * timer and then make sure a read thread is running. The read thread polls the input byte count
 * from ClearCommError and appends the text to a shared buffer. Whenever checkPrompt recognises a
 * prompt, a line or an update phase, the thread raises receiveHandler with the buffer and starts a
 * fresh one; when it goes idle it exits, and a timer restarts it two seconds later while the port
 * stays open.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using Jp.Co.Sony.VersionupTool.LogUtility;
using Jp.Co.Sony.VersionupTool.DeviceUtility;
using System.Text;
using System.Text.RegularExpressions;
namespace Jp.Co.Sony.VersionupTool.CommunicateUtility
{
    /// <summary>
    /// State is shared across the caller's thread, the read thread and thread-pool timer callbacks;
    /// only the start of the read thread is taken under a lock.
    /// </summary>
    public class VTApiSerialController : IVTTelecommunicationControl, IDisposable
    {
        #region 属性

        /// <summary>
        /// logger
        /// </summary>
        private static IVTLogger log = VTLogManager.getLogger(typeof(VTApiSerialController));
        /// <summary>
        /// Win32 error codes compared with Marshal.GetLastWin32Error. The first two only choose the
        /// log message in commOpen; ERROR_IO_PENDING marks an overlapped write or wait that is
        /// still running.
        /// </summary>
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_IO_INCOMPLETE = 996;
        private const int ERROR_IO_PENDING = 997;
        /// <summary>
        /// Access rights for CreateFile; READ_WRITE combines both bits so one handle serves both
        /// reads and writes.
        /// </summary>
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint READ_WRITE = GENERIC_READ | GENERIC_WRITE;
        private const uint OPEN_EXISTING = 3;
        /// <summary>
        /// Has the same value as GENERIC_WRITE but goes into the flags argument of CreateFile,
        /// where it opens the handle for overlapped I/O. Every ReadFile and WriteFile call must
        /// therefore pass an OVERLAPPED pointer.
        /// </summary>
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        /// <summary>
        /// CreateFile's failure result; commOpen compares the handle with this value cast to
        /// IntPtr.
        /// </summary>
        private const int INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// Masks for the hold flags packed in COMMSTAT's bitfield, decoded by VTCommStat.clear into
        /// its COMMHOLD fields.
        /// </summary>
        private const uint CTS_HOLD_BIT = 1;
        private const uint DSR_HOLD_BIT = 2;
        private const uint RLSD_HOLD_BIT = 4;
        private const uint XOFF_HOLD_BIT = 8;
        private const uint XOFF_SENT_BIT = 16;
        private const uint EOF_BIT = 32;
        private const uint TRIM_BIT = 64;
        /// <summary>
        /// COM接続用ハンドル
        /// </summary>
        private IntPtr _handle;
        /// <summary>
        /// COM初期化用構造体
        /// </summary>
        private DCB _dcb;
        /// <summary>
        /// 接続確立フラグ
        /// </summary>
        private bool _isOpen;
        /// <summary>
        /// 返答保持用バッファ
        /// </summary>
        private StringBuilder _readBuffer;
        /// <summary>
        /// データ受✛取得中のフラグ
        /// </summary>
        private bool _isReadWorking;
        /// <summary>
        /// COMポートの状態を取得する構造体
        /// </summary>
        private VTCommStat _stat;
        /// <summary>
        /// データ送受信時のタイムアウトの指定をする構造体
        /// </summary>
        private VTOverLapped _overlapped;
        /// <summary>
        /// プロンプト検索用正規表現
        /// </summary>
        private Regex _promptReg;

        /// <summary>
        /// Checked only while not updating; a hit moves checkPrompt into update mode. Because
        /// 'update result = NG' is in both this pattern and _updateCompReg, an NG line seen outside
        /// update mode starts update mode.
        /// </summary>
        private Regex _updateReg;

        /// <summary>
        /// Checked only while _isUpdating is set. A hit makes checkPrompt drain the port, send a
        /// newline and report updateEnd.
        /// </summary>
        private Regex _updateCompReg;

        /// <summary>
        /// Set by checkPrompt on updateStart and cleared on a prompt or on completion. While it is
        /// set, read sleeps one second per pass and keeps looping even when no data is waiting.
        /// </summary>
        private bool _isUpdating;
        /// <summary>
        /// write time out flag
        /// </summary>
        private bool _isWriteTimeout;
        /// <summary>
        /// write time out watch
        /// </summary>
        private System.Threading.Timer _tm;
        /// <summary>
        /// 次の読み込み開始までの待ち
        /// </summary>
        private System.Threading.Timer _readTm;
        /// <summary>
        /// 読み込み開始の排他用
        /// </summary>
        private readonly object _readStartLock = new object();
        #endregion

        #region DLLの宣言

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool GetCommState
           (IntPtr hFile,ref DCB lpDCB);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool SetCommState
           (IntPtr hFile,[In] ref DCB lpDCB);
        /// <summary>
        /// CreateFile and WriteFile are declared with SetLastError so that commOpen and commWrite
        /// can read the Win32 error code afterwards.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CreateFile
           (string lpFileName, uint dwDesiredAccess, uint dwShareMode,
               IntPtr lpSecurityAttributes, uint dwCreationDisposition,
               uint dwFlagsAndAttributes, IntPtr hTemplateFile);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool CloseHandle(IntPtr hObject);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ReadFile
           (IntPtr hFile, [Out] byte[] lpBuffer, uint nNumberOfBytesToRead,
               out uint nNumberOfBytesRead, IntPtr lpOverlapped);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool WriteFile(IntPtr fFile,
            [In] byte[] lpBuffer, uint nNumberOfBytesToWrite,
            out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);
        /// <summary>
        /// Called from writeTimeout with a null OVERLAPPED pointer, which cancels every pending I/O
        /// on the handle whichever thread issued it, so a blocking wait in commWrite returns.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool CancelIoEx(IntPtr hFile, IntPtr lpOverlapped);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool PurgeComm(IntPtr hFile, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool TransmitCommChar(IntPtr hFile, byte cChar);

        #endregion

        #region DCB

        //シリアルポート初期化用
        internal struct DCB
        {
            //デバイスコントロールブロック構造体

            internal int dcbLength;      //DCB構造体のサイズです。
            /// <summary>
            /// Overwritten in open after GetCommState reads the driver state and before
            /// SetCommState applies it.
            /// </summary>
            internal int baudRate;      //通信デバイスのボーレートです。
            /// <summary>
            /// Holds the packed Win32 DCB flag bits as one int; the value set in dcbInit is
            /// replaced by whatever GetCommState reports.
            /// </summary>
            internal int bitfield;
            //これらのメンバには、シフトマスクが定義されています。文字列は、ビットマスク値で区切る「|」です。
            //各ビットに割り当てられている値については、「備考」セクションを参照してください。好ましくない場合は、このメンバーの UseNull、 AbortOnError、 DtrControl、、 RtsControl です。
            internal short wReserved;    //ビットフィールドの後その分割メンバーの欄外を埋める 2 つのバイトです。 ビットフィールド情報については、COMMPROP 構造体の wPacketLength メンバの説明を参照してください。
            internal short xonLim;       //XON 文字を送信する前に送信キューに残す最小バイト数です。
            internal short xoffLim;      //XOFF 文字を送信する前に送信キューに残す最大バイト数です。
            internal byte byteSize;     //通信デバイスのバイト長です。
            internal byte prtyByte;      //通信デバイスのパリティスキームです。
            internal byte stopBits;      //通信デバイスが使用するストップビット数です。
            internal byte xonChar;       //XON 文字です。
            internal byte xoffChar;      //XOFF 文字です。
            internal byte errorChar;     //存在エラーの代わりに送信される値です。
            internal byte eofChar;       //データの終わりを示すために送信される値です。
            internal byte evtChar;       //イベント文字です。
            internal short wReserved1;   //予約済みです。 ドライバーで使用されない : ゼロ。
        }

        #endregion

        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public VTApiSerialController()
        {
            // Accumulates text from the read thread until checkPrompt accepts it; it is then
            // replaced by a new instance rather than cleared.
            _readBuffer = new StringBuilder();
            // Builds an alternation of five prompts, each anchored with $, so a match needs the
            // prompt at the end of the accumulated buffer. For example '...\r\nSYSCON:>' matches,
            // while 'SYSCON:> ok' does not.
            String promptBuf = String.Format("({0}|{1}|{2}|{3}|{4})",
                "MANTE:>$", "SYSCON:>$"
                , "IMAGE:>$", "DISPLAY:>$", "->$");
            _promptReg = new Regex(promptBuf, RegexOptions.Compiled);
            // Either text starts update mode in checkPrompt when it appears while update mode is
            // off.
            _updateReg = new Regex("Please transmit the binary packing file|update result = NG", RegexOptions.Compiled);
            // Either result line ends update mode; this pattern is tested only while _isUpdating
            // is set.
            _updateCompReg = new Regex("update result = OK|update result = NG", RegexOptions.Compiled);
        }

        #endregion

        #region IVTTelecommunicationControl メンバ
        /// <summary>
        /// データ受✛時のハンドラ
        /// </summary>
        public event ReceiveCallBack receiveHandler;

        /// <summary>
        /// データの送信処理
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public bool send(string command) {
            using (VTLogManager.getMethodLogger(log)) {
                if (_isOpen) {
                    log.debug("send data:" + command);
                    // Each command is terminated by a carriage return. ASCII encoding turns any
                    // non-ASCII character into '?'.
                    byte[] b = Encoding.ASCII.GetBytes(command + "\r");
                    uint sendLength = 0;
                    // Five-second limit. If writeTimeout fires first, it sets _isWriteTimeout,
                    // raises the writeTimeout event and cancels the pending write; the check below
                    // turns that into a TimeoutException, and the timer has already disposed
                    // itself by then.
                    this.writeTimerStart(5000);
                    bool result = commWrite(b, (uint)b.Length, out sendLength);
                    if (_isWriteTimeout)
                        throw new TimeoutException("write time out. send command :" + command);
                    this.writeTimerStop();
                    // The 100 ms pause and the stat refresh let the reply start arriving and
                    // update queueCount before the read thread starts, so its first commRead can
                    // see the waiting bytes.
                    System.Threading.Thread.Sleep(100);
                    _stat.clear(_handle);
                    this.readStart(null);
                    return result;
                }
                // A closed port is reported as false, not as an exception.
                return false;
            }
        }

        /// <summary>
        /// ポートオープン
        /// </summary>
        /// <param name="portInfo"></param>
        /// <returns></returns>
        public bool open(VTDeviceInfo portInfo) {
            using (VTLogManager.getMethodLogger(log)) {
                // Fresh status and DCB objects are made on each open. commClose sets _stat to
                // null, so reopening the port depends on these lines.
                _stat = new VTCommStat();
                dcbInit();
                try {
                    // On success commOpen sets _isOpen, which the read thread checks on every
                    // pass.
                    if (commOpen(portInfo.portName)) {
                        // Must exist before readStart, because commRead and commWrite pass its
                        // unmanaged OVERLAPPED pointer. IntPtr.Zero reaches CreateEvent as the
                        // security attributes, giving an unnamed manual-reset event with default
                        // security.
                        _overlapped = new VTOverLapped(System.IntPtr.Zero);
                        // Reads the driver's current settings over the dcbInit defaults, changes
                        // only stop bits and baud rate, and writes them back. It then reads again
                        // so _dcb reflects what the driver accepted; the bool results of dcbGet
                        // and dcbSet are not checked here.
                        dcbGet(_handle);
                        _dcb.stopBits = 1;
                        _dcb.baudRate = 1152000;
                        dcbSet(_handle);
                        dcbGet(_handle);
                        readStart(null);
                        return true;
                    }
                }
                catch (Exception ex) {
                    // Any exception during opening is logged and reported as a false return; the
                    // handle and _isOpen keep whatever state was reached.
                    log.fatal("Open Error: ", ex);
                }
                return false;
            }
        }

        /// <summary>
        /// オープンされたCOMポートのクローズ処理
        /// </summary>
        /// <returns></returns>
        public bool close() {
            using (VTLogManager.getMethodLogger(log)) {
                // Text still in the buffer was never matched by checkPrompt and so was never
                // delivered; here it is only logged.
                log.debug("Non notification data:" + _readBuffer.ToString());
                if (!commClose()) {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// バイナリデータ送信処理（バイナリ書き込み専用モード時のみ使用）
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool binarySend(byte[] data) {
            using (VTLogManager.getMethodLogger(log)) {
                if (_isOpen) {
                    uint sendLength = 0;
                    log.debug("SendData: " + data);
                    // bug5216 write time out sec update 2seg to 300sec.
                    this.writeTimerStart(5 * 60 * 1000);
                    // Runs under a 5 * 60 * 1000 = 300000 ms timeout instead of send's 5000 ms,
                    // with the whole array going out in one overlapped write. No carriage return
                    // is appended, and no pause comes before the stat refresh.
                    bool rslt = commWrite(data, (uint)data.Length, out sendLength);
                    if (_isWriteTimeout)
                        throw new TimeoutException("binary write time out.");
                    this.writeTimerStop();
                    _stat.clear(_handle);
                    this.readStart(null);
                    return rslt;
                }
                return false;
            }
        }

        /// <summary>
        /// 受信したデータを返す
        /// </summary>
        public string receiveDump {
            get {
                using (VTLogManager.getMethodLogger(log)) {
                    // Returns the text received since the last delivered response; the read thread
                    // may append to or replace the buffer at the same time.
                    return _readBuffer.ToString();
                }
            }
        }

        /// <summary>
        /// LnesがUPDATEコマンド送信中
        /// </summary>
        public bool isUpdateMode { get { return _isUpdating; } }

        #endregion

        #region IDisposable メンバ

        /// <summary>
        /// Closes only an open port, so calling it again, or after close, does nothing.
        /// </summary>
        public void Dispose() {
            using (VTLogManager.getMethodLogger(log)) {
                if (_isOpen) {
                    this.close();
                }
            }
        }

        #endregion



        #region private関数
        /// <summary>
        /// 指定の時間データ受信処理を行わず待ち
        /// </summary>
        /// <param name="waittime"></param>
        private void readWait(int waittime) {
            using (VTLogManager.getMethodLogger(log)) {
                // Sleeps first, then drains the input queue in chunks sized by ClearCommError's
                // byte count, logging each chunk and discarding it instead of appending it to
                // _readBuffer. Reads are 10 ms apart and stop when a refresh finds zero bytes. For
                // example, 40 waiting bytes are read, then a refresh showing 0 ends the loop.
                int wait = waittime;
                System.Threading.Thread.Sleep(wait);
                _stat.clear(_handle);
                uint readlengh = _stat.queueCount;
                log.debug("readWait before roop len: <" + readlengh + ">");
                while (readlengh > 0) {
                    log.debug("readWait in roop len: <" + readlengh + ">");
                    byte[] buffer = new byte[readlengh];
                    uint readLength = 0;
                    // bug 3673 update source dump cobe file problem. 
                    ReadFile(_handle, buffer, (uint)buffer.Length, out readLength, _overlapped.overlapPtr);

                    // The whole buffer is decoded whether or not ReadFile reported all bytes as
                    // read.
                    string receive = Encoding.ASCII.GetString(buffer);
                    log.debug("after update receive :" + receive);
                    System.Threading.Thread.Sleep(10);
                    _stat.clear(_handle);
                    readlengh = _stat.queueCount;
                }
            }
        }

        /// <summary>
        /// 書き込み時のタイムアウト時間を指定して時間を開始する
        /// </summary>
        /// <param name="dueTime"></param>
        private void writeTimerStart(int dueTime) {
            using (VTLogManager.getMethodLogger(log)) {
                // Clears any earlier timeout, then arms a one-shot timer; a period of -1 means it
                // fires once, after dueTime milliseconds.
                _isWriteTimeout = false;
                _tm = new Timer(new TimerCallback(writeTimeout), null, dueTime, -1);
            }
        }

        /// <summary>
        /// 書き込み時のタイムアウト計測を止める
        /// </summary>
        private void writeTimerStop() {
            using (VTLogManager.getMethodLogger(log)) {
                // Disposing the timer stops a callback that has not fired yet. The flag is reset
                // so the next write starts clean.
                if (_tm != null) {
                    _tm.Dispose();
                    _tm = null;
                }
                _isWriteTimeout = false;
            }
        }
        /// <summary>
        /// 書き込み時のタイムアウト
        /// </summary>
        /// <param name="state"></param>
        private void writeTimeout(object state) {
            using (VTLogManager.getMethodLogger(log)) {
                //stop timer
                if (_tm != null) {
                    _tm.Dispose();
                    _tm = null;
                }
                // Runs on a thread-pool thread while the writer is blocked in commWrite. The flag
                // makes commWrite's wait loop stop after its current wait, and makes send or
                // binarySend throw once commWrite returns.
                _isWriteTimeout = true;
                // The event is raised before the write is cancelled, so subscribers learn of the
                // timeout while the writer is still waiting.
                receiveHandler(new VTReceiveEventArgs(ReceiveResult.writeTimeout, "Write Timeout"));
                // 書き込み待ちは別スレッドの I/O なので、スレッドを問わず取り消す
                CancelIoEx(_handle, IntPtr.Zero);
            }
        }

        /// <summary>
        /// プロンプトの受信を判定する内部メソッド
        /// </summary>
        /// <param name="receive"></param>
        /// <returns></returns>
        private PromptResult checkPrompt(string receive) {
            using (VTLogManager.getMethodLogger(log)) {
                try {
                    // The tests run in a fixed order: a prompt always wins and also leaves update
                    // mode, the update-mode tests come next, and the start pattern is checked only
                    // outside update mode. The argument is the whole accumulated buffer, not just
                    // the newest chunk.
                    Match m = _promptReg.Match(receive);
                    log.debug("Prompt match result:" + m.Success);
                    if (m.Success) {
                        _isUpdating = false;
                        return PromptResult.success;
                    }
                    if (_isUpdating) {
                        m = this._updateCompReg.Match(receive);
                        if (m.Success) {
                            log.debug("update complited. next Prompt waiting.");

                            // Runs on the read thread. It discards output for 2000 ms, sends a
                            // newline to the device, then discards another 1000 ms of output, so
                            // whatever follows the result line never reaches _readBuffer. The
                            // caller still delivers the buffer that holds the result line.
                            readWait(2000);
                            byte[] b = Encoding.ASCII.GetBytes(Environment.NewLine ?? "");
                            uint sendLength = 0;
                            log.debug("send empty message.");
                            commWrite(b, (uint)b.Length, out sendLength);
                            readWait(1000);
                            log.debug("return update after program.");
                            _isUpdating = false;
                            return PromptResult.updateEnd;
                        }
                        // While updating, any buffer ending in a newline counts as a complete
                        // response, so progress lines are delivered one at a time. For example
                        // 'writing 10%\r\n' is delivered, while 'writing 1' waits for more data.
                        if (receive.EndsWith(Environment.NewLine)) {
                            return PromptResult.success;
                        }
                        return PromptResult.nonPrompt;
                    }

                    // For example, a buffer ending in 'Please transmit the binary packing
                    // file\r\n' with no prompt yields updateStart. The caller delivers it, and the
                    // next response is judged in update mode.
                    m = _updateReg.Match(receive);
                    log.debug("Update match result:" + m.Success);
                    if (m.Success) {
                        log.debug("Update start.");
                        _isUpdating = true;
                        return PromptResult.updateStart;
                    }
                    return PromptResult.nonPrompt;
                }
                catch (ArgumentNullException ex) {
                    throw ex;
                }
                catch (ArgumentException ex1) {
                    throw ex1;
                }
                catch (FormatException ex2) {
                    throw ex2;
                }
            }
        }

        /// <summary>
        /// 受信データの読み込みを開始
        /// </summary>
        /// <param name="state"></param>
        private void readStart(object state) {
            using (VTLogManager.getMethodLogger(log)) {
                // The lock makes the test and set of _isReadWorking atomic, so concurrent calls
                // from send, binarySend, open and the restart timer start at most one read thread.
                // The state argument is ignored; it lets the method serve as a TimerCallback.
                lock (_readStartLock) {
                    if (!_isReadWorking) {
                        _isReadWorking = true;
                        // bug 3673  source dump code file read problem.
                        new Thread(new ThreadStart(this.read)) { IsBackground = true, Name = "ReadThread" }.Start();
                    }
                }
            }
        }

        /// <summary>
        /// 受信データの読み込み開始
        /// </summary>
        private void read() {
            using (VTLogManager.getMethodLogger(log)) {
                // The loop needs both running and _isOpen; the non-short-circuit & evaluates both
                // on every pass.
                bool running = true;
                try {
                    //bug5216 exit port open roop
                    while (running & _isOpen) {
                        string recieveString = string.Empty;
                        // commRead returns false only when ClearCommError fails, as after the
                        // handle is closed. That ends the loop without an error event.
                        if (!commRead(out recieveString)) {
                            // bug5216add
                            break;
                        }
                        if (recieveString != string.Empty) {
                            _readBuffer.Append(recieveString);
                            log.debug("Receive Data:" + _readBuffer.ToString());
                            // Only a recognized response resets the buffer, so partial text
                            // accumulates across passes. For example, 'SYS' followed by 'CON:>' is
                            // checked as 'SYSCON:>' and delivered whole.
                            PromptResult result = checkPrompt(_readBuffer.ToString());
                            if (result != PromptResult.nonPrompt) {
                                if (receiveHandler != null) {
                                    //Notify the event and pass the buffer contents
                                    receiveHandler(new VTReceiveEventArgs(ReceiveResult.success, _readBuffer.ToString()));
                                }
                                // A new StringBuilder replaces the old one, so receiveDump and
                                // close see only undelivered text.
                                _readBuffer = new StringBuilder();
                            }
                        }
                        //アップデート中は一秒毎にフォローする
                        if (this._isUpdating)
                            System.Threading.Thread.Sleep(1000);
                        // bug5216 close miss hander. close port call 
                        running = (_readBuffer.Length > 0) || (_stat.queueCount > 0) || this._isUpdating;
                    }
                    // The loop ends once a pass leaves nothing buffered, no bytes queued at the
                    // last refresh and update mode off. The thread therefore exits when the port
                    // goes quiet instead of polling without end.
                    log.debug("read roop end.");
                    // bug 3689 source dump frash miss.
                }
                catch (Exception e) {
                    // Any exception, including a regex error rethrown by checkPrompt, ends this
                    // thread with a readError event; the restart below still runs.
                    log.debug("readError", e);
                    if (receiveHandler != null) {
                        receiveHandler(new VTReceiveEventArgs(ReceiveResult.readError, "Read Error"));
                    }
                }
                // Cleared before the restart is scheduled, so the timer's readStart can start a
                // new thread and commClose's wait can finish.
                _isReadWorking = false;
                if (_isOpen) {
                    //delay次Threadの起動待ち（発火前に回収されないようフィールドで保持し、前回分は破棄する）
                    if (_readTm != null) {
                        _readTm.Dispose();
                    }
                    // While the port is open, polling restarts 2000 ms later, so data arriving
                    // while idle can wait about two seconds before it is read. Holding the timer
                    // in _readTm keeps it from being collected before it fires, and the earlier
                    // timer is disposed first.
                    _readTm = new Timer(new TimerCallback(readStart), null, 2000, -1);
                }
            }
        }

        /// <summary>
        /// 接続状態フラグをセットする
        /// </summary>
        /// <param name="value"></param>
        private void setIsOpen(bool value) {
            using (VTLogManager.getMethodLogger(log)) {
                log.debug("_isOpen change:" + value);
                // The only writer of _isOpen, which read's loop condition and send, binarySend and
                // Dispose check.
                _isOpen = value;
            }
        }

        #endregion

        #region 関数

        /// <summary>
        /// COMポートオープンのシステムコール
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private bool commOpen(string name) {

            using (VTLogManager.getMethodLogger(log)) {
                // Share mode 0 opens the port exclusively, OPEN_EXISTING fails instead of creating
                // anything, and FILE_FLAG_OVERLAPPED makes reads and writes asynchronous.
                _handle = CreateFile(name, (READ_WRITE), 0, IntPtr.Zero, OPEN_EXISTING,
                             FILE_FLAG_OVERLAPPED, IntPtr.Zero);
                if (_handle == (IntPtr)(INVALID_HANDLE_VALUE)) {
                    // Only not-found and access-denied get their own messages; every failure
                    // returns false and leaves _isOpen unchanged.
                    int Error = Marshal.GetLastWin32Error();
                    switch (Error) {
                        case ERROR_FILE_NOT_FOUND:
                            log.debug("CreateFile() Failed. " + name + " Is Unavailable Or Invalid.");
                            break;

                        case ERROR_ACCESS_DENIED:
                            log.fatal("CreateFile() Failed. Access Denied To " + name + ".");
                            break;
                    }
                    return false;
                }
                log.debug("Port Handle ID:" + ((IntPtr)_handle).ToInt64());
                this.setIsOpen(true);
                return true;
            }
        }


        /// <summary>
        /// クローズ処理
        /// </summary>
        /// <returns></returns>
        private bool commClose() {
            using (VTLogManager.getMethodLogger(log)) {
                bool result = true;
                if (_isOpen) {
                    // _isOpen is cleared first so the read loop's condition fails and the thread
                    // ends. The handle is then closed, and the method polls _isReadWorking every 5
                    // ms until the thread has finished. A call from the read thread itself, such
                    // as inside a receiveHandler subscriber, would keep that wait from ever
                    // ending.
                    this.setIsOpen(false);
                    if (!CloseHandle(_handle)) {
                        log.fatal("Close handle Fault.");
                        result = false;
                    }
                    while (this._isReadWorking) {
                        log.info("Reading Flag is true");
                        System.Threading.Thread.Sleep(5);
                    }
                    // _overlapped and _stat are dropped only after the read thread has stopped
                    // using them; their finalizers later release the event and the unmanaged
                    // memory.
                    _overlapped = null;
                    _stat = null;
                }
                return result;
            }
        }

        /// <summary>
        /// COMの状態をログに出力
        /// </summary>
        /// <param name="message"></param>
        private void writelog(string message) {
            // Refreshes the status first. It then fills {0} with the output-queue byte count and
            // {1} with the transmit-buffer-full flag from that refresh.
            _stat.clear(_handle);
            log.debug(String.Format(message
                 , this._stat.outQueueCount
                 , this._stat.hasTxBufFull));
        }

        /// <summary>
        /// 書き込み処理のシステムコール
        /// </summary>
        /// <param name="sendData"></param>
        /// <param name="length"></param>
        /// <param name="sendLength"></param>
        /// <returns></returns>
        private bool commWrite(byte[] sendData, uint length, out uint sendLength) {
            using (VTLogManager.getMethodLogger(log)) {
                // send length is just reference.
                writelog("Get WriteFile before [outQueue:{0}][hasBuffFull:{1}]");
                // On an overlapped handle, WriteFile commonly returns false with ERROR_IO_PENDING.
                // A true result means the write finished at once, and the method returns true.
                bool returnBool = WriteFile(_handle, sendData, length, out sendLength, _overlapped.overlapPtr);

                // remainder starts as the bytes not yet reported written; for example, 100
                // requested and 0 reported gives 100.
                int remainder = ((int)length - (int)sendLength);
                // bug5216 add time out exit 
                if (!returnBool) {
                    int Error = Marshal.GetLastWin32Error();
                    if (Error == ERROR_IO_PENDING) {
                        writelog("Get IO_Pending [outQueue:{0}][hasBuffFull:{1}]");
                        // The loop also stops when _isWriteTimeout is set, and the method then
                        // returns true; the callers check that flag themselves.
                        while ((remainder > 0) && this._isWriteTimeout == false) {
                            log.info("remainder(before) ：" + remainder);
                            // Blocks until the pending write completes or writeTimeout cancels it.
                            // Each successful wait subtracts the transferred count; for example,
                            // 100 - 100 = 0 ends the loop. A count that turns negative when cast
                            // to int would raise remainder, and that is reported as failure.
                            if (!_overlapped.get(_handle, out sendLength, true)) {
                                log.fatal("WriteError(overlapped)");
                                return false;
                            }
                            else {
                                int lastRemainder = remainder;
                                remainder = remainder - (int)sendLength;
                                if (lastRemainder < remainder) {
                                    log.fatal("Remainder underflow error.");
                                    return false;
                                }
                                log.info("remainder(after) ：" + remainder);
                            }
                        }
                    }
                    else {
                        // Any other WriteFile error is a plain failure, with no wait.
                        log.fatal("WriteError");
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// 読み込み処理のシステムコール
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        private bool commRead(out string result) {
            // Reads exactly the input byte count from the previous ClearCommError refresh, not
            // from a fresh one. It then refreshes so the next call and read's loop test see the
            // current count; the return value is that refresh's success, not ReadFile's.
            uint readlengh = _stat.queueCount;

            if (readlengh > 0) {
                byte[] buffer = new byte[readlengh];
                uint readLength = 0;

                bool returnBool = ReadFile(_handle, buffer, (uint)buffer.Length, out readLength, _overlapped.overlapPtr);

                // Decodes the whole buffer as ASCII; bytes above 127 become '?'.
                result = Encoding.ASCII.GetString(buffer);
                return _stat.clear(_handle);
            }
            else {
                result = string.Empty;
                return _stat.clear(_handle);
            }
        }

        /// <summary>
        /// 初期化
        /// </summary>
        private void dcbInit() {
            using (VTLogManager.getMethodLogger(log)) {
                _dcb = new DCB();
                // dcbLength carries the marshalled size of the structure for the Win32 comm-state
                // calls.
                _dcb.dcbLength = Marshal.SizeOf(_dcb);
                // These defaults stay in _dcb only until open's GetCommState call replaces them.
                _dcb.baudRate = 115200;
                _dcb.bitfield = 0x8001;
                _dcb.byteSize = 8;
                _dcb.prtyByte = 0;
                _dcb.stopBits = 1;
                _dcb.xonChar = 17;
                _dcb.xoffChar = 19;
                _dcb.eofChar = 3;
                _dcb.evtChar = 2;
                _dcb.xoffLim = 0x1000;
                _dcb.xonLim = 0x800;
            }
        }

        /// <summary>
        /// dcb情報の取得
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        private bool dcbGet(IntPtr handle) {
            using (VTLogManager.getMethodLogger(log)) {
                // Reads into the _dcb field itself, so open's later edits apply to the state the
                // driver reported.
                if (!GetCommState(handle, ref _dcb)) {
                    log.debug("GetCommState Error");
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// dcb情報をセットする
        /// </summary>
        /// <param name="handle"></param>
        /// <returns></returns>
        private bool dcbSet(IntPtr handle) {
            using (VTLogManager.getMethodLogger(log)) {
                // Applies the whole _dcb, so every field must hold a meaningful value; open
                // arranges this by calling dcbGet first.
                if (!SetCommState(handle, ref _dcb)) {
                    log.debug("SetCommState Error");
                    return false;
                }
                return true;
            }
        }

        #endregion
        #region 参照クラス
        /// <summary>
        /// レスポンスを選り分けする際の判断に使用する
        /// </summary>
        enum PromptResult { success, updateStart, updateEnd, nonPrompt };

        /// <summary>
        /// オーバーラップド構造体のメソッドと、シグナル状態のとき
        /// 操作が完了したのを知らせる自動　/リセット イベントへハンドルを返す
        /// </summary>
        private class VTOverLapped
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool GetOverlappedResult(
                IntPtr hFile,
                IntPtr lpOverlapped,
                out uint nNumberOfBytesTransferred, bool bWait);
            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern IntPtr CreateEvent(
                IntPtr lpEventAttributes,
                bool bManualReset,
                bool bInitialState, string lpName);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool SetEvent(IntPtr handle);

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool ResetEvent(IntPtr handle);
            /// <summary>
            /// オーバーラップド構造体
            /// </summary>
            protected internal struct OVERLAPPED
            {
                internal UIntPtr internalLow;
                internal UIntPtr internalHigh;
                internal uint offset;
                internal uint offsetHigh;
                internal IntPtr hEvent;
            }
            /// <summary>
            /// オーバーラップド構造体
            /// </summary>
            private OVERLAPPED _overlapped;
            /// <summary>
            /// The unmanaged copy that ReadFile, WriteFile and GetOverlappedResult share. The
            /// kernel updates that copy, not the _overlapped field, which keeps the event handle
            /// for ResetEvent and the finalizer.
            /// </summary>
            private IntPtr _overlappedPtr;

            private static IVTLogger log = VTLogManager.getLogger(typeof(VTOverLapped));
            public VTOverLapped(IntPtr eventHandle)
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    _overlapped = new OVERLAPPED();
                    _overlapped.offset = 0;
                    _overlapped.offsetHigh = 0;
                    // Creates an unnamed event that is manual-reset (true) and starts
                    // non-signalled (false); eventHandle is passed as CreateEvent's
                    // security-attributes pointer.
                    _overlapped.hEvent = CreateEvent(eventHandle, true, false, (String)null);
                    _overlappedPtr = Marshal.AllocHGlobal(Marshal.SizeOf(_overlapped));
                    // Copies the structure, including the event handle, into the unmanaged block;
                    // this pointer stays valid until the finalizer frees it.
                    Marshal.StructureToPtr(_overlapped, _overlappedPtr, false);
                }
            }
            ~VTOverLapped()
            {
                // Uses the outer class's CloseHandle for the event and then frees the unmanaged
                // block, so both stay alive as long as this object is reachable.
                CloseHandle(_overlapped.hEvent);
                if (_overlappedPtr != System.IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_overlappedPtr);
                }
            }
            public IntPtr overlapPtr {
                get {
                    return _overlappedPtr;
                }
            }

            /// <summary>
            /// With wait true, GetOverlappedResult blocks until the operation ends.
            /// ERROR_IO_PENDING, which can come back only with wait false, counts as success with
            /// the count so far; any other error resets the event and returns false.
            /// </summary>
            public bool get(IntPtr handle, out uint size, bool wait) {
                using (VTLogManager.getMethodLogger(log)) {
                    if (!GetOverlappedResult(handle, _overlappedPtr, out size, wait)) {
                        int Error = Marshal.GetLastWin32Error();
                        if (Error != ERROR_IO_PENDING) {
                            log.fatal("GetOverlappedResult() Failed. System Returned Error Code:" + Error);
                            //Reset event in case this timeout was somehow not detached.
                            ResetEvent(_overlapped.hEvent);
                            return false;
                        }
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// COMポート状況取得したときに返すステータス形式の構造体
        /// </summary>
        private class VTCommStat
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool ClearCommError(IntPtr hFile, out uint lpErrors, out COMMSTAT cs);

            //scalars
            private const uint DTR_CONTROL_DISABLE = 0x00000000;
            private const uint DTR_CONTROL_ENABLE = 0x00000001;
            private const uint DTR_CONTROL_HANDSHAKE = 0x00000002;
            private const uint RTS_CONTROL_DISABLE = 0x00000000;
            private const uint RTS_CONTROL_ENABLE = 0x00000001;
            private const uint RTS_CONTROL_HANDSHAKE = 0x00000002;
            private const uint RTS_CONTROL_TOGGLE = 0x00000003;
            /// <summary>
            /// Error bits that ClearCommError returns in lpErrors; clear turns each one into a
            /// COMMERRS flag.
            /// </summary>
            private const uint CE_RXOVER = 0x00000001;
            private const uint CE_OVERRUN = 0x00000002;
            private const uint CE_RXPARITY = 0x00000004;
            private const uint CE_FRAME = 0x00000008;
            private const uint CE_BREAK = 0x00000010;
            private const uint CE_TXFULL = 0x00000100;
            private const uint CE_PTO = 0x00000200;
            private const uint CE_IOE = 0x00000400;
            private const uint CE_DNS = 0x00000800;
            private const uint CE_OOP = 0x00001000;
            private const uint CE_MODE = 0x00008000;

            //エラーが発生したときを確認するための構造体
            private struct COMMERRS
            {
                internal bool overflowError;
                internal bool overrunError;
                internal bool parityError;
                internal bool framingError;
                internal bool breakCondition;
                internal bool txBufFullError;
                internal bool parallelTmoutError;
                internal bool deviceIOError;
                internal bool notSelectedError;
                internal bool outOfPaperError;
                internal bool modeHandleError;
                /// <summary>
                /// Raw error mask from the last ClearCommError call; the bool fields above are
                /// decoded from it.
                /// </summary>
                internal uint status;
            }

            //DCBに書き込まんが続けられない時を確認するための構造体
            private struct COMMHOLD
            {
                internal bool ctsHold;
                internal bool dsrHold;
                internal bool rlsdHold;
                internal bool xoffHold;
                internal bool xoffSent;
                internal bool eof;
                internal bool trim;
            }

            /// <summary>
            /// Same layout as Win32 COMMSTAT: the hold flags packed into one uint, then the input
            /// and output queue byte counts.
            /// </summary>
            private struct COMMSTAT
            {
                internal uint bitfield;
                internal uint cbInQue;
                internal uint cbOutQue;
            }
            private static IVTLogger log = VTLogManager.getLogger(typeof(VTCommStat));

            /// <summary>
            /// Bytes waiting in the input queue as of the last clear call. commRead sizes its
            /// buffer from this value, and read keeps looping while it is above zero.
            /// </summary>
            public uint queueCount
            {
                get
                {
                    return _commStat.cbInQue;
                }
            }
            public uint outQueueCount
            {
                get
                {
                    return _commStat.cbOutQue;
                }
            }
            public bool hasTxBufFull
            {
                get
                {
                    return _commErrors.txBufFullError;
                }
            }
            private COMMSTAT _commStat;
            private COMMHOLD _commHold;
            private COMMERRS _commErrors;
            private IntPtr _commStatPtr;

            public VTCommStat()
            {
                using (VTLogManager.getMethodLogger(log))
                {
                    _commStat = new COMMSTAT();
                    _commHold = new COMMHOLD();
                    _commErrors = new COMMERRS();
                    _commStatPtr = Marshal.AllocHGlobal(Marshal.SizeOf(_commStat));
                    Marshal.StructureToPtr(_commStat, _commStatPtr, false);
                }
            }
            ~VTCommStat()
            {
                Marshal.FreeHGlobal(_commStatPtr);
            }
            public bool clear(IntPtr handle)
            {
                // ClearCommError reports and resets the device's error state and fills _commStat
                // with the queue counts. On failure the Win32 error is logged and false is
                // returned, which read treats as the end of its loop.
                if (!ClearCommError(handle, out _commErrors.status, out _commStat))
                {
                    int Error = Marshal.GetLastWin32Error();
                    log.fatal("ClearComm Error HRESULT:" + Error);
                    return false;
                }

                // Each flag is one bit of the returned mask; for example, a status of 0x102 sets
                // overrunError and txBufFullError.
                _commErrors.overflowError = ((_commErrors.status & CE_RXOVER) != 0) ? true : false;
                _commErrors.overrunError = ((_commErrors.status & CE_OVERRUN) != 0) ? true : false;
                _commErrors.parityError = ((_commErrors.status & CE_RXPARITY) != 0) ? true : false;
                _commErrors.framingError = ((_commErrors.status & CE_FRAME) != 0) ? true : false;
                _commErrors.breakCondition = ((_commErrors.status & CE_BREAK) != 0) ? true : false;
                _commErrors.txBufFullError = ((_commErrors.status & CE_TXFULL) != 0) ? true : false;
                _commErrors.parallelTmoutError = ((_commErrors.status & CE_PTO) != 0) ? true : false;
                _commErrors.deviceIOError = ((_commErrors.status & CE_IOE) != 0) ? true : false;
                _commErrors.notSelectedError = ((_commErrors.status & CE_DNS) != 0) ? true : false;
                _commErrors.outOfPaperError = ((_commErrors.status & CE_OOP) != 0) ? true : false;
                _commErrors.modeHandleError = ((_commErrors.status & CE_MODE) != 0) ? true : false;

                // Hold flags come from COMMSTAT's bitfield through the outer class's masks; for
                // example, a bitfield of 9 sets ctsHold and xoffHold.
                _commHold.ctsHold = ((_commStat.bitfield & CTS_HOLD_BIT) != 0) ? true : false;
                _commHold.dsrHold = ((_commStat.bitfield & DSR_HOLD_BIT) != 0) ? true : false;
                _commHold.rlsdHold = ((_commStat.bitfield & RLSD_HOLD_BIT) != 0) ? true : false;
                _commHold.xoffHold = ((_commStat.bitfield & XOFF_HOLD_BIT) != 0) ? true : false;
                _commHold.xoffSent = ((_commStat.bitfield & XOFF_SENT_BIT) != 0) ? true : false;
                _commHold.eof = ((_commStat.bitfield & EOF_BIT) != 0) ? true : false;
                _commHold.trim = ((_commStat.bitfield & TRIM_BIT) != 0) ? true : false;
                return true;
            }
        }
        #endregion
    }
}
