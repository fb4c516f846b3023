/*
 * Runs a firmware update over a serial link to one USB-attached device as a chain of asynchronous
 * steps. Each step is started through executeProgram or timerStart, and most end when a reply
 * reaches receiveCallback. The private _step value is the state every part shares:
 * analysisCallback, timeout and eventProc all switch on it to pick the parser, the timeout message
 * or the reconnect action. A run starts in execute and passes through driver and USB checks queued
 * to a 100 ms polling timer, then password login, a power-type read, the model name, version and
 * lens-version queries, a mode reboot, a user-driven device reboot, a confirmation and a 512-byte
 * block transfer. The inherited _asyncWait handle acts as a gate: dialogs reset it, messageResult
 * sets it, and most steps wait on it, so an open dialog pauses the chain while errorEnd tears down
 * timers and the serial controller.
 */
using Jp.Co.Sony.VersionupTool.CommonUtility;
using Jp.Co.Sony.VersionupTool.CommunicateUtility;
using Jp.Co.Sony.VersionupTool.DeviceUtility;
using Jp.Co.Sony.VersionupTool.GUI;
using Jp.Co.Sony.VersionupTool.LogUtility;
using Jp.Co.Sony.VersionupTool.PackageUtility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Jp.Co.Sony.VersionupTool.ScenarioControl
{
    /// <summary>
    /// 本シナリオの通信による処理駆動部
    /// </summary>
    class VTMainUpdateController : VTScenarioControlManager
    {
        #region 定数
        /// <summary>
        /// マンテモードプロンプトチェック正規表現
        /// </summary>
        private const string PROMPT_MANTE = "MANTE:>";

        /// <summary>
        /// 更新レスポンス正規表現
        /// </summary>
        private const string GET_RECEIVE_RESULT_OK = "(.+)result = OK";

        /// <summary>
        /// パスワード送信リトライ回数
        /// </summary>
        private const int PASS_RETRY_MAX = 0;

        /// <summary>
        /// パスワード待受タイムアウト値(ミリ秒)
        /// </summary>
        private const int PASS_TIMEOUT = 60000;

        /// <summary>
        /// デバイス認識待機時間(ミリ秒)
        /// </summary>
        private const int REGET_TIMEOUT = 10000;

        /// <summary>
        /// タイムアウト値(ミリ秒)
        /// </summary>
        private const int TIMER_TIMEOUT = 60 * 1000;

        /// <summary>
        /// 更新対象の機種名
        /// </summary>
        private const string APOLLO_MACHINE_NAME = "PMW-EX1";

        #endregion

        #region メンバ定義
        /// <summary>
        /// 通信情報
        /// </summary>
        private IVTTelecommunicationControl _serial;

        /// <summary>
        /// パッケージ情報
        /// </summary>
        private VTPackageInfo _pack;

        /// <summary>
        /// バイナリファイル情報
        /// </summary>
        private VTPackageInfo _binary;

        /// <summary>
        /// 通信責務内でのステップ
        /// </summary>
        private VTCommunicateProgressStep _step;

        /// <summary>
        /// 認識対象のデバイスクラス
        /// </summary>
        private VTDeviceInfo _device;

        /// <summary>
        /// バージョン情報 （[0]:バージョン  [1]:リビジョン）
        /// </summary>
        private string[] _versions = new string[2];

        /// <summary>
        /// 機器情報 （[0]:機種情報  [1]:現在バージョン [2]:アップデートバージョン）
        /// </summary>
        private string[] _machineInfo = new string[3];

        /// <summary>
        /// 複数台のUSB接続フラグ
        /// </summary>
        private bool _usbPlural;

        /// <summary>
        /// 強制停止フラグ
        /// </summary>
        private bool _stop;

        /// <summary>
        /// 総送信数
        /// </summary>
        private int _send_count;

        //更新対象のインデックス
        private int _sendIndex;

        /// <summary>
        /// パスワード送信回数
        /// </summary>
        private int _passSendCount;

        /// <summary>
        /// 送信データ
        /// </summary>
        private string _sendData;

        /// <summary>
        /// リブート時フラグ
        /// </summary>
        private bool _isReboot;

        /// <summary>
        /// アップデート実施フラグ
        /// </summary>
        private bool _updateFlg;

        /// <summary>
        /// アップデートリブートフラグ
        /// </summary>
        private bool _isUpdateReboot;

        /// <summary>
        /// 最大行数
        /// </summary>
        private int _max_count;

        /// <summary>
        /// 更新レスポンス到達
        /// </summary>
        private bool _update_receive;

        /// <summary>
        /// モーダルダイアログ表示フラグ
        /// </summary>
        /// <remarks> メイン画面表示中に、モーダルダイアログ表示の処理が入った場合は true にする。
        /// 表示処理終了後トップ画面のステータスは以下へ変更する
        ///  : キャンセルボタン押下時 （押下時に false に変更する）
        ///  : OKボタン押下時
        ///  : 通信シナリオ終了時
        /// </remarks>
        private bool _isModalDialog;

        /// <summary>
        /// バイナリ終了フラグ
        /// </summary>
        private bool _isBinarySendEnd;

        /// <summary>
        /// ファイル送信終了フラグ
        /// </summary>
        private bool _isEndLoop;

        /// <summary>
        /// リブート時の取得デバイスが異常になった際のリトライフラグ
        /// </summary>
        private bool _isRegetLoop;

        /// <summary>
        /// イベント処理キュー情報
        /// </summary>
        private EventProcQueue _queue;

        /// <summary>
        /// デバイスイベント補完処理用タイマ
        /// </summary>
        private System.Threading.Timer _deviceTimer;

        /// <summary>
        /// デバイスイベントタイマスレッド用 実行フラグ
        /// </summary>
        private bool _isExecute;

        /// <summary>
        /// USBが抜けた瞬間にシナリオ完了までに実施予定だったシナリオを行う関係で
        /// 使用済みのシリアルを再利用してしまうことがあるので、それを回避するためのフラグ
        /// </summary>
        private bool _reConnect;

        /// <summary>
        /// リブートコマンドの送信数
        /// </summary>
        private int _rebootCommandCount;

        /// <summary>
        /// レンズのバージョン情報
        /// </summary>
        private StringBuilder _lensVersionString;

        /// <summary>
        /// リブートしてるかフラグ
        /// </summary>
        private bool _isRebootStart;

        #endregion

        /// <summary>
        /// ログクラス
        /// </summary>
        private static IVTLogger _log = VTLogManager.getLogger(typeof(VTMainUpdateController));

        #region コンストラクタ
        /// <summary>
        /// <see cref="VTMainUpdateController"/> の初期化を行う
        /// </summary>
        public VTMainUpdateController()
        {
            // The queue is filled by eventProc and checkUSBConnectInitialize and drained only by
            // deviceEventTimerFire, so it must exist before the timer created on the next line can
            // fire.
            this._queue = new EventProcQueue();
            // Polls the event queue every 100 ms, starting 100 ms after construction, for the life
            // of the object; only Dispose stops it. System.Threading.Timer callbacks run on pool
            // threads and can overlap when one runs long, which is why deviceEventTimerFire guards
            // itself with _isExecute.
            this._deviceTimer = new System.Threading.Timer(deviceEventTimerFire, null, 100, 100);
        }
        #endregion

        #region 終了系メソッド
        /// <summary>
        /// GUIへのエラー通知を行うメソッド関数
        /// </summary>
        /// <param name="msg">エラーメッセージ</param>
        /// <param name="title">エラータイトル</param>
        private void errorEnd(VTGUIMessage msg, VTGUIMessage title)
        {
            // Schedules the teardown in errorEndProc through executeProgram before it raises the
            // message dialog, so timers and the serial controller are dealt with while the user
            // reads the error. The three errorEnd overloads differ only in the enum type of their
            // message keys. Any exception is logged at info level and swallowed, so an error
            // report never throws back into the timer or receive path that called it.
            using (VTLogManager.getMethodLogger(_log))
            {
                try
                {
                    executeProgram(errorEndProc);
                    // A one-millisecond sleep between scheduling the teardown and raising the
                    // dialog; it only yields the thread.
                    Thread.Sleep(1);
                    message(new VTMessageDialogEventArgs(msg, title, false));
                }
                catch (Exception e)
                {
                    _log.info("Exception", e);
                }
            }
        }

        /// <summary>
        /// GUIへのエラー通知を行うメソッド関数
        /// </summary>
        /// <param name="msg">エラーメッセージ</param>
        /// <param name="title">エラータイトル</param>
        private void errorEnd(VTPreparationScenarioMessage msg, VTPreparationScenarioMessage title)
        {
            // Same teardown-then-message order as the VTGUIMessage overload. Used by driverError,
            // whose texts live in the preparation-scenario message set rather than the
            // main-scenario one.
            using (VTLogManager.getMethodLogger(_log))
            {
                try
                {
                    executeProgram(errorEndProc);
                    Thread.Sleep(1);
                    message(new VTMessageDialogEventArgs(msg, title, false));
                }
                catch (Exception e)
                {
                    _log.info("Exception", e);
                }
            }
        }

        /// <summary>
        /// GUIへのエラー通知を行うメソッド関数
        /// </summary>
        /// <param name="msg">エラーメッセージ</param>
        /// <param name="title">エラータイトル</param>
        private void errorEnd(VTMainScenarioMessage msg, VTMainScenarioMessage title)
        {
            // Same order again for main-scenario texts. Most failure branches in the senders,
            // parsers, eventProc and timeout reach this overload.
            using (VTLogManager.getMethodLogger(_log))
            {
                try
                {
                    executeProgram(errorEndProc);
                    Thread.Sleep(1);
                    message(new VTMessageDialogEventArgs(msg, title, false));
                }
                catch (Exception e)
                {
                    _log.info("Exception", e);
                }
            }
        }

        /// <summary>
        /// エラー終了時の共通処理部
        /// </summary>
        private void errorEndProc(object obj)
        {
            // Puts the run into a halted state that a later execute can recover from. Resetting
            // _asyncWait closes the gate, so any step still running on another thread blocks at
            // its next WaitOne until messageResult sets the gate again. The flag test means that a
            // second error arriving while a dialog already holds the gate does not reset it again.
            // Clearing _isRegetLoop stops eventDeviceRemoved from rescheduling itself after the
            // run has ended.
            using (VTLogManager.getMethodLogger(_log))
            {
                // _isModalDialog takes the Boolean that Reset returns, and it stays true until
                // messageResult clears it. While it is true, cancelButtonClick ignores presses.
                if (!_isModalDialog)
                {
                    _isModalDialog = _asyncWait.Reset();
                }
                if (_isRegetLoop)
                {
                    _isRegetLoop = false;
                }
                try
                {
                    // Both timers are stopped because an error can occur while a communication
                    // wait or a scheduled callback is still pending. Either one would otherwise
                    // fire into a run whose serial controller is about to be nulled. Exceptions
                    // from stopping are logged at debug level and teardown continues.
                    timerStop(TimerType.CommTimer);
                    timerStop(TimerType.CallBackTimer);
                }
                catch (Exception e)
                {
                    _log.debug("Timer stop failure or unnecessary stop.", e);
                }
                try
                {
                    // The controller is disposed and its handler detached while holding a lock on
                    // it, so no further receiveCallback is wired to this connection. Nulling the
                    // field afterwards makes checkUSBConnects and checkUSBPorts treat the next
                    // attempt as a fresh connection.
                    if (_serial != null)
                    {
                        lock (_serial)
                        {
                            _serial.Dispose();
                            _serial.receiveHandler -= receiveCallback;
                        }
                        _serial = null;
                    }
                }
                catch (Exception e)
                {
                    _log.info("close error.", e);
                }
            }
        }
        #endregion

        #region 初期化・タイマスレッド呼出し処理
        /// <summary>
        /// 初期化処理
        /// </summary>
        private void initialize()
        {
            // Returns every per-session field to its starting value so that a new run begins from
            // a clean USB check. checkUSBConnectInitialize calls it only for the
            // ExecuteMainUpdate, Unnecessary and Finish steps, so the reboot session keeps its
            // data. One value is carried over: the old package's version string goes into
            // _machineInfo[2], so the screen can still show an update version on the next run.
            using (VTLogManager.getMethodLogger(_log)) {
                string version_info = "";
                _serial = null;
                // The version string has to be read before _pack is nulled a few lines below, or
                // it would be lost.
                if(_pack != null){
                    version_info = _pack.versionString;
                }
                _pack = null;
                _binary = null;
                _device = null;
                _usbPlural = false;
                _stop = false;
                _isReboot = false;
                _updateFlg = false;
                _update_receive = false;
                _isUpdateReboot = false;
                _isBinarySendEnd = false;
                _isEndLoop = false;
                _isRegetLoop = false;
                _max_count = 0;
                _send_count = 0;
                _sendIndex = 0;
                _passSendCount = 0;
                _rebootCommandCount = 0;
                _sendData = "";
                _versions = new string[2];
                _machineInfo = new string[3];
                // A non-empty string from the previous package survives into the new array. With
                // no previous package, or an empty versionString, slot 2 stays null.
                if (version_info != "") {
                    _machineInfo[2] = version_info;
                }
                _lensVersionString = null;
            }
        }

        /// <summary>
        /// バージョン取得処理のタイマスレッド呼出し処理
        /// </summary>
        private void sendVersionCommandStart(object obj)
        {
            // Each ...Start wrapper in this region takes the argument executeProgram passes,
            // ignores it, and schedules the real step through timerStart after a short delay. The
            // step type it passes tells the screen which progress step the work belongs to. Here
            // the ver query is scheduled 100 ms later under MachineCheck, after
            // checkMachineCorrespondence has set _step to SendVer.
            using (VTLogManager.getMethodLogger(_log))
            {
                // タイマスレッド呼び出し
                timerStart(sendVersionCommand, 100, VTStepProgressType.MachineCheck);
            }
        }

        /// <summary>
        /// 更新可能性確認処理のタイマスレッド呼出し処理
        /// </summary>
        private void checkVersionCorrespondenceStart(object obj)
        {
            // Schedules the version check 100 ms later. receiveMachineVersion uses it once it has
            // moved the step to CheckVersion, which selects the ver-timeout message in timeout and
            // eventProc.
            using (VTLogManager.getMethodLogger(_log))
            {
                // タイマスレッド呼び出し
                timerStart(checkVersionCorrespondence, 100, VTStepProgressType.MachineCheck);
            }
        }

        /// <summary>
        /// 必要バイナリ確認処理のタイマスレッド呼出し処理
        /// </summary>
        private void checkNecessityBinaryFileStart(object obj)
        {
            // Uses a 150 ms delay under ExecuteCheck. The callers are binaryPackageCheckInitialize
            // on a reboot session, the SendReboot route in analysisCallback and okButtonClick
            // through its own timerStart.
            using (VTLogManager.getMethodLogger(_log))
            {
                // The step is logged because this wrapper is reached from several paths, and the
                // step is the only clue in the log to which path was taken.
                _log.debug("checkNecessityBinaryFileStart() start. step:<" + _step + ">");
                // タイマスレッド呼び出し
                timerStart(checkNecessityBinaryFile, 150, VTStepProgressType.ExecuteCheck);
            }
        }

        /// <summary>
        /// アップデート完了確認処理のタイマスレッド呼出し処理
        /// </summary>
        private void checkFinishedUpdateStart(object obj)
        {
            // Schedules the end-of-transfer decision. receiveMachineVersion uses it when a ver
            // reply arrives while the step is still SendBinaryData.
            using (VTLogManager.getMethodLogger(_log))
            {
                // タイマスレッド呼び出し
                timerStart(checkFinishedUpdate, 100, VTStepProgressType.ExitUpdate);
            }
        }

        /// <summary>
        /// マシンプロダクト確認処理のタイマスレッド呼出し処理
        /// </summary>
        private void sendDumpCommandStart(object obj)
        {
            // Schedules the model-name dump after receivePowerType has moved the step to
            // SendReadMachineName.
            using (VTLogManager.getMethodLogger(_log))
            {
                // タイマスレッド呼び出し
                timerStart(sendDumpCommand, 100, VTStepProgressType.MachineCheck);
            }
        }

        /// <summary>
        /// バイナリ情報初期化のタイマスレッド呼出し処理
        /// </summary>
        private void binaryPackageCheckInitializeStart(object obj)
        {
            // Schedules the package load and validation under ExecuteCheck, the screen step of the
            // update confirmation.
            using (VTLogManager.getMethodLogger(_log))
            {
                // タイマスレッド呼び出し
                timerStart(binaryPackageCheckInitialize, 100, VTStepProgressType.ExecuteCheck);
            }
        }

        /// <summary>
        /// アップデート開始処理のタイマスレッド呼出し処理
        /// </summary>
        private void startUpdateStart(object obj)
        {
            // Schedules startUpdate 150 ms later. Used by binaryPackageCheckInitialize on a normal
            // session once _sendIndex has been chosen.
            using (VTLogManager.getMethodLogger(_log))
            {
                // タイマスレッド呼び出し
                timerStart(startUpdate, 150, VTStepProgressType.ExecuteUpdate);
            }
        }

        /// <summary>
        /// バイナリファイル送信処理のタイマスレッド呼出し処理
        /// </summary>
        private void updateProgressStart(object obj)
        {
            // Schedules the update command 150 ms later. Used by checkNecessityBinaryFile and by
            // okButtonClick when the step is SendLensUpdate.
            using (VTLogManager.getMethodLogger(_log))
            {
                // タイマスレッド呼び出し
                timerStart(updateProgress, 150, VTStepProgressType.ExecuteCheck);
            }
        }

        /// <summary>
        /// パスワード送信のタイマスレッド呼び出し処理
        /// </summary>
        private void sendPassStart(object obj)
        {
            // The retry path taken from timeout after the first password timeout. It waits 1500 ms
            // rather than 100 ms, and sendPass arms a new PASS_TIMEOUT wait when it runs.
            using (VTLogManager.getMethodLogger(_log))
            {
                // タイマスレッド呼び出し
                timerStart(sendPass, 1500, VTStepProgressType.SerialConnectCheck);
            }
        }

        /// <summary>
        /// パスワード送信処理のタイマスレッド呼出し処理
        /// </summary>
        private void sendPasswordDelegateStart(object obj)
        {
            // Entry to login once checkUSBConnects has found exactly one device.
            // sendPasswordDelegate opens the port, so it must run before any sendPass.
            using (VTLogManager.getMethodLogger(_log))
            {
                // タイマスレッド呼び出し
                timerStart(sendPasswordDelegate, 100, VTStepProgressType.SerialConnectCheck);
            }
        }

        /// <summary>
        /// リブート継続初期化のタイマスレッド呼出し処理
        /// </summary>
        private void continueUpdateInitializeStart(object obj)
        {
            // Tagged RebootConnection to match the screen continueUpdateInitialize shows.
            // checkFinishedUpdate uses it when fewer files have been sent than planned.
            using (VTLogManager.getMethodLogger(_log))
            {
                // タイマスレッド呼び出し
                timerStart(continueUpdateInitialize, 100, VTStepProgressType.RebootConnection);
            }
        }

        /// <summary>
        /// i2creadを送信処理のタイマスレッド呼出し処理
        /// </summary>
        private void sendi2creadCommandDelegateStart(object obj)
        {
            // Used by analysisPasswordReceived after the maintenance prompt. The i2cread step runs
            // under ACTypeCheck, whose timeout ends with the sysstatus-timeout message.
            using (VTLogManager.getMethodLogger(_log))
            {
                // タイマスレッド呼び出し
                timerStart(sendi2creadCommandDelegate, 100, VTStepProgressType.ACTypeCheck);
            }
        }

        /// <summary>
        /// バイナリファイル送信のタイマスレッド呼出し処理
        /// </summary>
        private void sendBinaryDataStart(object obj)
        {
            // Started once the device has asked for the binary. sendBinaryData then runs its whole
            // transfer loop inside that one scheduled callback.
            using (VTLogManager.getMethodLogger(_log))
            {
                // タイマスレッド呼び出し
                timerStart(sendBinaryData, 100, VTStepProgressType.ExecuteUpdate);
            }
        }
        #endregion

        #region サブルーチン相当メソッド

        #region USBポート接続確認
        /// <summary>
        /// USBポート情報初期化
        /// </summary>
        /// <param name="state">status是プロトコル固定上の規約なので、使用しない</param>
        private void checkUSBConnectInitialize(object state)
        {
            // Starts or restarts a session. A finished, skipped or brand-new run reinitializes all
            // fields. UpdateReboot and UpdateRebootNextSession keep them, because the session
            // after the device reboot needs the package, the chosen index, the versions and the
            // lens digits gathered in the first session. Any other step means execute was called
            // mid-run and ends in an application error, although the step is still moved to
            // USBConnectCheck below.
            using (VTLogManager.getMethodLogger(_log))
            {
                // Blocks while a dialog holds the gate reset, so a restart cannot start underneath
                // an open message.
                _asyncWait.WaitOne();
                _log.info("checkUSBConnectInitialize: Now Inner Step: <" + _step + ">");
                // The default value of _step is ExecuteMainUpdate, the enum's first member, so the
                // very first run takes the initialize branch.
                switch (this._step)
                {
                    case VTCommunicateProgressStep.ExecuteMainUpdate:
                    case VTCommunicateProgressStep.Unnecessary:
                    case VTCommunicateProgressStep.Finish:
                        _log.info("checkUSBConnectInitialize: call initialize");
                        initialize();
                        break;
                    // 更新リブート終了後作ったインスタンスを次のセッションで使用するため、usb認識確認までstepを戻さない。
                    case VTCommunicateProgressStep.UpdateReboot:
                    case VTCommunicateProgressStep.UpdateRebootNextSession:
                        break;
                    default:
                        _log.fatal("When it is called at the time that not is that is sure to come");
                        errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                        break;
                }
                // The step must be USBConnectCheck before anything is queued. deviceEventTimerFire
                // clears the queue whenever the step is anything else, so queuing first could lose
                // the event.
                this._step = VTCommunicateProgressStep.USBConnectCheck;
                _log.info("checkUSBConnectInitialize: change Inner Step: <" + _step + ">");

                progressStep(new VTProgressEventArgs(
                    VTMessageManager.getMessage(VTMainScenarioMessage.USBConnectCheckInit),
                    VTStepProgressType.USBConnectCheck,
                    VTStepButtons.NoButtons,
                    null,
                    null,
                    this._machineInfo));
                // ScenarioInitialize is not NoEvent, so the next polling tick dequeues it and runs
                // checkDeviceDriver on the timer thread. The first driver and USB check therefore
                // happens without waiting for a device-change notification.
                deviceEventQueueing(VTEventProcType.ScenarioInitialize);
            }
        }
        #endregion

        #region デバイスドライバ認識処理

        /// <summary>
        /// デバイスドライバインストール中の出力処理
        /// </summary>
        /// <param name="result">失敗種別</param>
        private void driverError(VTDeviceManager.InstallResult result)
        {
            // Maps a failed driver result to its dialog. InstallationRefusal is the only result
            // without an error dialog: it raises the same progress event with false that
            // messageResult raises after a confirmed stop, and it does not go through errorEnd, so
            // timers and the controller are left as they are.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.info("driverError() start. step:<" + _step + ">");
                switch (result)
                {
                    case VTDeviceManager.InstallResult.DriverNotFound:
                        errorEnd(VTPreparationScenarioMessage.DriverFileNotFoundDialogMessage,
                            VTPreparationScenarioMessage.DriverFileNotFoundDialogTitle);
                        break;

                    case VTDeviceManager.InstallResult.DriverMoreExistence:
                        errorEnd(VTPreparationScenarioMessage.DriverFileMoreFoundDialogMessage,
                            VTPreparationScenarioMessage.DriverFileMoreFoundDialogTitle);
                        break;

                    case VTDeviceManager.InstallResult.AccessDenied:
                        errorEnd(VTPreparationScenarioMessage.DriverInstallAccessDeniedErrorDialogMessage,
                            VTPreparationScenarioMessage.DriverInstallAccessDeniedErrorDialogTitle);
                        break;

                    // Refusal skips errorEnd; any other unlisted result falls to the default case
                    // and its generic install-error dialog.
                    case VTDeviceManager.InstallResult.InstallationRefusal:
                        progressStep(new VTProgressEventArgs(false));
                        break;

                    default:
                        errorEnd(VTPreparationScenarioMessage.DriverInstallOtherErrorDialogMessage,
                            VTPreparationScenarioMessage.DriverInstallOtherErrorDialogTitle);
                        break;
                }
            }
        }
        #endregion

        #region 未インストールドライバ確認

        /// <summary>
        /// デバイスドライバインストール確認 （タイマスレッド）
        /// </summary>
        /// <param name="state">status是プロトコル固定上の規約なので、使用しない</param>
        private void checkDeviceDriver(object state)
        {
            // Runs on the polling timer thread whenever a queued device event is dequeued during
            // USBConnectCheck. It decides between installing a driver, pre-installing and then
            // installing, waiting for a cable, or going on to the port check. The five-second
            // sleeps block this thread, and _isExecute stays true the whole time, so further
            // queued events wait until the chain returns, including any checkUSBConnects it
            // reaches.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.info("checkDeviceDriver() start. step:<" + _step + ">");
                VTDeviceManager.InstallResult result;
                VTDeviceManager.InstallResult installResult;

                // Waits on the gate first, so a check triggered while a dialog is open does not
                // run until the dialog is answered.
                _asyncWait.WaitOne();

                result = VTDeviceManager.checkDeviceDriver();
                _log.debug("checkDeviceDriver result:" + result.ToString());
                switch (result)
                {
                    // NextInstall shows a progress message with no buttons, waits five seconds,
                    // then installs. installDeviceDriver reports its own result.
                    case VTDeviceManager.InstallResult.NextInstall:
                        _log.debug("Device install.");
                        progressStep(new VTProgressEventArgs(
                                    VTMessageManager.getMessage(VTPreparationScenarioMessage.DeviceNotInstallationMessage),
                                    VTStepProgressType.NonStepUp,
                                    VTStepButtons.NoButtons,
                                    null,
                                    VTMessageManager.getMessage(VTPreparationScenarioMessage.DeviceNotInstallationStopButton),
                                    this._machineInfo));
                        Thread.Sleep(5000);
                        installDeviceDriver();
                        break;
                    // The driver is already present, so this continues straight on to the port
                    // check on the same thread.
                    case VTDeviceManager.InstallResult.Success:
                        _log.debug("Silent install success.");
                        _asyncWait.WaitOne();
                        checkUSBConnects(state);
                        break;
                    // No device on the bus yet. The message offers only Cancel, and a later
                    // arrival or node-change event queues the next check.
                    case VTDeviceManager.InstallResult.NonConnectionUSB:
                        _log.debug("Non connection USBDevice. wait arrival.");
                        progressStep(new VTProgressEventArgs(
                            VTMessageManager.getMessage(
                                VTMainScenarioMessage.USBConnectCheck),
                                VTStepProgressType.USBConnectCheck,
                                VTStepButtons.Cancel,
                                null,
                                VTMessageManager.getMessage(
                                    VTMainScenarioMessage.USBConnectStopButton),
                                this._machineInfo));
                        break;
                    // NextPreInstall adds a pre-install stage. Any result other than Success goes
                    // to driverError and the install is not attempted. This progress event carries
                    // no _machineInfo, unlike the NextInstall branch.
                    case VTDeviceManager.InstallResult.NextPreInstall:
                        progressStep(new VTProgressEventArgs(
                                    VTMessageManager.getMessage(VTPreparationScenarioMessage.DeviceNotInstallationMessage),
                                    VTStepProgressType.NonStepUp,
                                    VTStepButtons.NoButtons,
                                    null,
                                    VTMessageManager.getMessage(VTPreparationScenarioMessage.DeviceNotInstallationStopButton)));
                        Thread.Sleep(5000);
                        installResult = VTDeviceManager.preinstallDeviceDriver();
                        _log.debug("PreInstall result:" + installResult.ToString());
                        if (installResult != VTDeviceManager.InstallResult.Success)
                        {
                            driverError(installResult);
                            break;
                        }
                        else
                        {
                            Thread.Sleep(5000);
                            installDeviceDriver();
                        }
                        break;
                    // Every other result, including DriverNotFound, AccessDenied and
                    // InstallationRefusal, is handled by driverError.
                    default:
                        driverError(result);
                        break;
                }
            }
        }
        #endregion

        #region installデバイスドライバ呼出し
        /// <summary>
        /// インストールデバイスドライバ (呼び出し専用）
        /// </summary>
        private void installDeviceDriver()
        {
            // Performs the install, waits five seconds, then judges the result. Both success
            // variants show the USB prompt and go straight into checkUSBConnects with a null
            // state. NonConnectionUSB leaves the user at that prompt, and every other result goes
            // to driverError.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.info("installDeviceDriver() start. step:<" + _step + ">");

                VTDeviceManager.InstallResult result;

                _asyncWait.WaitOne();
                
                result = VTDeviceManager.installDeviceDriver();
                _log.debug("installDeviceDriver result:" + result.ToString());
                // The sleep runs before the result is judged, on the same thread that holds
                // _isExecute, so no other device event is handled during it.
                Thread.Sleep(5000);
                switch (result)
                {
                    case VTDeviceManager.InstallResult.InstallSuccess:
                    case VTDeviceManager.InstallResult.InstallSuccessOfNoMoreItem:
                        _log.debug("Install success.");
                        progressStep(new VTProgressEventArgs(
                            VTMessageManager.getMessage(
                                VTMainScenarioMessage.USBConnectCheck),
                                VTStepProgressType.USBConnectCheck,
                                VTStepButtons.Cancel,
                                null,
                                VTMessageManager.getMessage(
                                    VTMainScenarioMessage.USBConnectStopButton),
                                this._machineInfo));
                        _log.debug("Next step is USB connect check.");
                        checkUSBConnects(null);
                        break;
                    // The driver is installed but no device is attached, so this only waits for
                    // the next arrival event.
                    case VTDeviceManager.InstallResult.NonConnectionUSB:
                        _log.debug("Non connection USBDevice. wait arrival.");
                        progressStep(new VTProgressEventArgs(
                            VTMessageManager.getMessage(
                                VTMainScenarioMessage.USBConnectCheck),
                                VTStepProgressType.USBConnectCheck,
                                VTStepButtons.Cancel,
                                null,
                                VTMessageManager.getMessage(
                                    VTMainScenarioMessage.USBConnectStopButton),
                                this._machineInfo));
                        break;
                    default:
                        driverError(result);
                        break;
                }
            }
        }
        #endregion

        #region USBポート接続確認

        /// <summary>
        /// USBポート接続確認処理 （タイマスレッド）
        /// </summary>
        /// <param name="state">status是プロトコル固定上の規約なので、使用しない</param>
        private void checkUSBConnects(object state)
        {
            // On a normal start, resets the per-file counter to zero and, if a file total is
            // already known, redraws file progress at 0 of that total. On a reboot session the
            // count is kept so that progress continues. Both timers are stopped first, so no wait
            // from an earlier step fires during the port check. The device is searched only when
            // no controller exists; an existing _serial means a connection is already under way,
            // and the call does nothing more.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("checkUSBConnects start. Now Inner Step: <" + _step + ">");

                // _isReboot becomes true only through OK on the reboot screen. Example: with
                // _max_count 2 on a fresh start, the bar is redrawn as 0 of 2.
                if (this._isReboot == false)
                {
                    this._send_count = 0;
                    if (this._max_count != 0)
                    {
                        progressStep(new VTProgressEventArgs(this._send_count, this._max_count, VTProgressType.FileProgress));
                    }
                }
                // Exceptions from stopping timers are ignored here, because a timer that was never
                // armed is the normal case on a first run.
                try
                {
                    timerStop(TimerType.CallBackTimer);
                    timerStop(TimerType.CommTimer);
                }
                catch
                {
                }
                // Each WaitOne before a state-changing call lets an open dialog pause the chain at
                // that point.
                _asyncWait.WaitOne();
                if (_serial == null)
                {
                    // A false return means checkUSBPorts has already shown the matching message or
                    // error, so nothing is left to do.
                    if (!checkUSBPorts())
                        return;
                    _asyncWait.WaitOne();
                    // Login goes through the wrapper, which schedules sendPasswordDelegate with
                    // timerStart instead of calling it on the polling thread.
                    executeProgram(sendPasswordDelegateStart);
                }
                return;
            }
        }

        /// <summary>
        /// USBポート接続状態確認処理
        /// </summary>
        /// <returns>接続状態 （true=>接続 false=>未接続）</returns>
        private bool checkUSBPorts()
        {
            // Counts target devices and acts on the count. -1 means detection failed and ends in a
            // connection error. 0 keeps the USB prompt. 1 creates the serial controller and device
            // info, moves to SendPassword and returns true. Two or more keep the prompt with the
            // plural-camera text and set _usbPlural, which cancelButtonClick reads to choose its
            // dialog. Returns false and skips the search when _serial is already set.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.info("checkUSBPorts() start. step:<" + _step + ">");

                bool result = false;
                int deviceCount = 0;

                // 同時に USBを認識してしまうことがあるので対象デバイスが認識をしていたら認識処理は行わない。
                _asyncWait.WaitOne();
                // Guards against a second device event arriving while the first one is already
                // connecting; that second call sees the controller and does nothing.
                if (_serial == null)
                {
                    // デバイスリストを取得する
                    deviceCount = VTDeviceManager.searchTargetDevice();
                    // Only case 1 returns true. Every other count returns false after its message,
                    // so checkUSBConnects stops there.
                    switch (deviceCount)
                    {
                        // 機器検知ができない
                        case -1:
                            _asyncWait.WaitOne();
                            _log.fatal("The exception was generated by the recognition confirmation of USB.");
                            errorEnd(VTMainScenarioMessage.ConnectionErrorMessage,
                                VTMainScenarioMessage.ConnectionErrorTitle);
                            break;

                        // 対象機器が1つもない
                        case 0:
                            // USB ONボタンリトライの状態に戻る
                            _log.info("The object equipment is not connected.");
                            progressStep(new VTProgressEventArgs(
                                VTMessageManager.getMessage(VTMainScenarioMessage.USBConnectCheck),
                                VTStepProgressType.NonStepUp,
                                VTStepButtons.Cancel,
                                null,
                                VTMessageManager.getMessage(VTMainScenarioMessage.USBConnectStopButton)));
                            break;

                        // 対象機器が1つ存在する
                        case 1:
                            // Serialインスタンス作成
                            _serial = VTTelecommunicationControlManager.createController();

                            // Deviceクラスを取得
                            _device = VTDeviceManager.createDeviceInfo();

                            // ポート番号が取得できなければ、エラー終了する
                            if (_device.portName != "")
                            {
                                // The port name comes from the device info built just above, and
                                // the connection opened later in sendPasswordDelegate depends on
                                // it.
                                _log.debug("PortName: " + _device.portName);
                                _asyncWait.WaitOne();
                                // SendPassword is what makes analysisCallback route the first
                                // reply to analysisPasswordReceived, and what makes eventProc
                                // treat a cable pull as a password timeout.
                                _step = VTCommunicateProgressStep.SendPassword;

                                progressStep(new VTProgressEventArgs(
                                    VTMessageManager.getMessage(VTMainScenarioMessage.CommunicateCheckText),
                                    VTStepProgressType.SerialConnectCheck,
                                    VTStepButtons.NoButtons,
                                    null,
                                    null));
                            }
                            else
                            {
                                // A recognised device with an empty port name cannot be opened, so
                                // the run ends. The controller created above is still in _serial,
                                // where errorEndProc disposes it.
                                _log.fatal("The Port name was not able to be acquired though USB was recognized.");
                                errorEnd(VTMainScenarioMessage.ConnectionErrorMessage,
                                    VTMainScenarioMessage.ConnectionErrorTitle);
                                return false;
                            }
                            result = true;
                            break;

                        // 対象機器が複数存在する
                        default:
                            // USBポット接続確認のまま
                            _log.info("Two or more object equipment are connected.");
                            _asyncWait.WaitOne();
                            progressStep(new VTProgressEventArgs(
                                VTMessageManager.getMessage(VTMainScenarioMessage.GetPluralCamerasText),
                                VTStepProgressType.NonStepUp,
                                VTStepButtons.Cancel,
                                null,
                                VTMessageManager.getMessage(VTMainScenarioMessage.GetPluralCamerasStopButton)));
                            // Only the plural branch sets this flag. initialize and
                            // continueUpdateInitialize clear it.
                            this._usbPlural = true;
                            break;
                    }
                    _log.debug("deviceCount: " + deviceCount + "=> return: " + ((result == true) ? "true" : "false"));
                }
                return result;
            }
        }

        #endregion

        #region パスワード送信処理

        /// <summary>
        /// プロンプトチェック
        /// </summary>
        /// <param name="prompt">プロント</param>
        /// <returns>チェック結果（true=>成功 false=>失敗）</returns>
        private bool checkPrompt(string prompt)
        {
            // Returns true when the PROMPT_MANTE text appears anywhere in the reply. The pattern
            // is unanchored, so the prompt may follow a banner or the echoed command.
            // String.Format with no arguments leaves text without braces unchanged, and the prompt
            // contains no regex metacharacters, so this is a plain substring test. Exceptions are
            // logged and rethrown to the caller.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.info("checkPrompt() start. step:<" + _step + ">");
                try
                {
                    // マシンに送信するコマンドは MANTE:>で始まっているから。
                    String response_check_mant = String.Format(PROMPT_MANTE);
                    // A new Regex object is built on every call; for a fixed pattern this gives
                    // the same result as a cached one.
                    Regex regex = new Regex(response_check_mant);
                    Match matchMant = regex.Match(prompt);
                    if (matchMant.Success == true)
                    {
                        // マンテナンスモードで正しく、構文解析も正しい
                        return true;
                    }

                    _log.warn("The connected equipment is not a maintenance mode.");
                    return false;
                }
                catch (Exception e)
                {
                    _log.fatal("The error occurred when the prompt was confirmed.");
                    throw e;
                }
            }
        }

        /// <summary>
        /// パスワード送信受信処理
        /// </summary>
        /// <param name="result">受信データ</param>
        private void analysisPasswordReceived(String result)
        {
            // Judges the reply to a password and chooses the next step. The maintenance prompt
            // takes priority over the current step and always leads to SendSysstatus and the
            // i2cread power check. A SYSCON prompt is accepted only while the step is ChangeSyscon
            // or LastLensVersionCheckPass. Other known prompts mean the device is in the wrong
            // mode and end with ConnectionOrderError. Anything unrecognised, including an empty
            // reply, ends with an application error.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("analysisPasswordReceived() start. step:<" + _step + ">");
                try
                {
                    if (checkPrompt(result))
                    {
                        // The step changes only after both gate waits pass, so a dialog opened
                        // meanwhile holds the chain before the next command is scheduled.
                        _asyncWait.WaitOne();
                        _log.info("Maintenance mode");

                        _asyncWait.WaitOne();
                        _step = VTCommunicateProgressStep.SendSysstatus;
                        // The i2cread reply is routed by the SendSysstatus step set just above, so
                        // the step must change before the command is scheduled.
                        executeProgram(sendi2creadCommandDelegateStart);
                    }
                    else
                    {
                        if (result.Contains("SYSCON:>") == true)
                        {
                            // ChangeSyscon leads to CheckSysStatus, whose reply goes to
                            // analysisSysStatus. LastLensVersionCheckPass leads to
                            // LastLensVersionCheckModeChange, whose reply analysisCallback sends
                            // to analysisChangeTergetModeReceived.
                            if (_step == VTCommunicateProgressStep.ChangeSyscon ||
                                _step == VTCommunicateProgressStep.LastLensVersionCheckPass)
                            {
                                // SYSCONモード取得後にSYSCONモードへ変更する
                                if (_step == VTCommunicateProgressStep.LastLensVersionCheckPass)
                                {
                                    _step = VTCommunicateProgressStep.LastLensVersionCheckModeChange;
                                }
                                else
                                {
                                    _step = VTCommunicateProgressStep.CheckSysStatus;
                                }
                                // sendSysStatus is run through executeProgram without a ...Start
                                // wrapper, and the return skips the wrong-mode checks below.
                                executeProgram(sendSysStatus);
                                return;
                            }
                        }
                        // The SYSCON test is repeated with the opposite step condition, so a
                        // SYSCON prompt in any other step counts as the wrong mode. A reply
                        // containing only the arrow prompt also lands here.
                        if (result.Contains("IMAGE:>") == true ||
                            (result.Contains("SYSCON:>") == true && _step != VTCommunicateProgressStep.ChangeSyscon && _step != VTCommunicateProgressStep.LastLensVersionCheckPass) ||
                            result.Contains("DISPLAY:>") == true || result.Contains("->") == true)
                        {
                            _log.info("not Maintenance mode");
                            errorEnd(VTMainScenarioMessage.ConnectionOrderErrorMessage,
                                VTMainScenarioMessage.ConnectionOrderErrorTitle);
                        }
                        else
                        {
                            errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                        }

                        return;
                    }
                }
                catch (Exception e)
                {
                    _log.fatal("Exception",e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                }
            }
        }
        
        /// <summary>
        /// パスワード送信処理 （タイマスレッド呼出し）
        /// </summary>
        /// <param name="state">status是プロトコル固定上の規約なので、使用しない</param>
        private void sendPasswordDelegate(object state)
        {
            // Opens the port for the device found by checkUSBPorts, modeRebootCheckConnect or
            // rebootCheckConnect, then sends the password. The receive handler is attached before
            // open, so replies that arrive right after opening reach receiveCallback. If open
            // fails, the controller is disposed, the device cleared and the run ended. A fixed
            // 3.5-second pause follows the open before sendPass writes anything.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("sendPasswordDelegate() start. step:<" + _step + ">");
                // Clearing _update_receive here means that replies in a later SendBinaryData step
                // are parsed as update output first, not routed to the ver parser.
                _update_receive = false;

                // The same _sendData is resent unchanged by sendPass on the retry from timeout.
                // After a reboot, analysisCallback looks for this same text in the reply.
                _sendData = "<MAINTENANCE_PASSWORD>";

                //受信待ち set
                _serial.receiveHandler += receiveCallback;
                //通信用ポートが開けなかった場合は、エラー終了する
                if (!_serial.open(_device))
                {
                    // The handler attached above is not detached on this path; errorEndProc finds
                    // _serial and detaches it during teardown.
                    _log.fatal("It failed in the opening of the port.");
                    _serial.Dispose();
                    _device = null;
                    errorEnd(VTMainScenarioMessage.CannotSerialPortOpenMessage,
                        VTMainScenarioMessage.CannotSerialPortOpenTitle);
                    return;
                }
                // The sleep runs on the timer callback that invoked this method, so that callback
                // stays busy for the whole pause.
                Thread.Sleep(3500);

                sendPass(state);
            }
        }

        /// <summary>
        /// パスワード送信処理 （タイマスレッド呼出し）
        /// </summary>
        /// <param name="state">status是プロトコル固定上の規約なので、使用しない</param>
        private void sendPass(object state)
        {
            // Arms the PASS_TIMEOUT wait before writing, so a device that never answers ends in
            // timeout with SerialConnectCheck. A failed write stops that wait itself, so timeout
            // does not report a second time. A TimeoutException from send ends with the
            // password-timeout message, and any other exception with the generic one.
            using (VTLogManager.getMethodLogger(_log))
            {
                try
                {
                    // The step type given to the two-argument timerStart is the status that
                    // timeout later receives and switches on.
                    timerStart(PASS_TIMEOUT, VTStepProgressType.SerialConnectCheck);
                    // Only a mask is logged, never the password text itself.
                    _log.info("SendData: ********");
                    // 送信が失敗した時
                    if (!_serial.send(this._sendData))
                    {
                        _log.fatal("It failed in the transmission of the password.");

                        // Stopping the wait before errorEnd keeps one failure from producing two
                        // dialogs.
                        timerStop(TimerType.CommTimer);
                        errorEnd(VTMainScenarioMessage.PasswordSendErrorMessage,
                            VTMainScenarioMessage.PasswordSendErrorTitle);
                        return;
                    }
                }
                catch (TimeoutException e)
                {
                    _log.info("When the password was transmitted, the time-out was generated.", e);
                    errorEnd(VTMainScenarioMessage.PasswordSendTimeoutMessage,
                        VTMainScenarioMessage.PasswordSendTimeoutTitle);
                }
                catch (Exception e)
                {
                    _log.fatal("The error occurred when the password was transmitted.", e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                }
                // Blocks while the gate is reset, for example by a dialog. The reply itself
                // arrives in receiveCallback, not here.
                _asyncWait.WaitOne();
            }
        }
        #endregion

        #region i2cread(バッテリータイプ)送信・判定処理

        /// <summary>
        /// i2cread 送信
        /// </summary>
        /// <param name="status">シリアル中継処理への移譲引数を接手するが実質使わない</param>
        private void sendi2creadCommandDelegate(object obj)
        {
            // Reads a power-supply status byte with the i2cread command and arms PASS_TIMEOUT
            // under ACTypeCheck; expiry in timeout ends with the sysstatus-timeout message. The
            // reply is handled while _step is SendSysstatus, which analysisPasswordReceived or
            // okButtonClick set before this runs. Send failures and send timeouts reuse the
            // sysstatus message texts.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("sendi2creadCommandDelegate() start. step:<" + _step + ">");
                _asyncWait.WaitOne();
                progressStep(new VTProgressEventArgs(
                        VTMessageManager.getMessage(VTMainScenarioMessage.BatteryTypeCheckText),
                        VTStepProgressType.ACTypeCheck,
                        VTStepButtons.NoButtons,
                        null,
                        null));

                // The command text is sent exactly as written. receivePowerType reads only the two
                // characters after the Read Data marker in the reply.
                _sendData = "i2cread 0x8 1 6 1";
                _log.info("SendData: " + this._sendData);

                try
                {
                    // The same 60-second constant as the password wait is used for this reply.
                    timerStart(PASS_TIMEOUT, VTStepProgressType.ACTypeCheck);
                    // 送信が失敗した時
                    if (!this._serial.send(this._sendData))
                    {
                        _log.fatal("It failed in i2cread command transmission. ");
                        timerStop(TimerType.CommTimer);
                        errorEnd(VTMainScenarioMessage.SysstatusSendFaultMessage, VTMainScenarioMessage.SysstatusSendFaultTitle);
                        return;
                    }
                }
                catch (TimeoutException e)
                {
                    _log.info("The time-out was generated while transmitting the i2cread command.", e);
                    errorEnd(VTMainScenarioMessage.SysstatusSendTimeoutMessage,
                        VTMainScenarioMessage.SysstatusSendTimeoutTitle);
                    return;
                }
                catch (Exception e)
                {
                    _log.fatal("The error occurred when the i2cread command was transmitted.", e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                        VTGUIMessage.ApplicationExceptionTitle);
                    return;
                }
                //受信待ち
                _asyncWait.WaitOne();
            }
        }

        /// <summary>
        /// i2cread　送信後の受信後判定処理
        /// </summary>
        /// <param name="response">受信データ</param>
        private void receivePowerType(string response)
        {
            // Takes the two characters right after the 'Read Data :' marker, reads them as a hex
            // byte and tests the bit given by the dcin constant, 0x01. A set bit shows the
            // BatteryDriveNow prompt with OK and Cancel and moves to CheckDCIN, so okButtonClick
            // can run the read again. A clear bit continues to the model-name dump. A marker that
            // is absent or at index 0 is treated as a format error.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("receivePowerType() start. step:<" + _step + ">");

                //データがAC電源接続??
                //メモ：iフレームでdevice connectしても最初の1回しかreadしてくれないので、0x01が返ってたらNG
                const string dcin = "01";

                // IndexOf returns -1 when the marker is missing; the test below also rejects a
                // marker at position 0.
                int parse = response.IndexOf("Read Data :");
                if (parse > 0)
                {
                    response = response.Substring(parse + "Read Data :".Length, 2);
                }
                else
                {
                    _log.fatal("Get Power Type : Format Error");
                    errorEnd(VTMainScenarioMessage.BatteryTypeNotConfirmMessage,
                        VTMainScenarioMessage.BatteryTypeNotConfirmTitle);
                    return;
                }

                try
                {
                    // Example: '03' parses to 3 and 3 & 1 = 1, so the power prompt appears; '02'
                    // gives 2 & 1 = 0 and the run moves on. Text that is not hex throws and lands
                    // in the catch below.
                    int point = int.Parse(response, NumberStyles.HexNumber);
                    int bit = int.Parse(dcin, NumberStyles.HexNumber);

                    if ((point & bit) == bit)
                    {
                        //POW切替で電源OFF=電源外部供給未
                        _log.info("The DC-IN power supply is not connected with the equipment.");
                        progressStep(new VTProgressEventArgs(
                                VTMessageManager.getMessage(VTMainScenarioMessage.BatteryDriveNowText),
                                VTStepProgressType.ACTypeCheck,
                                VTStepButtons.OKCancel,
                                VTMessageManager.getMessage(VTMainScenarioMessage.BatteryDriveNowOkButton),
                                VTMessageManager.getMessage(VTMainScenarioMessage.BatteryDriveNowStopButton)));
                        // The step is changed after the prompt is shown. okButtonClick repeats the
                        // read only when it finds CheckDCIN, and Cancel goes through the
                        // confirmation dialog.
                        _step = VTCommunicateProgressStep.CheckDCIN;
                    }
                    else
                    {
                        //POW切替で電源ON=電源外部供給済
                        _asyncWait.WaitOne();
                        _step = VTCommunicateProgressStep.SendReadMachineName;
                        // The dump reply is routed by SendReadMachineName, so the step must be set
                        // before the command is scheduled.
                        executeProgram(sendDumpCommandStart);
                    }
                }
                catch (Exception e)
                {
                    _log.fatal("The error occurred when the power supply type was acquired.", e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                        VTGUIMessage.ApplicationExceptionTitle);
                }
            }
        }


        /// <summary>
        /// i2cread 戻り判定
        /// </summary>
        /// <param name="result">受信データ </param>
        private void analysisGetDCTypeReceived(String result)
        {

            // An empty string, which replaceResponse returns for a reply holding only the prompt
            // and line breaks, is ignored and the step stays SendSysstatus for the next reply. A
            // reply with the I2C test banner goes to receivePowerType. Any other text is a format
            // error.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("analysisGetDCTypeReceived() start. step:<" + _step + ">");
                // analysisCallback has already stopped the communication wait before calling this,
                // so ignoring an empty reply leaves no wait armed.
                if (result == "")
                    return;
                //i2cread結果受信の場合
                if (result.Contains("===I2C Read Test==="))
                {
                    // receivePowerType gets the text with prompts and line breaks already removed
                    // by replaceResponse.
                    receivePowerType(result);
                    return;
                }
                errorEnd(VTMainScenarioMessage.SysstatusAckReceiveFormatErrorMessage,
                    VTMainScenarioMessage.SysstatusAckReceiveFormatErrorTitle);
            }
        }
        #endregion

        #region syscon モード発行処理

        /// <summary>
        /// sysstatus発行するメソッド
        /// </summary>
        private void sendSysStatus(object state)
        {
            // Sends sysstatus once the SYSCON prompt has been seen after the mode reboot, and arms
            // TIMER_TIMEOUT under MachineCheck. timeout picks the CheckSysStatus or
            // LastLensVersionCheckModeChange message from _step. A failed write stops that wait
            // before reporting.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("step:<" + _step + ">");

                _asyncWait.WaitOne();
                try
                {
                    // _sendData is set before the wait is armed; nothing else reads it except the
                    // send call below.
                    this._sendData = "sysstatus";
                    timerStart(TIMER_TIMEOUT, VTStepProgressType.MachineCheck);

                    // 送信が失敗した時
                    if (!this._serial.send(this._sendData))
                    {
                        _log.fatal("It failed in the transmission of the dump command.");
                        timerStop(TimerType.CommTimer);
                        errorEnd(VTMainScenarioMessage.ModeChangeSendFaultMessage,
                            VTMainScenarioMessage.ModeChangeSendFaultTitle);
                        return;
                    }
                }
                catch (TimeoutException e)
                {
                    _log.info("When the dump command was transmitted, the time-out was generated.", e);
                    errorEnd(VTMainScenarioMessage.ModeChangeSendTimeoutMessage,
                        VTMainScenarioMessage.ModeChangeSendTimeoutTitle);
                    return;
                }
                catch (Exception e)
                {
                    _log.fatal("The error occurred when the dump command was transmitted.", e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                        VTGUIMessage.ApplicationExceptionTitle);
                    return;
                }
                _asyncWait.WaitOne();
            }
        }

        /// <summary>
        /// sysstatus発行後の受信判定
        /// </summary>
        private void analysisSysStatus(string result)
        {
            // Looks for 'main Status : n', allowing any number of spaces, including none, around
            // the words and the colon; group 4 holds a single digit. Only '2' continues, to the
            // through command under ModeChanging. Any other digit ends with ModeNotCamera, and no
            // match ends with NonGetModeData. The communication wait is stopped in every branch
            // because analysisCallback does not stop it for CheckSysStatus.
            using (VTLogManager.getMethodLogger(_log))
            {
                string regStr = "( *)main Status( *):( *)(\\d)";
                Regex regex = new Regex(regStr);
                Match match = regex.Match(result);
                if (match.Success)
                {
                    // Example: '  main Status : 2' matches with group 4 = '2'. 'main Status:12'
                    // also matches, but only its first digit, 1, is captured, so it is rejected.
                    string modeStatus = match.Groups[4].Value;
                    if (modeStatus == "2")
                    {
                        // The wait from sendSysStatus is stopped before the next command arms its
                        // own.
                        timerStop(TimerType.CommTimer);
                        // modeChanging
                        _step = VTCommunicateProgressStep.ModeChanging;
                        executeProgram(sendChangeTergetMode);
                    }
                    else
                    {
                        timerStop(TimerType.CommTimer);
                        errorEnd(VTMainScenarioMessage.ModeNotCameraMessage,
                            VTMainScenarioMessage.ModeNotCameraTitle);
                    }
                }
                else
                {
                    timerStop(TimerType.CommTimer);
                    errorEnd(VTMainScenarioMessage.NonGetModeDataMessage,
                         VTMainScenarioMessage.NonGetModeDataTitle);
                }
            }
        }
        #endregion

        #region throughモード発行処理

        /// <summary>
        /// throughコマンド発行
        /// </summary>
        private void sendChangeTergetMode(object state)
        {
            // Sends the through command and arms TIMER_TIMEOUT under MachineCheck. Its reply
            // arrives while _step is ModeChanging and goes, unprocessed, to
            // analysisChangeTergetModeReceived.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("step:<" + _step + ">");

                _asyncWait.WaitOne();
                try
                {
                    // The command text is sent as is; the reply test looks only at which prompt
                    // comes back.
                    this._sendData = "through imp";
                    timerStart(TIMER_TIMEOUT, VTStepProgressType.MachineCheck);

                    // 送信が失敗した時
                    if (!this._serial.send(this._sendData))
                    {
                        _log.fatal("It failed in the transmission of the dump command.");
                        timerStop(TimerType.CommTimer);
                        errorEnd(VTMainScenarioMessage.ModeChangeSendFaultMessage,
                            VTMainScenarioMessage.ModeChangeSendFaultTitle);
                        return;
                    }
                }
                catch (TimeoutException e)
                {
                    _log.info("When the dump command was transmitted, the time-out was generated.", e);
                    errorEnd(VTMainScenarioMessage.ModeChangeSendTimeoutMessage,
                        VTMainScenarioMessage.ModeChangeSendTimeoutTitle);
                    return;
                }
                catch (Exception e)
                {
                    _log.fatal("The error occurred when the dump command was transmitted.", e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                        VTGUIMessage.ApplicationExceptionTitle);
                    return;
                }

                _asyncWait.WaitOne();
            }
        }

        /// <summary>
        /// throughコマンド発行後の受信判定処理
        /// </summary>
        /// <param name="result">受信データ</param>
        private void analysisChangeTergetModeReceived(string result)
        {
            // Receives the raw reply, with prompts and line breaks intact. The IMAGE prompt means
            // the mode change took effect, and the lens query follows. A reply holding another
            // prompt or a 'through result = NG' line ends with the mode-change failure message,
            // and anything else with the generic error. This handler does not stop the
            // communication wait; sendLensVersionCommand starts a new TIMER_TIMEOUT wait.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("step:<" + _step + ">");
                try
                {
                    //ｺﾏﾝﾄﾞ受付完了? 
                    if (result.Contains("IMAGE:>")
                            || result.EndsWith("IMAGE:>"))
                    {
                        _asyncWait.WaitOne();
                        _log.info("Maintenance mode");
                        _asyncWait.WaitOne();

                        // モード変更
                        if (_step == VTCommunicateProgressStep.ModeChanging)
                        {
                            // LensVersionCheck later leads to checkLensVersion;
                            // LastLensVersionCheckLensVer leads to finishLensVersionUpdate.
                            // analysisLensVersionReceived makes that choice from this step.
                            _step = VTCommunicateProgressStep.LensVersionCheck;
                        }
                        else
                        {
                            _step = VTCommunicateProgressStep.LastLensVersionCheckLensVer;
                        }
                        // Runs without a ...Start wrapper; sendLensVersionCommand waits on the
                        // gate itself before sending.
                        executeProgram(sendLensVersionCommand);
                    }
                    else if (result.Contains("SYSCON:>")
                        || result.Contains(PROMPT_MANTE)
                        || result.Contains("DISPLAY:>")
                        || result.Contains("->")
                        || result.Contains("through result = NG"))
                    {
                        _log.info("not Camera mode");
                        errorEnd(VTMainScenarioMessage.ModeChangeFaultMessage,
                            VTMainScenarioMessage.ModeChangeFaultTitle);
                    }
                    else
                    {
                        errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                    }
                }
                catch (Exception e)
                {
                    _log.fatal("Exception",e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                }
            }
        }
        #endregion

        #region レンズVerコマンド処理

        /// <summary>
        /// レンズVerコマンド送信処理
        /// </summary>
        private void sendLensVersionCommand(object obj)
        {
            // Creates a fresh builder before sending, so this query's four lens digits are not
            // added to an older result. analysisLensVersionReceived fills the builder across one
            // or more replies. checkMachineCorrespondence later tests its length to tell the
            // second session from the first.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("step:<" + _step + ">");
                _asyncWait.WaitOne();
                try
                {
                    // initialize sets the builder to null, so before this first query its length
                    // cannot be tested.
                    _lensVersionString = new StringBuilder();
                    this._sendData = "le 1720 0";
                    timerStart(TIMER_TIMEOUT, VTStepProgressType.MachineCheck);

                    // 送信が失敗した時
                    if (!this._serial.send(this._sendData))
                    {
                        _log.fatal("It failed in the transmission of the dump command.");
                        timerStop(TimerType.CommTimer);
                        errorEnd(VTMainScenarioMessage.LensVerSendFaultMessage,
                            VTMainScenarioMessage.LensVerSendFaultTitle);
                        return;
                    }
                }
                catch (TimeoutException e)
                {
                    _log.info("When the dump command was transmitted, the time-out was generated.", e);
                    errorEnd(VTMainScenarioMessage.LensVerSendTimeoutMessage,
                        VTMainScenarioMessage.LensVerSendTimeoutTitle);
                    return;
                }
                catch (Exception e)
                {
                    _log.fatal("The error occurred when the dump command was transmitted.", e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                        VTGUIMessage.ApplicationExceptionTitle);
                    return;
                }

                _asyncWait.WaitOne();
            }
        }

        /// <summary>
        /// レンズVerコマンド送信後の受信判定処理
        /// </summary>
        private void analysisLensVersionReceived(string result)
        {
            // Collects the lens version one character per matching reply line. Each line
            // containing 'return=' must also contain 'Module=le'. The text after 'return=' is read
            // as hex and turned into the character with that code, which must be a decimal digit.
            // Lines without 'return=' are skipped. The builder persists between calls, so digits
            // may arrive over several replies.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("step:<" + _step + ">");
                _log.debug("result:" + result);
                try
                {
                    //まれにIMAGE:>だけが返ってくることがある
                    if (result.Equals("IMAGE:>\r\n") == true)
                    {
                        // A reply that is exactly the IMAGE prompt plus CRLF carries no data. It
                        // is ignored and the step is left unchanged, so the next reply is parsed
                        // normally.
                        _log.debug("IMAGE:> Only Return"); 
                        return; 
                    }
                    //結果を行単位に分解する
                    string[] lines = result.Split("\r\n".ToCharArray());

                    //返答が想定より短い場合はエラー
                    if (lines.Length < 4)
                    {
                        // Splitting on CR and LF separately turns each CRLF into an extra empty
                        // entry: 'a\r\nb\r\n' gives five entries, 'a', '', 'b', '', ''. One data
                        // line with its CRLF gives three entries, which fails the test of at least
                        // four and counts as a malformed reply.
                        errorEnd(VTMainScenarioMessage.LensVerFormatErrorMessage,
                            VTMainScenarioMessage.LensVerFormatErrorTitle);
                        return;
                    }
                    for (int i = 0; i < lines.Length; i++)
                    {
                        //"12839279add=le 1910 return=" か "return = 23 Pass" かを見るために
                        //'return='の検索
                        int startIndex = lines[i].IndexOf("return=");
                        // IndexOf gives the position of the marker; a line that does not contain
                        // it is skipped.
                        if (startIndex != -1)
                        {
                            if(lines[i].Contains("Module=le") == false)
                            {
                                // A line with 'return=' but from another module stops the whole
                                // parse with a format error.
                                errorEnd(VTMainScenarioMessage.LensVerFormatErrorMessage,
                                VTMainScenarioMessage.LensVerFormatErrorTitle);
                                return;
                            }

                            //return=の後ろの値を取り出して、char化
                            startIndex += "return=".Length;
                            // Example: 'return=32' gives 0x32, the character '2'. Text that is not
                            // hex throws, and the catch below turns it into an application error.
                            char nowChar = Convert.ToChar(Convert.ToInt32(lines[i].Substring(startIndex), 16));

                            //取り出した値が数字以外ならエラー
                            if (char.IsDigit(nowChar) == false)
                            {
                                errorEnd(VTMainScenarioMessage.LensVerFormatErrorMessage,
                                VTMainScenarioMessage.LensVerFormatErrorTitle);
                                return;
                            }

                            // Digits are appended in reply order; the first one received becomes
                            // the leftmost digit of the version.
                            _lensVersionString.Append(nowChar);

                            if (_lensVersionString.Length == 4)
                            {
                                // Only the moment the count reaches exactly four triggers the next
                                // step. A further 'return=' line would make it five and trigger
                                // nothing.
                                timerStop(TimerType.CommTimer);

                                if (_step == VTCommunicateProgressStep.LastLensVersionCheckLensVer)
                                {
                                    executeProgram(finishLensVersionUpdate);
                                }
                                else
                                {
                                    executeProgram(checkLensVersion);
                                }
                                
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.fatal("Exception",e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                    return;
                }
            }
        }

        /// <summary>
        /// レンズバージョン照合処理
        /// </summary>
        private void checkLensVersion(object state)
        {
            // Compares the device's lens version with the package entries and either picks one to
            // send, declares the update unnecessary or fails. Entries are decrypted in order.
            // Entries whose digit class differs from the device's are skipped. The first entry of
            // the same class decides: if it is newer it is chosen, otherwise no update is needed.
            using (VTLogManager.getMethodLogger(_log))
            {
                // The four collected digits become an integer: '0045' becomes 45 and '0120'
                // becomes 120. isDoubleDigit then classifies the value, and anything outside 10 to
                // 999 is a format error.
                int nowLensVer = Convert.ToInt32(this._lensVersionString.ToString());
                bool nowLensVerIsDouble = true;

                // 2桁レンズVer_機種名 ⇒ 3桁レンズVer_機種名
                switch (isDoubleDigit(nowLensVer))
                {
                    case VTDigitType.Double:
                        nowLensVerIsDouble = true;
                        break;

                    case VTDigitType.Triple:
                        nowLensVerIsDouble = false;
                        break;

                    default:
                        errorEnd(VTMainScenarioMessage.LensVerFormatErrorMessage,
                                        VTMainScenarioMessage.LensVerFormatErrorTitle);
                        return;
                }

                // The version and revision from the ver reply are strings. Strings ignore numeric
                // format specifiers such as 0000, so they print as captured, while the lens number
                // is zero-padded to four digits, e.g. 45 prints as 0045.
                _machineInfo[1] = string.Format("{0} ({1:0000}) Lens:{2:0000}",
                                                        this._versions[0],
                                                        this._versions[1],
                                                        nowLensVer);

                progressStep(new VTProgressEventArgs(
                        VTMessageManager.getMessage(VTMainScenarioMessage.MachineInfoCheckText),
                        VTStepProgressType.MachineCheck,
                        VTStepButtons.NoButtons,
                        null,
                        null,
                        this._machineInfo));

                try
                {
                    // A fresh package object is loaded here; this decides which binary the second
                    // session will send.
                    this._pack = VTPackageControlManager.createPackageInfo();
                }
                catch (VTPackageInfoException)
                {
                    _log.fatal("Because abnormality is found in the binary package, it discontinues it.");
                    this._pack = null;
                    errorEnd(VTMainScenarioMessage.BinaryPackageErrorMessage,
                            VTMainScenarioMessage.BinaryPackageErrorTitle);
                    return;
                }

                if (checkPackageInfo(this._pack.initialize))
                {
                    // optionBinary stays null unless a same-class, newer entry is found; the null
                    // test after the loop relies on that.
                    VTPackageInfo optionBinary = null;
                    // _sendIndex is not reset here; it starts from whatever initialize left,
                    // normally 0, and is advanced once for each skipped entry.
                    for (int i = 0; i < _pack.count; i++)
                    {
                        // バイナリダウンロード
                        VTPackageInfo decryptBinary = null;
                        bool errFlg = false;
                        _asyncWait.WaitOne();

                        try
                        {
                            // getBinary(i) returns the decrypted entry. Each package error type
                            // has its own dialog, and every one of them stops the scan.
                            decryptBinary = this._pack.getBinary(i);
                            if (decryptBinary == null)
                            {
                                _log.fatal("BinaryPackege Get Fault");
                                errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                                return;
                            }
                        }
                        catch (VTPackageInfoException e)
                        {
                            errFlg = true;
                            _log.fatal(e.Message);
                            switch (e.type)
                            {
                                case VTPackageErrorType.DecompressError:
                                    _log.fatal("BinaryPackege Decompress Fault", e);
                                    errorEnd(VTMainScenarioMessage.BinaryPackegeDecompressFaultMessage,
                                        VTMainScenarioMessage.BinaryPackegeDecompressFaultTitle);
                                    return;
                                case VTPackageErrorType.DecreptoError:
                                    _log.fatal("Cannot Get DecryptKey", e);
                                    errorEnd(VTMainScenarioMessage.CannotGetDecryptKeyMessage,
                                        VTMainScenarioMessage.CannotGetDecryptKeyTitle);
                                    return;
                                case VTPackageErrorType.SumCheckNoMatch:
                                    _log.fatal("BinaryPackage SumCheck NoMatch", e);
                                    errorEnd(VTMainScenarioMessage.BinaryPackageSumCheckNoMatchMessage,
                                        VTMainScenarioMessage.BinaryPackageSumCheckNoMatchTitle);
                                    return;
                                case VTPackageErrorType.SumCheckNotRead:
                                    _log.fatal("BinaryPackage SumCheck Field NoRead", e);
                                    errorEnd(VTMainScenarioMessage.BinaryPackageSumCheckFieldNoReadMessage,
                                        VTMainScenarioMessage.BinaryPackageSumCheckFieldNoReadTitle);
                                    return;
                                default:
                                    _log.fatal("BinaryPackage Error", e);
                                    //意図的な切断や認識不能を含むがルートへ移譲。
                                    errorEnd(VTMainScenarioMessage.BinaryPackageErrorMessage,
                                        VTMainScenarioMessage.BinaryPackageErrorTitle);
                                    return;
                            }
                        }
                        catch (Exception e)
                        {
                            errFlg = true;
                            _log.fatal("BinaryPackege Get Fault. Exception: ", e);
                            errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                            return;
                        }

                        if (errFlg == true)
                        {
                            _log.debug("It ends because there is an error in the package.");
                            errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                                    VTGUIMessage.ApplicationExceptionTitle);
                            return;
                        }

                        // The entry's version is compared directly with the device's lens number.
                        // The slot-2 display string is rebuilt for every entry inspected, so it
                        // shows the last entry looked at.
                        int LensVer = decryptBinary.version;

                        //3桁レンズVer表示用
                        this._machineInfo[2] = string.Format("{0} ({1:0000}) Lens:{2:0000}",
                                                        this._versions[0],
                                                        this._versions[1],
                                                        LensVer);

                        // Example: device lens 45 with a package of 120, then 50. Entry 0 has
                        // three digits, so _sendIndex goes from 0 to 1 and the loop continues.
                        // Entry 1 has two digits and 50 > 45, so it is chosen with _sendIndex at
                        // 1, the index startLensVerUpdate later sizes. Had entry 1 been 40, the
                        // run would stop as unnecessary without reading later entries.
                        VTDigitType updateLensVerDigitType = isDoubleDigit(LensVer);

                        //現バージョンと更新版の桁数が同じ場合
                        if ((nowLensVerIsDouble && updateLensVerDigitType == VTDigitType.Double) ||
                        (nowLensVerIsDouble == false && updateLensVerDigitType == VTDigitType.Triple))
                        {
                            // 2桁レンズVer_機種名 ⇒ 2桁レンズVer_機種名 アップデート必要
                            // 3桁レンズVer_機種名 ⇒ 3桁レンズVer_機種名 アップデート必要
                            if (LensVer > nowLensVer)
                            {
                                //更新対象として保持する
                                optionBinary = decryptBinary;

                                // This progress event shows the update version just written to
                                // slot 2 before the loop is left.
                                progressStep(new VTProgressEventArgs(
                                VTMessageManager.getMessage(VTMainScenarioMessage.MachineInfoCheckText),
                                VTStepProgressType.MachineCheck,
                                VTStepButtons.NoButtons,
                                null,
                                null,
                                this._machineInfo));
                                break;
                            }

                            // 更新版が現バージョン以下のためアップデート不要
                            _serial.close();
                            // The receive handler is detached after close and before dispose, so
                            // no reply reaches receiveCallback once the update is declared
                            // unnecessary.
                            _serial.receiveHandler -= receiveCallback;
                            _serial.Dispose();
                            _serial = null;

                            // Same class but not newer: the step becomes Unnecessary and
                            // _reConnect is set, so eventProc restarts the run at the next cable
                            // event that leaves no device.
                            _step = VTCommunicateProgressStep.Unnecessary;
                            _reConnect = true;
                            progressStep(new VTProgressEventArgs(
                            VTMessageManager.getMessage(VTMainScenarioMessage.VersionUpUnnecessaryText),
                            VTStepProgressType.NonStepUp,
                            VTStepButtons.Cancel,
                            null,
                            VTMessageManager.getMessage(VTMainScenarioMessage.VersionUpUnnecessaryStopButton),
                            this._machineInfo));
                            return;
                        }
                        // 桁数が異なる場合は次のバイナリを確認する
                        _sendIndex = _sendIndex + 1;
                    }

                    //更新対象がなかったとき
                    if (optionBinary == null)
                    {
                        // Reached when every entry had the other digit class, or the package had
                        // no entries, so no candidate was found.
                        errorEnd(VTMainScenarioMessage.BinaryPackageErrorMessage,
                        VTMainScenarioMessage.BinaryPackageErrorTitle);
                        return;

                    }
                    // The chosen binary is kept for the second session. The connection is closed,
                    // and continueUpdateInitialize asks for the device reboot. The flow then comes
                    // back through execute with these fields preserved.
                    _binary = optionBinary;

                    _serial.close();
                    _serial.receiveHandler -= receiveCallback;
                    _serial.Dispose();
                    _serial = null;
                    _device = null;
                    executeProgram(continueUpdateInitialize);
                }
            }
        }

        /// <summary>
        /// 現バージョンの桁数の種類の
        /// VTDigitType型の値を返す
        /// </summary>
        /// <param name="ver">現バージョン</param>
        /// <returns>桁数タイプ</returns>
        private VTDigitType isDoubleDigit(int ver)
        {
            // Classifies by numeric size, not by text length. 10 to 99 is Double, 100 to 999 is
            // Triple, and anything else, including 0 to 9, negatives and four-digit values, is
            // Other. Example: 45 is Double, 120 is Triple, 1234 is Other.
            using (VTLogManager.getMethodLogger(_log))
            {
                //レンズバージョンの最大値は4だった。　 == 違った最大桁数3桁だった
                const int max2Digit = 9;
                const int max3Digit = 99;
                const int max4Digit = 999;

                // Both bounds are exclusive below and inclusive above, so 99 is still Double and
                // 100 is the first Triple value.
                if (max2Digit < ver && ver <= max3Digit)
                {
                    return VTDigitType.Double;
                }
                else if (max3Digit < ver && ver <= max4Digit)
                {
                    return VTDigitType.Triple;
                }
                else
                {
                    //うごかないはず
                    return VTDigitType.Other;
                }
            }
        }
        #endregion

        #region モードリブート処理

        /// <summary>
        /// chgmodeコマンド送信
        /// </summary>
        private void sendModeReboot(object state)
        {
            // Sends chgmode, closes and drops the connection, sleeps eight seconds, arms
            // TIMER_TIMEOUT under MachineCheck and begins polling for the device. The step stays
            // ChangeSyscon, so after reconnection the password reply is taken by the SYSCON branch
            // of analysisPasswordReceived. If the device does not return within that wait, timeout
            // ends the run through its MachineCheck default case with the mode-change timeout
            // message.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("step:<" + _step + ">");

                _asyncWait.WaitOne();
                try
                {
                    // The builder is replaced here as well, so the digits read after the mode
                    // change start from empty.
                    _lensVersionString = new StringBuilder();
                    this._sendData = "chgmode";
                                       
                    // 送信が失敗した時
                    if (!this._serial.send(this._sendData))
                    {
                        _log.fatal("It failed in the transmission of the dump command.");
                        errorEnd(VTMainScenarioMessage.LensVerSendFaultMessage,
                            VTMainScenarioMessage.LensVerSendFaultTitle);
                        return;
                    }
                }
                catch (TimeoutException e)
                {
                    _log.info("When the dump command was transmitted, the time-out was generated.", e);
                    errorEnd(VTMainScenarioMessage.LensVerSendTimeoutMessage,
                        VTMainScenarioMessage.LensVerSendTimeoutTitle);
                    return;
                }
                catch (Exception e)
                {
                    _log.fatal("The error occurred when the dump command was transmitted.", e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                        VTGUIMessage.ApplicationExceptionTitle);
                    return;
                }

                _asyncWait.WaitOne();
                
                // The handler is detached and the controller disposed. modeRebootCheckConnect
                // creates a new controller rather than reopening this one.
                _serial.close();
                _serial.receiveHandler -= receiveCallback;
                _device = null;
                _serial.Dispose();
                _serial = null;

                // The sleep runs on the callback that invoked this method and delays the first
                // device search by eight seconds.
                Thread.Sleep(8000);
                timerStart(TIMER_TIMEOUT, VTStepProgressType.MachineCheck);
                modeRebootCheckConnect(null);
            }
        }

        /// <summary>
        /// リブート時の再接続処理
        /// </summary>
        private void modeRebootCheckConnect(object state)
        {
            // Polls every 200 ms until exactly one target device is present. Zero or several
            // devices keep it polling until the wait armed by sendModeReboot expires. On success
            // it stops that wait, builds new device info and a new controller, clears
            // _isRebootStart and the password counter, and schedules sendPasswordDelegate one
            // second later.
            using (VTLogManager.getMethodLogger(_log))
            {
                // A count of -1 from a failed search is treated like zero or several devices and
                // simply retried.
                int deviceNum = VTDeviceManager.searchTargetDevice();

                if (deviceNum == 1)
                {
                    timerStop(TimerType.CommTimer);
                    _device = VTDeviceManager.createDeviceInfo();

                    _isRebootStart = false;
                    this._passSendCount = 0;

                    // A new controller is needed because sendModeReboot disposed and nulled the
                    // old one.
                    _serial = VTTelecommunicationControlManager.createController();

                    // Resetting _passSendCount above gives this new login its own timeout retry in
                    // timeout.
                    timerStart(sendPasswordDelegate, 1000, VTStepProgressType.SerialConnectCheck);
                }
                else
                {
                    // The retry is tagged ExecuteUpdate, although the wait still running from
                    // sendModeReboot was armed under MachineCheck.
                    timerStart(modeRebootCheckConnect, 200, VTStepProgressType.ExecuteUpdate);
                }
            }
        }
        #endregion

        #region 起動中モデル取得処理

        /// <summary>
        /// ダンプコマンド送信
        /// </summary>
        private void sendDumpCommand(object obj)
        {
            // Reads the model name from device memory with a dump command and arms TIMER_TIMEOUT
            // under MachineCheck. The reply is taken while _step is SendReadMachineName, which
            // receivePowerType set before scheduling this.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("sendDumpCommand() start. step:<" + _step + ">");

                _asyncWait.WaitOne();
                progressStep(new VTProgressEventArgs(
                                VTMessageManager.getMessage(VTMainScenarioMessage.MachineInfoCheckText),
                                VTStepProgressType.MachineCheck,
                                VTStepButtons.NoButtons,
                                null,
                                null));
                try
                {
                    // The address and length in this command match the address label that
                    // analysisGetMachineNameReceived and receiveMachineName search for in the
                    // reply.
                    this._sendData = "dump 0xa0390000 0x10";
                    timerStart(TIMER_TIMEOUT, VTStepProgressType.MachineCheck);

                    // 送信が失敗した時
                    if (!this._serial.send(this._sendData))
                    {
                        _log.fatal("It failed in the transmission of the dump command.");
                        timerStop(TimerType.CommTimer);
                        errorEnd(VTMainScenarioMessage.ReadmachinenameSendFaultMessage,
                            VTMainScenarioMessage.ReadmachinenameSendFaultTitle);
                        return;
                    }
                }
                catch (TimeoutException e)
                {
                    _log.info("When the dump command was transmitted, the time-out was generated.", e);
                    errorEnd(VTMainScenarioMessage.ReadmachinenameSendTimeoutMessage,
                        VTMainScenarioMessage.ReadmachinenameSendTimeoutTitle);
                    return;
                }
                catch (Exception e)
                {
                    _log.fatal("The error occurred when the dump command was transmitted.", e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                        VTGUIMessage.ApplicationExceptionTitle);
                    return;
                }

                _asyncWait.WaitOne();
            }
        }

        /// <summary>
        /// 機器名取得処理
        /// </summary>
        /// <param name="response">ダンプ関数受信データ</param>
        private void receiveMachineName(string response)
        {
            // Turns the hex bytes after the dump address label into text. The part after the label
            // and its two spaces is split on single spaces, up to 16 tokens are parsed as
            // character codes, and the first zero byte ends the name. Example: '41 42 43 00' gives
            // 'ABC'. A token that is not hex, or too few tokens before a zero byte, is caught and
            // ends in an application error.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("receiveMachineName() start. step:<" + _step + ">");

                // ダンプ関数で受け取ったデータの先頭配列の差分を取るコードに変更
                int parse = response.IndexOf("a0390000  ");
                // A label at index 0 is treated as missing, like an absent label.
                if (parse > 0)
                {
                    response = response.Substring(parse + "a0390000  ".Length);
                }
                else
                {
                    _log.fatal("Model name format error");
                    errorEnd(VTMainScenarioMessage.ReadmachinenameAckReceiveFormatErrorMessage,
                        VTMainScenarioMessage.ReadmachinenameAckReceiveFormatErrorTitle);
                    return;
                }

                // Unused slots of the 16-character buffer stay as '\0' and are removed after the
                // loop.
                char[] castData = new char[16];

                try
                {
                    for (int i = 0; i < 16; i++)
                    {
                        // The split is repeated on every pass. Two spaces in a row would give an
                        // empty token, which fails to parse.
                        string data = response.Split(' ')[i];
                        castData[i] = (char)Int32.Parse(data, System.Globalization.NumberStyles.HexNumber);

                        // The zero byte is stored before the loop breaks; it is removed from the
                        // string together with the unused slots.
                        if (castData[i] == 0)
                        {
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    _log.fatal("The error occurred when the equipment name was analyzed.");
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                        VTGUIMessage.ApplicationExceptionTitle);
                    return;
                }

                // Example: with 16 non-zero codes the name is 16 characters long and nothing is
                // removed.
                string modelName = new string(castData);
                modelName = modelName.Replace("\0", "");

                // 機器製品対象確認
                _asyncWait.WaitOne();
                executeProgram(checkMachineCorrespondence, modelName);
            }
        }

        /// <summary>
        /// 機器製品対象確認処理
        /// </summary>
        /// <param name="obj">シリアル通信モジュールで処理呼出し先に受け渡すための引数パラメタ型の口だけ存在する。
        /// 中身は通常存在しない。
        /// </param>
        private void checkMachineCorrespondence(object obj)
        {
            // Continues only when the model read from the device equals both the inherited
            // _productId and the APOLLO_MACHINE_NAME constant; any other model ends with
            // MachineDisharmony. The lens builder decides which session this is. Four digits mean
            // they were collected before the user-driven reboot, so the lens-update confirmation
            // follows directly. Otherwise this is the first session, and the ver query follows.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("checkMachineCorrespondence() start. step:<" + _step + ">");

                // The model name arrives as the object argument that receiveMachineName passed to
                // executeProgram. Any other argument becomes null and fails the comparison.
                string modelName = obj as string;
                // Productのproduct名がパッケージの機種名と一致しているか。
                if (modelName == _productId && modelName == APOLLO_MACHINE_NAME)
                {
                    _asyncWait.WaitOne();
                    // The builder is null after initialize and has four characters only after a
                    // completed lens query in an earlier session.
                    if (_lensVersionString != null && _lensVersionString.Length == 4)
                    {
                        //レンズのみしか上げなくてもいいかチェック
                        _step = VTCommunicateProgressStep.SendLensUpdate;
                        executeProgram(startLensVerUpdate);
                    }
                    else
                    {
                        _step = VTCommunicateProgressStep.SendVer;
                        executeProgram(sendVersionCommandStart);
                    }
                }
                else
                {
                    _log.info("The connected equipment is not an object of the update package.");
                    errorEnd(VTMainScenarioMessage.MachineDisharmonyMessage,
                        VTMainScenarioMessage.MachineDisharmonyTitle);
                    return;
                }
            }
        }

        /// <summary>
        /// ダンプコマンド送信後の受信判定処理
        /// </summary>
        private void analysisGetMachineNameReceived(String result)
        {
            // Ignores empty replies. A reply containing the dump address label goes to
            // receiveMachineName after the step is moved to CheckMachineName. Anything else is
            // rejected as a format error.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("analysisGetMachineNameReceived() start. step:<" + _step + ">");
                if (result == "")
                    return;
                //dump結果受信の場合
                if (result.Contains("a0390000"))
                {
                    // CheckMachineName selects the model-name messages in timeout and eventProc
                    // for the rest of this step.
                    _step = VTCommunicateProgressStep.CheckMachineName;
                    receiveMachineName(result);
                    return;
                }
                errorEnd(VTMainScenarioMessage.ReadmachinenameAckReceiveFormatErrorMessage,
                    VTMainScenarioMessage.ReadmachinenameAckReceiveFormatErrorTitle);
            }
        }
        #endregion

        #region バージョン取得

        /// <summary>
        /// エバージョン取得処理のタイマスレッド呼出し処理
        /// </summary>
        /// <param name="state">status是プロトコル固定上の規約なので、使用しない</param>
        private void sendVersionCommand(object obj)
        {
            // Sends ver and arms TIMER_TIMEOUT under MachineCheck. The reply is handled while
            // _step is SendVer. Unlike most other senders, it does not wait on the gate before
            // writing.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("sendVersionCommand() start. step:<" + _step + ">");
                // Send failures and send timeouts here use the ver-specific message texts.
                this._sendData = "ver";
                try
                {
                    timerStart(TIMER_TIMEOUT, VTStepProgressType.MachineCheck);
                    // 送信が失敗した時
                    if (!this._serial.send(this._sendData))
                    {
                        _log.fatal("It failed in the transmission of the ver command.");
                        timerStop(TimerType.CommTimer);
                        errorEnd(VTMainScenarioMessage.VerSendFaultMessage,
                            VTMainScenarioMessage.VerSendFaultTitle);
                        return;
                    }
                }
                catch (TimeoutException e)
                {
                    _log.info("When the ver command was transmitted, the time-out was generated.", e);
                    errorEnd(VTMainScenarioMessage.VerSendTimeoutMessage,
                        VTMainScenarioMessage.VerSendTimeoutTitle);
                    return;
                }
                catch (Exception e)
                {
                    _log.fatal("The error occurred when the ver command was transmitted.", e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                        VTGUIMessage.ApplicationExceptionTitle);
                    return;
                }
                //受信待ち
                _asyncWait.WaitOne();
            }
        }

        /// <summary>
        /// 起動中モデルのバージョン取得処理
        /// </summary>
        /// <param name="response">verコマンド受信データ</param>
        private void receiveMachineVersion(String response)
        {
            // Takes the version and revision from the 'Product' line of the ver output. Example:
            // 'Product         : 1.10_0123' gives _versions[0] = '1.10' and _versions[1] = '0123'.
            // The run of spaces before the colon must match exactly. The step then chooses what
            // follows: SendVer goes to checkVersionCorrespondence, SendBinaryData goes to
            // checkFinishedUpdate, and any other step is an application error.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("receiveMachineVersion() start. step:<" + _step + ">");
                _log.info("The analysis of the return message to the ver command is executed.");
                try
                {
                    Regex regexVersion =
                        new Regex("Product         : (\\d.\\d\\d)_(\\d\\d\\d\\d)");

                    // A reply without the Product line ends the run with a ver format error, even
                    // if it carries the version banner.
                    if (regexVersion.IsMatch(response))
                    {
                        Match mactVersion = regexVersion.Match(response);

                        _versions[0] = mactVersion.Groups[1].Value;
                        _versions[1] = mactVersion.Groups[2].Value;
                    }
                    else
                    {
                        _log.fatal("It fails in the analysis of version information.");
                        errorEnd(VTMainScenarioMessage.VerAckReceiveFormatErrorMessage,
                            VTMainScenarioMessage.VerAckReceiveFormatErrorTitle);
                        return;
                    }
                }
                catch (Exception e)
                {
                    _log.fatal("It fails in the acquisition of information on the version.", e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                        VTGUIMessage.ApplicationExceptionTitle);
                    return;
                }

                // ステップ確認
                if (this._step == VTCommunicateProgressStep.SendVer)
                {
                    // CheckVersion must be in place before the version check is scheduled, so that
                    // a timeout or cable event in between gets the ver message.
                    _asyncWait.WaitOne();
                    _step = VTCommunicateProgressStep.CheckVersion;
                    executeProgram(checkVersionCorrespondenceStart);
                }
                else if (this._step == VTCommunicateProgressStep.SendBinaryData)
                {
                    // In SendBinaryData the step is kept, because checkFinishedUpdate requires
                    // SendBinaryData and otherwise raises a step error.
                    _asyncWait.WaitOne();
                    executeProgram(checkFinishedUpdateStart);
                }
                else
                {
                    _log.fatal("Version reception with Step not anticipated");
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                }
            }
        }

        /// <summary>
        /// 更新可能性確認処理
        /// </summary>
        /// <param name="obj">シリアル通信モジュールで処理呼出し先に受け渡すための引数パラメタ型の口だけ存在する。
        /// 中身は通常存在しない。
        /// </param>
        private void checkVersionCorrespondence(object obj)
        {
            // Records the model name and provisional version strings, with the lens shown as 0000
            // until the lens query runs. It then parses the version text as a double and requires
            // at least 1.1. Passing sets ChangeSyscon and starts sendModeReboot. Lower values end
            // with UnSupportedVersion, and text that does not parse lands in the catch as an
            // application error.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("checkVersionCorrespondence() start. step:<" + _step + ">");
                try
                {
                    // _productId is inherited; checkMachineCorrespondence has already confirmed
                    // that the device reported this same name.
                    _machineInfo[0] = _productId;
                    _machineInfo[1] =
                                string.Format("{0} ({1:0000}) Lens:{2:0000}",
                                                        this._versions[0],
                                                        this._versions[1],
                                                        0);

                    _machineInfo[2] =
                                string.Format("{0} ({1:0000}) Lens:{2:0000}",
                                                        this._versions[0],
                                                        this._versions[1],
                                                        0);
                    // Example: '1.10' parses to 1.1 and passes; '1.05' parses to 1.05 and is
                    // rejected.
                    double spec = double.Parse(this._versions[0]);

                    _asyncWait.WaitOne();
                    // The comparison uses the parsed value, so '1.10' and '1.1' both pass.
                    if (spec >= 1.1)
                    {
                        // 通信対象バージョンかの確認
                        _step = VTCommunicateProgressStep.ChangeSyscon;
                        progressStep(new VTProgressEventArgs(
                                        VTMessageManager.getMessage(VTMainScenarioMessage.MachineInfoCheckText),
                                        VTStepProgressType.MachineCheck,
                                        VTStepButtons.NoButtons,
                                        null,
                                        null,
                                        this._machineInfo));
                        // ChangeSyscon, set above, is what lets the SYSCON prompt be accepted
                        // after the mode reboot.
                        executeProgram(sendModeReboot);
                    }
                    else
                    {
                        errorEnd(VTMainScenarioMessage.UnSupportedVersionMessage,
                                VTMainScenarioMessage.UnSupportedVersionTitle);
                        return;
                    }
                }
                catch (Exception e)
                {
                    _log.fatal("Error: ", e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                    return;
                }
            }
        }


        /// <summary>
        /// verコマンド送信後の受信判定処理
        /// </summary>
        private void analysisGetVersionReceived(String result)
        {
            // Accepts only replies with the version banner. An empty reply is ignored, and
            // anything else is a format error. It is also reached from analysisBinaryDataReceived
            // once an update result has been seen.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("analysisGetVersionReceived() start. step:<" + _step + ">");
                if (result == "")
                    return;
                //ver結果受信の場合
                if (result.Contains("=== Version Information ==="))
                {
                    //updateの受診中(BinaryData送信終了後)はupdateの受信をしたいため、フラグを戻す。
                    if (_update_receive)
                    {
                        // Clearing the flag here means the next binary-phase reply is parsed as
                        // update output again rather than as ver output.
                        _update_receive = false;
                    }
                    receiveMachineVersion(result);
                    return;
                }
                errorEnd(VTMainScenarioMessage.VerAckReceiveFormatErrorMessage,
                    VTMainScenarioMessage.VerAckReceiveFormatErrorTitle);
            }
        }

        #endregion

        #region アップデート処理

        /// <summary>
        /// レンズVerアップデートの開始通知メッセージ+OKcancel
        /// </summary>
        /// <param name="obj">シリアル通信モジュールで処理呼出し先に受け渡すための引数パラメタ型の口だけ存在する。
        /// 中身は通常存在しない。
        /// </param>
        private void startLensVerUpdate(object state)
        {
            // Shows the confirmation screen for the lens update with one file to send. The figure
            // passed into the StartVersionUpText message comes from the chosen binary's size. OK
            // continues in okButtonClick under ExecuteCheck, and Cancel asks for confirmation
            // through cancelButtonClick.
            using (VTLogManager.getMethodLogger(_log))
            {
                // A lens update always sends exactly one file, so the file progress total is fixed
                // at 1.
                _max_count = 1;
                progressStep(new VTProgressEventArgs(_max_count, VTProgressType.FileInitialize));

                // The size is divided by 1,600,000 with integer division and rounded up to a
                // multiple of 5. Example: 9,000,000 gives 5, which stays 5; 2,000,000 gives 1,
                // which becomes 5.
                int total = _pack.allBinarySize(_sendIndex);
                total = total / (1000 * 100 * 16);
                int num5 = total % 5;
                if (num5 != 0)
                {
                    total = total + (5 - num5);
                }
                // Only values under 1,600,000 reach zero, e.g. 1,000,000 gives 0, which is raised
                // to 1.
                if (total == 0) 
                {
                    total = 1;
                }

                _asyncWait.WaitOne();
                progressStep(new VTProgressEventArgs(
                    String.Format(VTMessageManager.getMessage(VTMainScenarioMessage.StartVersionUpText), total),
                    VTStepProgressType.ExecuteCheck,
                    VTStepButtons.OKCancel,
                    VTMessageManager.getMessage(VTMainScenarioMessage.StartVersionUpOKButton),
                    VTMessageManager.getMessage(VTMainScenarioMessage.StartVersionUpStopButton),
                    this._machineInfo));
            }
        }

        /// <summary>
        /// アップデート開始処理 （タイマスレッド呼出し）
        /// </summary>
        /// <param name="obj">シリアル通信モジュールで処理呼出し先に受け渡すための引数パラメタ型の口だけ存在する。
        /// 中身は通常存在しない。
        /// </param>
        private void startUpdate(object obj)
        {
            // Prepares the multi-file confirmation. On a normal session it works out how many
            // files remain from _sendIndex, which binaryPackageCheckInitialize took from
            // updateBinaryIndex, and resets file progress to that count. On a reboot session the
            // count is left as it is. The figure shown uses the same rounding as
            // startLensVerUpdate but has no minimum of 1, so a package smaller than 1,600,000
            // shows 0.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("startUpdate() start. step:<" + _step + ">");
                // バージョンチェック

                int machine_updateVer;
                try
                {
                    // The parsed revision is used only as a format check here; a failure is logged
                    // and reported.
                    machine_updateVer = Int32.Parse(_versions[1],
                        System.Globalization.NumberStyles.Integer);
                }
                catch (Exception e)
                {
                    _log.fatal("error: ", e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                }
                if (!this._isReboot)
                {

                    // _sendIndex equal to the package count means no entry is newer than the
                    // device, so the connection is closed and the update is reported as
                    // unnecessary.
                    if (_pack.count == _sendIndex)
                    {
                        _serial.close();
                        _serial.receiveHandler -= receiveCallback;
                        _serial.Dispose();
                        _serial = null;
                        _step = VTCommunicateProgressStep.Unnecessary;
                        _reConnect = true;
                        progressStep(new VTProgressEventArgs(
                            VTMessageManager.getMessage(
                                VTMainScenarioMessage.VersionUpUnnecessaryText),
                            VTStepProgressType.NonStepUp,
                            VTStepButtons.Cancel,
                            null,
                            VTMessageManager.getMessage(
                                VTMainScenarioMessage.VersionUpUnnecessaryStopButton),
                            this._machineInfo));
                        return;
                    }
                    else if (0 <= this._sendIndex)
                    {
                        // Example: a package of 3 entries with _sendIndex 1 gives _max_count 2,
                        // the count checkFinishedUpdate compares with _send_count.
                        _max_count = _pack.count - _sendIndex;
                    }
                    else
                    {
                        errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                            VTGUIMessage.ApplicationExceptionTitle);
                        return;
                    }
                    progressStep(new VTProgressEventArgs(_max_count, VTProgressType.FileInitialize));
                }

                // Sizes the entries from _sendIndex on, the same call startLensVerUpdate makes.
                int total = _pack.allBinarySize(_sendIndex);
                total = total / (1000 * 100 * 16);
                int num5 = total % 5;
                if (num5 != 0)
                {
                    total = total + (5 - num5);
                }

                _asyncWait.WaitOne();
                progressStep(new VTProgressEventArgs(
                    String.Format(VTMessageManager.getMessage(VTMainScenarioMessage.StartVersionUpText), total),
                    VTStepProgressType.ExecuteCheck,
                    VTStepButtons.OKCancel,
                    VTMessageManager.getMessage(VTMainScenarioMessage.StartVersionUpOKButton),
                    VTMessageManager.getMessage(VTMainScenarioMessage.StartVersionUpStopButton),
                    this._machineInfo));
            }
        }

        /// <summary>
        /// バイナリファイル情報初期化
        /// </summary>
        /// <param name="obj">シリアル通信モジュールで処理呼出し先に受け渡すための引数パラメタ型の口だけ存在する。
        /// 中身は通常存在しない。
        /// </param>
        private void binaryPackageCheckInitialize(object state)
        {
            // Loads and validates the package, then moves to SendUpdate. On a normal session the
            // starting index comes from updateBinaryIndex with the device revision, and the
            // confirmation screen follows. On a reboot session the index is kept and the next
            // binary is decrypted straight away through checkNecessityBinaryFile.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("binaryPackageCheckInitialize() start. step:<" + _step + ">");

                try
                {
                    this._pack = VTPackageControlManager.createPackageInfo();
                }
                catch (VTPackageInfoException)
                {
                    _log.fatal("Because abnormality is found in the binary package, it discontinues it.");
                    this._pack = null;
                    errorEnd(VTMainScenarioMessage.BinaryPackageErrorMessage,
                            VTMainScenarioMessage.BinaryPackageErrorTitle);
                    return;
                }

                // 必要事項の確認
                if (checkPackageInfo(this._pack.initialize))
                {
                    // 更新処理　必要バイナリ選択処理へ移行
                    _asyncWait.WaitOne();
                    _step = VTCommunicateProgressStep.SendUpdate;
                    // リブート時の処理ではないなら、初期化処理を走らせる
                    if (!this._isReboot)
                    {
                        // The revision string from the ver reply decides which package entry
                        // starts the update.
                        _sendIndex = _pack.updateBinaryIndex(_versions[1]);
                        executeProgram(startUpdateStart);
                    }
                    // リブート時の処理なら、直接ファイル選択処理を移行する
                    else
                    {
                        // On a reboot session the progress screen replaces the confirmation, so no
                        // OK is needed to continue.
                        progressStep(new VTProgressEventArgs(
                                VTMessageManager.getMessage(VTMainScenarioMessage.ExecuteUpdateText),
                                VTStepProgressType.ExecuteUpdate,
                                VTStepButtons.NoButtons,
                                null,
                                null));
                        _asyncWait.WaitOne();
                        executeProgram(checkNecessityBinaryFileStart);
                    }
                }
            }
        }

        /// <summary>
        /// バイナリファイル情報照合処理
        /// </summary>
        /// <param name="packResult">パッケージの初期化結果</param>
        private bool checkPackageInfo(VTPackageErrorType packResult)
        {
            // Returns true only for NoError. A missing package and an unreadable package have
            // their own dialogs, and every other code shows the generic application error. Callers
            // rely on the dialog having been shown when false comes back, and simply stop.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("checkPackageInfo() start. step:<" + _step + ">");
                bool resultflag = true;
                if (packResult != VTPackageErrorType.NoError)
                {
                    resultflag = false;
                    switch (packResult)
                    {
                        case VTPackageErrorType.EncryptoPackageNotFound:
                            _log.fatal("package not found.");
                            errorEnd(VTMainScenarioMessage.EncryptBinaryPackegeNotFoundMessage,
                                VTMainScenarioMessage.EncryptBinaryPackegeNotFoundTitle);
                            break;
                        case VTPackageErrorType.EncryptoPackageNotRead:
                            _log.fatal("package can not read.");
                            errorEnd(VTMainScenarioMessage.EncryptBinaryPackegeNotReadMessage,
                                VTMainScenarioMessage.EncryptBinaryPackegeNotReadTitle);
                            break;
                        default:
                            _log.fatal("The error outside assumption concerning the binary package occurred.");
                            errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                                VTGUIMessage.ApplicationExceptionTitle);
                            break;
                    }
                    resultflag = false;
                }

                return resultflag;
            }
        }

        /// <summary>
        /// 必要バイナリ確認処理 （タイマスレッド呼出し）
        /// </summary>
        /// <param name="obj">シリアル通信モジュールで処理呼出し先に受け渡すための引数パラメタ型の口だけ存在する。
        /// 中身は通常存在しない。
        /// </param>
        private void checkNecessityBinaryFile(object obj)
        {
            // Decrypts the binary at _sendIndex into _binary, resets the data progress bar, and on
            // success schedules updateProgress, which sends the update command. It runs after the
            // user confirms a normal update and after a device reboot caused by a write error.
            // Because _sendIndex advances only on a successful result, the reboot path sends the
            // same entry again from its start.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("checkNecessityBinaryFile() start. step:<" + _step + ">");
                bool errFlg = false;
                // The bar is set to 1 of 1000 rather than 0, so it starts from a non-empty state
                // before any data is sent.
                progressStep(new VTProgressEventArgs(1, 1000, VTProgressType.DataProgress));
                _asyncWait.WaitOne();

                try
                {
                    // _binary is replaced here, and sendBinaryData reads its data later.
                    _binary = _pack.getBinary(_sendIndex);
                    if (_binary == null)
                    {
                        _log.fatal("BinaryPackege Get Fault");
                        errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                        return;
                    }
                }
                catch (VTPackageInfoException e)
                {
                    errFlg = true;
                    _log.fatal(e.Message);
                    switch (e.type)
                    {
                        case VTPackageErrorType.DecompressError:
                            _log.fatal("BinaryPackege Decompress Fault", e);
                            errorEnd(VTMainScenarioMessage.BinaryPackegeDecompressFaultMessage,
                                VTMainScenarioMessage.BinaryPackegeDecompressFaultTitle);
                            break;
                        case VTPackageErrorType.DecreptoError:
                            _log.fatal("Cannot Get DecryptKey", e);
                            errorEnd(VTMainScenarioMessage.CannotGetDecryptKeyMessage,
                                VTMainScenarioMessage.CannotGetDecryptKeyTitle);
                            break;
                        case VTPackageErrorType.SumCheckNoMatch:
                            _log.fatal("BinaryPackage SumCheck NoMatch", e);
                            errorEnd(VTMainScenarioMessage.BinaryPackageSumCheckNoMatchMessage,
                                VTMainScenarioMessage.BinaryPackageSumCheckNoMatchTitle);
                            break;
                        case VTPackageErrorType.SumCheckNotRead:
                            _log.fatal("BinaryPackage SumCheck Field NoRead", e);
                            errorEnd(VTMainScenarioMessage.BinaryPackageSumCheckFieldNoReadMessage,
                                VTMainScenarioMessage.BinaryPackageSumCheckFieldNoReadTitle);
                            break;
                        default:
                            _log.fatal("BinaryPackage Error", e);
                            //意図的な切断や認識不能を含むがルートへ移譲。
                            errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                            break;
                    }
                }
                catch (Exception e)
                {
                    errFlg = true;
                    _log.fatal("BinaryPackege Get Fault. Exception: ", e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                }
                if (errFlg)
                {
                    _log.debug("It ends because there is an error in the package.");
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                            VTGUIMessage.ApplicationExceptionTitle);
                    return;
                }
                else
                {
                    _asyncWait.WaitOne();
                    // The update command's reply is routed by SendUpdate, which must be set before
                    // the command is scheduled.
                    _step = VTCommunicateProgressStep.SendUpdate;
                    executeProgram(updateProgressStart);
                }
            }
        }

        /// <summary>
        /// Ends a successful lens update two seconds after the 'update result = OK' reply. It
        /// closes and drops the connection, copies the update version text into the current-version
        /// slot so both columns agree, shows the success screen and sets Finish with _reConnect, so
        /// the next cable pull starts a new run. The counters and _sendIndex go back to zero for
        /// that run.
        /// </summary>
        private void finishLensVersionUpdate(object state)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("step:<" + _step + ">");

                _serial.close();
                _serial.receiveHandler -= receiveCallback;
                _serial.Dispose();
                _serial = null;
                _device = null;

                if (_step != VTCommunicateProgressStep.LastLensVersionCheckLensVer)
                {
                    _log.fatal("Step Error");
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                }

                // After this copy, both the current and the update columns show the version chosen
                // in checkLensVersion.
                _machineInfo[1] = _machineInfo[2];

                _asyncWait.WaitOne();
                progressStep(new VTProgressEventArgs(
                VTMessageManager.getMessage(
                    VTMainScenarioMessage.UpdateSuccessText),
                    VTStepProgressType.ExitUpdate,
                    VTStepButtons.Cancel,
                    null,
                    VTMessageManager.getMessage(VTMainScenarioMessage.UpdateSuccessStopButton),
                    this._machineInfo));
                // Finish, together with _reConnect, is what eventProc checks before calling
                // execute on the next cable event.
                _step = VTCommunicateProgressStep.Finish;
                _reConnect = true;
                _isReboot = false;
                _max_count = 0;
                _send_count = 0;
                _sendIndex = 0;
            }
        }

        /// <summary>
        /// アップデート完了確認処理（タイマスレッド）
        /// </summary>
        /// <param name="obj">シリアル通信モジュールで処理呼出し先に受け渡すための引数パラメタ型の口だけ存在する。
        /// 中身は通常存在しない。
        /// </param>
        private void checkFinishedUpdate(object obj)
        {
            // Decides, after the ver reply that follows a file transfer, whether every planned
            // file has been sent. Equal counts mean success: the current-version slot gets the
            // version and revision, and Finish is entered. Fewer sent than planned goes back
            // through continueUpdateInitialize to the user-driven reboot for the next file. More
            // sent than planned is an application error.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("checkFinishedUpdate() start. step:<" + _step + ">");

                _serial.close();
                _serial.receiveHandler -= receiveCallback;
                _serial.Dispose();
                _serial = null;
                _device = null;

                if (_step != VTCommunicateProgressStep.SendBinaryData)
                {
                    _log.fatal("Step Error");
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                }

                // Example: _max_count 2 and _send_count 1 continues with another session; 2 and 2
                // finishes.
                if (_max_count == _send_count)
                {
                    this._machineInfo[1] =
                            string.Format("{0} ({1:0000})",
                                            this._versions[0],
                                            this._versions[1]);

                    _asyncWait.WaitOne();
                    progressStep(new VTProgressEventArgs(
                    VTMessageManager.getMessage(
                        VTMainScenarioMessage.UpdateSuccessText),
                        VTStepProgressType.ExitUpdate,
                        VTStepButtons.Cancel,
                        null,
                        VTMessageManager.getMessage(VTMainScenarioMessage.UpdateSuccessStopButton),
                        this._machineInfo));
                    _step = VTCommunicateProgressStep.Finish;
                    _reConnect = true;
                    _isReboot = false;
                    _max_count = 0;
                    _send_count = 0;
                    _sendIndex = 0;
                }
                else if (_max_count > _send_count)
                {
                    // The gate wait lets a dialog hold the next session before the reboot screen
                    // is shown.
                    _asyncWait.WaitOne();
                    executeProgram(continueUpdateInitializeStart);
                }
                else
                {
                    // Reached only when more files were counted than planned.
                    _log.fatal("Update Count Error");
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                        VTGUIMessage.ApplicationExceptionTitle);
                }
            }
        }

        /// <summary>
        /// アップデートコマンド送信後の受信判定処理
        /// </summary>
        private void analysisGetUpdateReceived(string result)
        {
            // After the update command, the device asks for the binary with a fixed sentence.
            // Seeing it moves the step to SendBinaryData, clears _isBinarySendEnd and starts the
            // transfer. An empty reply is ignored, and any other text is treated as an unexpected
            // message.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("analysisGetUpdateReceived() start. step:<" + _step + ">");
                if (result == "")
                    return;
                //update結果受信の場合
                //sample： Please transmit the binary packing file.
                if (result.Contains("Please transmit the binary packing file"))
                {
                    // The gate wait comes before the step changes, so a pending dialog holds the
                    // transfer before it begins.
                    _asyncWait.WaitOne();
                    //Step変更
                    _step = VTCommunicateProgressStep.SendBinaryData;
                    // The loop in sendBinaryData runs only while this flag is false, so it must be
                    // cleared before the transfer is scheduled.
                    _isBinarySendEnd = false;
                    executeProgram(sendBinaryDataStart);
                    return;
                }
                analysisErrorReceived();
            }
        }

        /// <summary>
        /// バイナリファイル送信後の受信判定処理
        /// </summary>
        private void analysisBinaryDataReceived(string result)
        {
            // Handles raw replies during the transfer. Until the first update result arrives it
            // looks for four outcomes. 'update result = OK' counts the file and schedules
            // finishLensVersionUpdate. 'update result = NG' or a JTGVUP write error ends the run.
            // A display write, end or finish error triggers a device reboot and a resend. Each of
            // these sets _isBinarySendEnd so the send loop stops on its next pass. Any other text
            // is logged as a block acknowledgement.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("analysisBinaryDataReceived() start. step:<" + _step + ">");
                if (!_update_receive)
                {
                    // The OK result stops the 300-second block wait, since the device has
                    // answered.
                    if(result.Contains("update result = OK")){
                        timerStop(TimerType.CommTimer);
                        _log.info("SendBinaryReceive: " + result);
                        _log.debug("update ResultOK receive.");
                        //一番最初のupdate未受診フラグ
                        this._isBinarySendEnd = true;
                        // Both counters advance together: _send_count feeds the file progress and
                        // checkFinishedUpdate, and _sendIndex points past the file just sent.
                        this._send_count = _send_count + 1;
                        _sendIndex = _sendIndex + 1;
                        this._update_receive = true;
                        _rebootCommandCount = 0;

                        _asyncWait.WaitOne();
                        progressStep(new VTProgressEventArgs(this._send_count, this._max_count, VTProgressType.FileProgress));
                        _asyncWait.WaitOne();
                        // This step makes analysisCallback send any further reply to the lens
                        // parser, and makes finishLensVersionUpdate accept the call.
                        _step = VTCommunicateProgressStep.LastLensVersionCheckLensVer;

                        // Scheduled two seconds later rather than run inline, so this receive call
                        // returns first.
                        timerStart(finishLensVersionUpdate,
                            2000,
                            VTStepProgressType.ExecuteUpdate);
                        return;
                    }
                    // NG ends the run at once, with no reboot attempt.
                    if(result.Contains("update result = NG")){
                        timerStop(TimerType.CommTimer);
                        _log.info("SendBinaryReceive: " + result);
                        _log.debug("update ResultNG receive.");
                        //一番最初のupdate未受診フラグ
                        this._isBinarySendEnd = true;
                        errorEnd(VTMainScenarioMessage.BinaryReceiveErrorMessage,
                            VTMainScenarioMessage.BinaryReceiveErrorTitle);
                        return;
                    }

                    // These three texts lead to the reboot-and-resend path; any other error text
                    // falls through to the checks below.
                    if (result.Contains("DISPLAY_COMM_WriteROM error :") ||
                        result.Contains("DISPLAY EndUpdate error :") ||
                        result.Contains("Update Finish error type:"))
                    {
                        _isBinarySendEnd = true;
                        // Waits for sendBinaryData to leave its loop and set _isEndLoop before
                        // acting, so no block is being written when the reboot command goes out.
                        while (!_isEndLoop)
                        {
                            Thread.Sleep(1);
                        }
                        timerStop(TimerType.CommTimer);
                        //Update Finish error type: ff
                        if (_rebootCommandCount > 1)
                        {
                            // Worked count: the first error sees 0 and reboots, and reboot raises
                            // the count to 1. A second error sees 1 and reboots again, raising it
                            // to 2. A third sees 2 and ends with TergetUpdateError. An OK result
                            // in between resets the count to 0.
                            errorEnd(VTMainScenarioMessage.TergetUpdateErrorMessage,
                                VTMainScenarioMessage.TergetUpdateErrorTitle);
                        }
                        else
                        {
                            //リブートを行う
                            _step = VTCommunicateProgressStep.SendReboot;
                            // SendReboot routes the reconnect reply to the resend branch of
                            // analysisCallback and selects the reboot messages in errorCallback
                            // and timeout.
                            timerStart(
                                reboot,
                                100,
                                VTStepProgressType.ExecuteUpdate);
                        }

                        return;
                    }
                    else if (result.Contains("JTGVUP_WriteROM error"))
                    {
                        // This write error ends the run at once, with no reboot attempt.
                        timerStop(TimerType.CommTimer);
                        _isBinarySendEnd = true;
                        errorEnd(VTMainScenarioMessage.UpgradeFaultReceiveErrorMessage,
                            VTMainScenarioMessage.UpgradeFaultReceiveErrorTitle);
                        return;
                    }
                    else
                    {
                        // チャンク送信後のメインボード送信確定待ち
                        _log.info("SendBinaryReceive: " + result);
                    }
                }
                else
                {
                    // Once a result has been seen, further replies in this step are handled as ver
                    // output; analysisGetVersionReceived clears _update_receive when the version
                    // banner arrives.
                    _asyncWait.WaitOne();
                    analysisGetVersionReceived(replaceResponse(result));
                }
            }
        }

        /// <summary>
        /// 想定エラー発生受信時処理
        /// </summary>
        private void analysisErrorReceived()
        {
            // Single exit for replies or waits that do not fit the current step. It is used by
            // analysisGetUpdateReceived and by timeout for the reboot and device re-acquire
            // phases.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("analysisErrorReceived() start. step:<" + _step + ">");
                _log.info("Data outside assumption was received from the connected equipment.");
                errorEnd(
                    VTMainScenarioMessage.ReceivedUnexpectedMessageMessage,
                    VTMainScenarioMessage.ReceivedUnexpectedMessageTitle);
            }
        }

        /// <summary>
        /// アップデートプログレスバー初期化処理 （タイマスレッド呼出し）
        /// </summary>
        /// <param name="obj">シリアル通信モジュールで処理呼出し先に受け渡すための引数パラメタ型の口だけ存在する。
        /// 中身は通常存在しない。
        /// </param>
        private void updateProgress(object obj)
        {
            // Sends the update command and arms TIMER_TIMEOUT under ExecuteUpdate, so a device
            // that never asks for the binary ends with UpdateAckReceiveTimeout. _updateFlg is
            // raised before the write so that, during SendUpdate, eventProc sends an arrival to
            // eventDeviceRemoved's re-acquire path instead of failing. The flag is lowered again
            // if the write fails.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("updateProgress() start. step:<" + _step + ">");
                this._sendData = "update";

                progressStep(new VTProgressEventArgs(1, 1000, VTProgressType.DataProgress));
                try
                {
                    // _updateFlg is cleared only in the failure branch below; initialize does not
                    // reset it.
                    this._updateFlg = true;
                    System.Threading.Thread.Sleep(1);
                    timerStart(TIMER_TIMEOUT, VTStepProgressType.ExecuteUpdate);
                    // 送信が失敗した時
                    if (!this._serial.send(this._sendData))
                    {
                        _log.fatal("It failed in the transmission of the update command.");
                        timerStop(TimerType.CommTimer);
                        this._updateFlg = false;
                        //このsleepは受信を能動的に取行くなら不要だった。　必要なのか、必要でないのかは、不明。不安なので。
                        System.Threading.Thread.Sleep(1);
                        errorEnd(VTMainScenarioMessage.UpdateSendFaultMessage,
                            VTMainScenarioMessage.UpdateSendFaultTitle);
                        return;
                    }
                }
                catch (TimeoutException e)
                {
                    _log.info("When the update command was transmitted, the time-out was generated.", e);
                    errorEnd(VTMainScenarioMessage.UpdateSendTimeoutMessage,
                        VTMainScenarioMessage.UpdateSendTimeoutTitle);
                    return;
                }
                catch (Exception e)
                {
                    _log.fatal("The error occurred when the update command was transmitted.", e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                        VTGUIMessage.ApplicationExceptionTitle);
                    return;
                }
                _asyncWait.WaitOne();
            }
        }

        /// <summary>
        /// バイナリファイル送信処理 （タイマスレッド呼出し）
        /// </summary>
        /// <param name="obj">シリアル通信モジュールで処理呼出し先に受け渡すための引数パラメタ型の口だけ存在する。
        /// 中身は通常存在しない。
        /// </param>
        private void sendBinaryData(object obj)
        {
            // Sends _binary.data to the device in 512-byte blocks inside this one callback. Before
            // each block the communication wait is restarted at 300 seconds, so the limit applies
            // to each block, not to the whole file. The loop ends when the data runs out, when a
            // reply handler sets _isBinarySendEnd, or when a send fails. _isEndLoop is set on
            // every exit so the reboot branch of analysisBinaryDataReceived can continue.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("sendBinaryData() start. step:<" + _step + ">");
                try
                {
                    int binarySendCount = 0;
                    double progressPercentage = 0;
                    // The stream wraps the decrypted bytes chosen by checkLensVersion or
                    // checkNecessityBinaryFile, and the using block closes it on every exit.
                    MemoryStream readStream = new MemoryStream(this._binary.data);
                    _asyncWait.WaitOne();
                    using (readStream)
                    {
                        int result = 0;
                        byte[] sendBuffer = new byte[512];
                        this._isEndLoop = false;
                        _log.info("sendBinary roop start");
                        // _isBinarySendEnd is set from receiveCallback while this loop runs, which
                        // is how a result or error reply stops the transfer between blocks.
                        while (_isBinarySendEnd == false)
                        {
                            _asyncWait.WaitOne();

                            // Ends the run if the count of bytes sent is past the file length
                            // while the controller reports it is not in update mode.
                            if (!_serial.isUpdateMode && (binarySendCount > readStream.Length))
                            {
                                errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                                    VTGUIMessage.ApplicationExceptionTitle);
                                break;
                            }
                            _asyncWait.WaitOne();
                            // Read returns 0 only once the stream is exhausted, which leads to the
                            // completion branch.
                            if ((result = readStream.Read(sendBuffer, 0, sendBuffer.Length)) > 0)
                            {
                                // 最後の半端なブロックは前回の残りを送らず0で埋める
                                Array.Clear(sendBuffer, result, sendBuffer.Length - result);
                                //最初しかはいらないが、スレッド間でのアクセスを保護出来ないので、毎回止める・はじめる。
                                timerStop(TimerType.CommTimer);
                                // Stopping and starting the wait for every block makes the
                                // 300-second limit apply to each block.
                                timerStart(300 * 1000,
                                    VTStepProgressType.ExecuteUpdate);
                                // 送信が失敗した時
                                if (!this._serial.binarySend(sendBuffer))
                                {
                                    _log.fatal("It failed in the transmission of the binary data.");
                                    _isEndLoop = true;
                                    errorEnd(VTMainScenarioMessage.UpdateSendFaultMessage,
                                        VTMainScenarioMessage.UpdateSendFaultTitle);
                                    return;
                                }
                                _asyncWait.WaitOne();
                                //送信済みバイト数
                                binarySendCount += result;
                                //何％送信したか?--> byte / 全体のbyte * 100で、100倍する
                                progressPercentage =
                                    ((double)binarySendCount / (double)readStream.Length) * 100;
                                // Example: a 1,300-byte file goes out as 512, 512 and 276 bytes,
                                // the last block padded with 236 zeros to a full 512. The logged
                                // percentages are 39.38, 78.77 and 100.00. The device is always
                                // given whole 512-byte buffers.
                                _log.debug(string.Format("SendData: {0, 6}% ({1}/{2})", progressPercentage.ToString("F"), binarySendCount, readStream.Length));
                                // 0.1% 以下ではUIのプログレスバー状態を更新しない
                                if (0.1 <= progressPercentage)
                                {
                                    progressStep(new VTProgressEventArgs(
                                    binarySendCount,
                                    (int)readStream.Length,
                                    VTProgressType.DataProgress));
                                }
                            }
                            else
                            {
                                // Data exhausted: the 300-second wait is armed once more to cover
                                // the device's final answer, which arrives in
                                // analysisBinaryDataReceived.
                                _log.info("**** Binary send complited. ****");
                                timerStop(TimerType.CommTimer);
                                timerStart(300 * 1000,
                                    VTStepProgressType.ExecuteUpdate);
                                break;
                            }
                        }
                        // Set after every loop exit, including a stop requested by a reply, so the
                        // display-error branch can stop waiting.
                        _isEndLoop = true;
                        sendBuffer.Initialize();
                        sendBuffer = new byte[512];
                        _log.info("sendBinary roop end");
                    }
                    //送信完了
                }
                catch (TimeoutException e)
                {
                    _log.fatal("The time-out error occurred when the binary data was transmitted.");
                    _log.fatal("TimeOut-Description", e); 
                    _isEndLoop = true;
                    errorEnd(VTMainScenarioMessage.BinarySendTimeoutMessage,
                        VTMainScenarioMessage.BinarySendTimeoutTitle);
                }
                catch (Exception e)
                {
                    _log.fatal("The error occurred when the binary data was transmitted.", e);
                    _isEndLoop = true;
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                        VTGUIMessage.ApplicationExceptionTitle);
                }
            }
        }

        /// <summary>
        /// リブート継続の初期化処理
        /// </summary>
        /// <param name="obj">シリアル通信モジュールで処理呼出し先に受け渡すための引数パラメタ型の口だけ存在する。
        /// 中身は通常存在しない。
        /// </param>
        private void continueUpdateInitialize(object obj)
        {
            // Ends the first half of an update. It clears the per-session flags, records the
            // current version with the lens number, sets UpdateReboot and shows the reboot screen
            // with no buttons. The device must then be unplugged: eventProc sees a removal with no
            // device left, moves to UpdateRebootNextSession and, through enableRebootStart, offers
            // the OK that restarts without reinitializing.
            using (VTLogManager.getMethodLogger(_log))
            {
                try
                {
                    _log.debug("continueUpdateInitialize() start. step:<" + _step + ">");
                    this._usbPlural = false;
                    this._isReboot = false;
                    this._update_receive = false;
                    this._isUpdateReboot = false;

                    // The current-version slot is rebuilt from the four lens digits collected
                    // earlier, e.g. '0045' gives Lens:0045.
                    this._machineInfo[1] = string.Format("{0} ({1:0000}) Lens:{2:0000}",
                                                this._versions[0],
                                                this._versions[1],
                                                Convert.ToInt32(_lensVersionString.ToString()));

                    // UpdateReboot tells checkUSBConnectInitialize to keep the session data, and
                    // tells eventProc to react to the next removal.
                    _step = VTCommunicateProgressStep.UpdateReboot;
                    progressStep(new VTProgressEventArgs(
                        VTMessageManager.getMessage(VTMainScenarioMessage.RebootConnectedMachineryText),
                        VTStepProgressType.RebootConnection,
                        VTStepButtons.NoButtons,
                        null,
                        null,
                        this._machineInfo));
                }
                catch (Exception e)
                {
                    _log.fatal("Error: ", e);
                    errorEnd(VTGUIMessage.ApplicationExceptionMessage, VTGUIMessage.ApplicationExceptionTitle);
                }
            }
        }
        #endregion

        #region 受信解析部
        /// <summary>
        /// エラー発生有無確認メソッド
        /// </summary>
        /// <param name="e">処理過程で送受信した際の各データが格納されている構造体</param>
        /// <returns>正常:true <br>異常:false</returns>
        private bool errorCallback(VTReceiveEventArgs e)
        {
            // Screens the receive result before any parsing. Success returns true. A read timeout
            // returns false without a dialog, leaving the step's communication wait to report it.
            // Three target-side errors show the generic application error. Every other failure
            // code picks a message from the current step, and None shows nothing. In all
            // non-success cases receiveCallback skips analysis.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("errorCallback() start. step:<" + _step + ">");
                if (e.result != ReceiveResult.success) 
                {
                    _log.info("Abnormality occurred by the communication.: " + e);
                    switch (e.result)
                    {
                        case ReceiveResult.tergetErrorSend:
                            errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                            VTGUIMessage.ApplicationExceptionTitle);
                            break;

                        case ReceiveResult.tergetSendFormatError:
                            errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                            VTGUIMessage.ApplicationExceptionTitle);
                            break;

                        case ReceiveResult.unexpectedError:
                            errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                            VTGUIMessage.ApplicationExceptionTitle);
                            break;

                        // 自分の内部でハンドリングする。
                        case ReceiveResult.readTimeout:
                            // Returning false here skips both the dialog and the parser, so only
                            // the running wait can end the step.
                            return false;

                        default:
                            switch (_step)
                            {
                                case VTCommunicateProgressStep.SendPassword:
                                    errorEnd(VTMainScenarioMessage.PasswordToNoMatchMessage,
                                        VTMainScenarioMessage.PasswordToNoMatchTitle);
                                    break;

                                case VTCommunicateProgressStep.SendBinaryData:
                                    errorEnd(VTMainScenarioMessage.BinaryReceiveTimeoutMessage,
                                        VTMainScenarioMessage.BinaryReceiveTimeoutTitle);
                                    break;

                                case VTCommunicateProgressStep.SendReadMachineName:
                                case VTCommunicateProgressStep.CheckMachineName:
                                    errorEnd(VTMainScenarioMessage.ReadmachinenameAckReceiveTimeoutMessage,
                                        VTMainScenarioMessage.ReadmachinenameAckReceiveTimeoutTitle);
                                    break;

                                case VTCommunicateProgressStep.SendSysstatus:
                                case VTCommunicateProgressStep.CheckDCIN:
                                    errorEnd(VTMainScenarioMessage.SysstatusAckReceiveTimeoutMessage,
                                        VTMainScenarioMessage.SysstatusAckReceiveTimeoutTitle);
                                    break;

                                case VTCommunicateProgressStep.SendUpdate:
                                case VTCommunicateProgressStep.SendReboot:
                                    errorEnd(VTMainScenarioMessage.UpdateSendTimeoutMessage,
                                        VTMainScenarioMessage.UpdateSendTimeoutTitle);
                                    break;

                                case VTCommunicateProgressStep.SendVer:
                                case VTCommunicateProgressStep.CheckVersion:
                                    errorEnd(VTMainScenarioMessage.VerAckReceiveTimeoutMessage,
                                        VTMainScenarioMessage.VerAckReceiveTimeoutTitle);
                                    break;

                                // None is the one step for which a failed receive ends with no
                                // message at all.
                                case VTCommunicateProgressStep.None:
                                    break;

                                case VTCommunicateProgressStep.CheckBinaryPackage:
                                case VTCommunicateProgressStep.UpdateRegetDevice:
                                case VTCommunicateProgressStep.UpdateReboot:
                                case VTCommunicateProgressStep.Finish:
                                case VTCommunicateProgressStep.Unnecessary:

                                default:
                                    errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                                        VTGUIMessage.ApplicationExceptionTitle);
                                    break;
                            }
                            break;
                    }
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// 解析メソッド
        /// </summary>
        /// <param name="e">処理過程で送受信した際の各データが格納されている構造体</param>
        /// <returns>正常:true <br>異常:false</returns>
        private bool analysisCallback(VTReceiveEventArgs e)
        {
            // Routes each successful reply to the parser for the current step. Most routes stop
            // the communication wait first, since a reply has arrived; SendBinaryData, SendReboot,
            // the mode-change steps and CheckSysStatus leave it to their handlers. Some parsers
            // get replaceResponse output and others the raw text. A reply in a step with no route
            // is accepted only if it reduces to an empty string; otherwise receiveCallback ends
            // the run with CommunicationFault.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("analysisCallback() start. step:<" + _step + ">");
                // 一応の正常値はtrueにしておく
                bool result = true;

                _log.info("Now Step <" + _step + ">");

                switch (this._step)
                {
                    case VTCommunicateProgressStep.SendPassword:
                        // The password reply is parsed raw, because checkPrompt and the prompt
                        // tests search for prompt texts that replaceResponse would remove.
                        timerStop(TimerType.CommTimer);
                        analysisPasswordReceived(e.responseMessage);
                        break;

                    case VTCommunicateProgressStep.ChangeSyscon:
                    case VTCommunicateProgressStep.LastLensVersionCheckPass:
                        timerStop(TimerType.CommTimer);
                        analysisPasswordReceived(e.responseMessage);
                        break;

                    case VTCommunicateProgressStep.SendSysstatus:
                        timerStop(TimerType.CommTimer);
                        // The i2cread reply has its prompt and line breaks removed before parsing.
                        analysisGetDCTypeReceived(replaceResponse(e.responseMessage));
                        break;

                    case VTCommunicateProgressStep.SendReadMachineName:
                        timerStop(TimerType.CommTimer);
                        analysisGetMachineNameReceived(replaceResponse(e.responseMessage));
                        break;

                    case VTCommunicateProgressStep.SendVer:
                        timerStop(TimerType.CommTimer);
                        analysisGetVersionReceived(replaceResponse(e.responseMessage));
                        break;

                    case VTCommunicateProgressStep.SendUpdate:
                    case VTCommunicateProgressStep.SendLensUpdate:
                        timerStop(TimerType.CommTimer);
                        analysisGetUpdateReceived(replaceResponse(e.responseMessage));
                        break;

                    case VTCommunicateProgressStep.SendBinaryData:
                        // Parsed raw and without stopping the wait; block acknowledgements must
                        // not cancel the per-block wait armed by sendBinaryData.
                        analysisBinaryDataReceived(e.responseMessage);
                        break;

                    case VTCommunicateProgressStep.SendReboot:
                        // After a reboot command the device reconnects through rebootCheckConnect
                        // and sendPasswordDelegate while the step stays SendReboot. A reply with
                        // the maintenance prompt that also contains the sent password text starts
                        // the resend of the current binary, once only: _isRebootStart blocks
                        // repeats until rebootCheckConnect clears it.
                        if (checkPrompt(e.responseMessage) &&
                            e.responseMessage.Contains("<MAINTENANCE_PASSWORD>") &&
                            _isRebootStart == false)
                        {
                            _isRebootStart = true;
                            timerStart(checkNecessityBinaryFileStart, 150, VTStepProgressType.ExecuteUpdate);
                        }
                        break;

                    case VTCommunicateProgressStep.ModeChanging:
                    case VTCommunicateProgressStep.LastLensVersionCheckModeChange:
                        // Both mode-change steps share one parser, which uses the step to choose
                        // between the first lens query and the final check.
                        analysisChangeTergetModeReceived(e.responseMessage);
                        break;

                    case VTCommunicateProgressStep.CheckSysStatus:
                        // analysisSysStatus stops the wait itself in each of its branches.
                        analysisSysStatus(e.responseMessage);
                        break;

                    case VTCommunicateProgressStep.LensVersionCheck:
                    case VTCommunicateProgressStep.LastLensVersionCheckLensVer:
                        timerStop(TimerType.CommTimer);
                        analysisLensVersionReceived(e.responseMessage);
                        break;

                    default:
                        // 例外的な頻度で取得するため、相槌検知で全て受取る都合上正規の処理であっても
                        // 「 > 」 のみ戻り値が無視され、呼出し元で空応答となる。
                        // そのため showmsg で本来処理を行うように登録しているのに解析処理が下記の状態になってする。
                        // STEPの移行がシナリオ制御モジュールの内部で実施されていないことの確認は行う。

                        // 完全な空の応答と、 showmsg の応答の場合には戻り値なしで終了しなければならない。
                        // ただ、実質どのタイミングでも予想していなかった受信した場合の後始末・動作としては有効。

                        // receive:[ ^msshow start-item " kyoro_svr eanbl 1" ^mepdrv cmd 361 1 stat 0 m" ]
                        string msg = replaceResponse(e.responseMessage);

                        // A reply that was only the maintenance prompt and line breaks reduces to
                        // an empty string and is accepted without comment.
                        if (msg != "")
                        {
                            _log.fatal(string.Concat("The reception was received by step that was not sure to be received <", _step, "> :[", msg, "]"));
                            timerStop(TimerType.CommTimer);
                            result = false;
                        }
                        break;
                }
                return result;
            }
        }

        /// <summary>
        /// 送受信データを精査用に整形する
        /// </summary>
        /// <param name="res">元のデータ</param>
        /// <returns>精査用に整形されたデータ</returns>
        private string replaceResponse(string res)
        {
            // Removes every occurrence of the maintenance prompt, then every CR and LF, logging
            // the prompt-free text between the two steps. Example: 'ver output\r\nMANTE:>' becomes
            // 'ver output'. Line structure is lost, so parsers that split lines, such as
            // analysisLensVersionReceived, are given raw text instead.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("replaceResponse() start. step:<" + _step + ">");

                // 相槌を削除する。
                string result = res.Replace(PROMPT_MANTE, "");
                _log.debug("===============Receive Data===============\r\n");
                _log.debug(result);
                _log.debug("==========================================\r\n");

                // LF is removed before CR; after both passes no line break of any kind is left.
                result = result.Replace("\n", "");
                result = result.Replace("\r", "");

                return result;
            }
        }
        #endregion

        #region receiveコールバック

        /// <summary>
        /// 受信をコールバックで引き受けるメソッド
        /// </summary>
        /// <param name="e">処理過程で送受信した際の各データが格納されている構造体</param>
        public void receiveCallback(VTReceiveEventArgs e)
        {
            // The method attached to the controller's receiveHandler while a connection is open. A
            // false from errorCallback means the failure has already been handled or left to the
            // wait. A false from analysisCallback means an unexpected reply, and the run ends with
            // CommunicationFault.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("receiveCallback() start. step:<" + _step + ">");
                if (errorCallback(e))
                {
                    //解析処理
                    if (!analysisCallback(e))
                    {
                        // Reached only when errorCallback passed the reply and analysisCallback
                        // refused it.
                        errorEnd(VTMainScenarioMessage.CommunicationFaultMessage,
                            VTMainScenarioMessage.CommunicationFaultTitle);
                    }
                }
            }
        }
        #endregion

        #region リブート処理
        /// <summary>
        /// リブート処理
        /// </summary>
        /// <param name="state">status是プロトコル固定上の規約なので、使用しない</param>
        private void reboot(object state)
        {
            // Counts the attempt, arms a 200-second wait under ExecuteUpdate, sends reboot and
            // closes the port with the handler detached. The controller object is kept, not
            // disposed, and sendPasswordDelegate reopens it later. Device polling starts after
            // REGET_TIMEOUT, 10 seconds. If the device never comes back, the 200-second wait fires
            // timeout in SendReboot, which reports an unexpected message.
            using (VTLogManager.getMethodLogger(_log))
            {
                _rebootCommandCount = _rebootCommandCount + 1;
                // The counter rises before the send, so a failed send still counts as an attempt.
                timerStart(200 * 1000, VTStepProgressType.ExecuteUpdate);
                // 送信が失敗した時
                if (!this._serial.send("reboot"))
                {
                    errorEnd(VTMainScenarioMessage.CommunicationFaultMessage,
                        VTMainScenarioMessage.CommunicationFaultTitle);
                    return;
                }
                // Close comes before detaching, so a reply arriving between the two still reaches
                // receiveCallback while the step is SendReboot.
                this._serial.close();
                this._serial.receiveHandler -= receiveCallback;
                GC.Collect();
                // Polling starts only after REGET_TIMEOUT, so a device that is still on the bus
                // before it resets is not taken for the rebooted one.
                timerStart(rebootCheckConnect, REGET_TIMEOUT, VTStepProgressType.ExecuteUpdate);
                return;
            }
        }

        /// <summary>
        /// リブート時の再接続処理
        /// </summary>
        /// <param name="state">stateは使わない</param>
        private void rebootCheckConnect(object state)
        {
            // Same polling pattern as modeRebootCheckConnect, checking every 200 ms for exactly
            // one device. It reuses the existing controller instead of creating one, and waits
            // REGET_TIMEOUT before sending the password. _isRebootStart is cleared so the
            // SendReboot route in analysisCallback can start the resend once more.
            using (VTLogManager.getMethodLogger(_log))
            {
                // デバイス接続を再確認する。
                int deviceNum = VTDeviceManager.searchTargetDevice();

                if (deviceNum == 1)
                {
                    timerStop(TimerType.CommTimer);
                    _device = VTDeviceManager.createDeviceInfo();

                    _isRebootStart = false;
                    this._passSendCount = 0;

                    // The password reply after this reboot arrives in SendReboot, not
                    // SendPassword, so it goes to the resend check in analysisCallback.
                    timerStart(sendPasswordDelegate, REGET_TIMEOUT, VTStepProgressType.SerialConnectCheck);
                }
                else
                {
                    timerStart(rebootCheckConnect, 200, VTStepProgressType.ExecuteUpdate);
                }
            }
        }

        #endregion

        #endregion

        #region コントロールプロパティ実装部

        /// <summary>
        /// Always true: this controller reports itself as the main scenario.
        /// </summary>
        public override bool isMain
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Reflects _isReboot, which OK on the reboot screen sets. It is cleared by okButtonClick
        /// on the confirmation screen, by continueUpdateInitialize, by a finished run and by
        /// initialize.
        /// </summary>
        public override bool isReboot
        {
            get
            {
                return this._isReboot;
            }
        }
        #endregion

        #region テンプレートメソッド

        /// <summary>
        /// 実行メソッド<br/>
        /// COMポート監視処理を開始する
        /// </summary>
        public override void execute()
        {
            // Begins a run, or restarts one after a cable pull or the reboot OK. Clearing
            // _reConnect means the restart from Finish or Unnecessary in eventProc happens once
            // for each finished run.
            using (VTLogManager.getMethodLogger(_log))
            {
                this._reConnect = false;
                executeProgram(checkUSBConnectInitialize);
            }
        }

        #region USB構成変更時処理
        /// <summary>
        /// USB構成変更時処理部
        /// </summary>
        /// <param name="obj">デバイスの変更情報が格納されている文字列</param>
        private void eventDeviceRemoved(object obj)
        {
            // Re-acquires the device after the update command, when it may drop off the bus and
            // come back. While the search does not find exactly one device, or the port cannot be
            // reopened, it switches once to UpdateRegetDevice with a REGET_TIMEOUT wait and
            // reschedules itself every 100 to 150 ms. The loop ends when the port opens and the
            // step returns to SendUpdate, or when the 10-second wait expires and timeout ends the
            // run, whose teardown clears _isRegetLoop. Exceptions are only logged.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("eventDeviceRemoved() start. step:<" + _step + ">");
                _asyncWait.WaitOne();

                try
                {
                    // A count of zero, several or -1 all count as not yet back.
                    if (VTDeviceManager.searchTargetDevice() != 1)
                    {
                        _log.info("It fails in the Device acquisition.");

                        // The step test makes the switch and the 10-second wait happen only on the
                        // first failed pass; later passes keep the original deadline.
                        if (_step != VTCommunicateProgressStep.UpdateRegetDevice)
                        {
                            timerStop(TimerType.CommTimer);
                            this._isRegetLoop = true;

                            _step = VTCommunicateProgressStep.UpdateRegetDevice;
                            timerStart(REGET_TIMEOUT, VTStepProgressType.ExecuteUpdate);
                        }
                        // The flag is cleared by errorEndProc and by the SendUpdate timeout,
                        // either of which stops the self-rescheduling.
                        if (this._isRegetLoop)
                        {
                            // ループ
                            timerStart(eventDeviceRemoved, 150, VTStepProgressType.ExecuteUpdate);
                        }
                        return;
                    }
                }
                catch (Exception e)
                {
                    _log.fatal("Error: ", e);
                }
                try
                {
                    //この右辺参照の値が変わっていると結果的にOpenできないことになる。
                    _device = VTDeviceManager.createDeviceInfo();

                    //Deviceからポート番号の差分が取れなければ、The port has changed.ならOpen不能。
                    if ((_device != null) && (_serial != null) && _serial.open(_device))
                    {
                        _log.info("It succeeded in the Device acquisition after the movement of the equipment comeback by the update command.");
                        //成功時は、コマンド送信のタイマー開始
                        timerStop(TimerType.CommTimer);
                        // Back in SendUpdate with a 300-second wait, so the device's request for
                        // the binary is parsed normally.
                        _step = VTCommunicateProgressStep.SendUpdate;
                        timerStart(300 * 1000, VTStepProgressType.ExecuteUpdate);
                    }
                    else
                    {
                        _log.info("It fails in the Device acquisition.");
                        if (_step != VTCommunicateProgressStep.UpdateRegetDevice)
                        {
                            timerStop(TimerType.CommTimer);
                            this._isRegetLoop = true;

                            _step = VTCommunicateProgressStep.UpdateRegetDevice;
                            timerStart(REGET_TIMEOUT, VTStepProgressType.ExecuteUpdate);
                        }
                        if (this._isRegetLoop)
                        {
                            // ループ
                            timerStart(eventDeviceRemoved, 100, VTStepProgressType.ExecuteUpdate);
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.fatal("Error: ", e);
                }
            }
        }

        /// <summary>
        /// Runs after the device has left the bus in UpdateReboot. The fixed 12-second sleep delays
        /// the OK on the reboot screen; pressing OK sets _isReboot and calls execute for the second
        /// session.
        /// </summary>
        private void enableRebootStart(object state)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                // The sleep blocks the thread executeProgram ran this on, not the polling timer.
                System.Threading.Thread.Sleep(12 * 1000);
                progressStep(new VTProgressEventArgs(
                    VTMessageManager.getMessage(VTMainScenarioMessage.RebootConnectedMachineryText),
                    VTStepProgressType.RebootConnection,
                    VTStepButtons.OK,
                    VTMessageManager.getMessage(VTMainScenarioMessage.RebootConnectedMachineryOkButton),
                    null,
                    this._machineInfo));
            }
        }
        /// <summary>
        /// USBのイベント処理部
        /// </summary>
        /// <param name="type">イベントタイプ</param>
        public override void eventProc(VTEventProcType type)
        {
            // Reacts to USB changes according to the current step. During USBConnectCheck,
            // removals, arrivals and node changes are only queued for the polling timer. In steps
            // waiting for a reply, losing the single device ends the run at once with that step's
            // timeout message rather than waiting for the timer. Finish and Unnecessary restart
            // the run when the device is gone and _reConnect is set, and UpdateReboot advances to
            // the next session on removal.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("eventProc() start. step:<" + this._step + ">" + "type:" + type);
                switch (type)
                {
                    // Removal events are checked by counting devices again, so a removal of some
                    // other device does not end a run that still sees exactly one target.
                    case VTEventProcType.DeviceRemove:
                        _log.debug("USB Removed Receive. this type is :" + this._step); 
                        switch (this._step)
                        {
                            case VTCommunicateProgressStep.USBConnectCheck:
                                deviceEventQueueing(type);
                                break;

                            case VTCommunicateProgressStep.SendPassword:
                                // A count other than 1 ends the run with the password-timeout
                                // message, the same one the PASS_TIMEOUT wait would show.
                                if (VTDeviceManager.searchTargetDevice() != 1)
                                {
                                    // パスワード待受タイムアウトコールバックと競合する可能性が非常に高い部分である。
                                    errorEnd(VTMainScenarioMessage.PasswordSendTimeoutMessage,
                                        VTMainScenarioMessage.PasswordSendTimeoutTitle);
                                }
                                break;

                            case VTCommunicateProgressStep.SendSysstatus:
                            case VTCommunicateProgressStep.CheckDCIN:
                                if (VTDeviceManager.searchTargetDevice() != 1)
                                {
                                    errorEnd(VTMainScenarioMessage.SysstatusAckReceiveTimeoutMessage,
                                        VTMainScenarioMessage.SysstatusAckReceiveTimeoutTitle);
                                }
                                break;

                            case VTCommunicateProgressStep.SendReadMachineName:
                            case VTCommunicateProgressStep.CheckMachineName:
                                if (VTDeviceManager.searchTargetDevice() != 1)
                                {
                                    // 受信タイムアウト待ちを行いながら処理をしている時は強制的に。
                                    errorEnd(VTMainScenarioMessage.ReadmachinenameAckReceiveTimeoutMessage,
                                        VTMainScenarioMessage.ReadmachinenameAckReceiveTimeoutTitle);
                                }
                                break;

                            case VTCommunicateProgressStep.CheckSysStatus:
                                if (VTDeviceManager.searchTargetDevice() != 1)
                                {
                                    // 受信タイムアウト待ちを行いながら処理をしている時
                                    errorEnd(VTMainScenarioMessage.CheckSysStatusDeviceErrorMessage,
                                        VTMainScenarioMessage.CheckSysStatusDeviceErrorTitle);
                                }
                                break;

                            case VTCommunicateProgressStep.SendLensUpdate:
                                if (VTDeviceManager.searchTargetDevice() != 1)
                                {
                                    // 受信タイムアウト待ちを行いながら処理をしている時は強制的に。
                                    errorEnd(VTMainScenarioMessage.UpdateAckReceiveTimeoutMessage,
                                        VTMainScenarioMessage.UpdateAckReceiveTimeoutTitle);
                                }
                                break;

                            case VTCommunicateProgressStep.SendUpdate:
                                // USBケーブル切断確認
                                if (false == this._updateFlg)
                                {
                                    _log.fatal("USB was cut before the update command was transmitted or the power supply was turned off. ");
                                    if (VTDeviceManager.searchTargetDevice() != 1)
                                    {
                                        errorEnd(VTMainScenarioMessage.UpdateAckReceiveTimeoutMessage,
                                            VTMainScenarioMessage.UpdateAckReceiveTimeoutTitle);
                                    }
                                }
                                break;

                            case VTCommunicateProgressStep.SendBinaryData:
                                // USBケーブル切断でタイムアウト
                                if (VTDeviceManager.searchTargetDevice() == 0)
                                {
                                    errorEnd(VTMainScenarioMessage.BinaryReceiveTimeoutMessage,
                                        VTMainScenarioMessage.BinaryReceiveTimeoutTitle);
                                }
                                break;

                            // 更新パッケージからの取得が行いたかったが、マンテでは応答が行えないため必要
                            case VTCommunicateProgressStep.SendVer:
                            case VTCommunicateProgressStep.CheckVersion:

                                if (VTDeviceManager.searchTargetDevice() != 1)
                                {
                                    errorEnd(VTMainScenarioMessage.VerAckReceiveTimeoutMessage,
                                        VTMainScenarioMessage.VerAckReceiveTimeoutTitle);
                                }
                                break;
                            
                            case VTCommunicateProgressStep.Finish:
                            case VTCommunicateProgressStep.Unnecessary:
                                // _reConnect is set only where a run finishes or finds no update,
                                // and execute clears it, so this restart happens once.
                                if (this._reConnect && VTDeviceManager.searchTargetDevice() == 0)
                                {
                                    // 更新が完了してなくてもUSBが抜けたらそのままシナリオ最初に戻る要望。
                                    execute();
                                }
                                break;

                            case VTCommunicateProgressStep.UpdateReboot:
                                // Only a bus with no target device advances the session; several
                                // devices leave the reboot screen as it is.
                                if (VTDeviceManager.searchTargetDevice() == 0)
                                {
                                    // Moving to UpdateRebootNextSession before scheduling makes
                                    // checkUSBConnectInitialize keep all session data when the
                                    // user later presses OK.
                                    _step = VTCommunicateProgressStep.UpdateRebootNextSession;
                                    executeProgram(enableRebootStart);
                                }
                                break;

                            // 上記内容。USBが抜けたらそのままシナリオ最初に戻る要望。
                            default:
                                break;
                        }
                        break;

                    // Arrivals are ignored in the steps listed first because in those steps the
                    // scenario either drives reconnection itself or waits for a reply on an open
                    // port.
                    case VTEventProcType.DeviceConnect:
                        _log.debug("USB Arrival Receive. this type is :" + this._step);
                        switch (this._step)
                        {
                            // Ignored here, because the through and lens replies arrive on the
                            // port that is already open.
                            case VTCommunicateProgressStep.ModeChanging:
                            case VTCommunicateProgressStep.LensVersionCheck:
                                //何もしない
                                break;

                            case VTCommunicateProgressStep.CheckMachineName:
                                //何もしない
                                break;

                            case VTCommunicateProgressStep.CheckBinaryPackage:
                                //何もしない
                                break;
  
                            case VTCommunicateProgressStep.UpdateRegetDevice:
                                //何もしない
                                break;

                            case VTCommunicateProgressStep.SendBinaryData:
                                //何もしない
                                break;

                            case VTCommunicateProgressStep.UpdateReboot:
                                //何もしない
                                break;

                            case VTCommunicateProgressStep.SendReboot:
                                //何もしない
                                break;

                            case VTCommunicateProgressStep.UpdateRebootNextSession:
                                //何もしない
                                break;

                            // The polling timer runs the driver and port checks for a new arrival.
                            case VTCommunicateProgressStep.USBConnectCheck:
                                deviceEventQueueing(type);
                                break;

                            case VTCommunicateProgressStep.SendPassword:
                                if (VTDeviceManager.searchTargetDevice() != 1)
                                {
                                    // パスワード待受タイムアウトコールバックと競合する可能性が非常に高い部分である。
                                    errorEnd(VTMainScenarioMessage.PasswordSendTimeoutMessage,
                                        VTMainScenarioMessage.PasswordSendTimeoutTitle);
                                }
                                break;

                            case VTCommunicateProgressStep.SendSysstatus:
                            case VTCommunicateProgressStep.CheckDCIN:
                                if (VTDeviceManager.searchTargetDevice() != 1)
                                {
                                    errorEnd(VTMainScenarioMessage.SysstatusAckReceiveTimeoutMessage,
                                        VTMainScenarioMessage.SysstatusAckReceiveTimeoutTitle);
                                }
                                break;

                            case VTCommunicateProgressStep.SendReadMachineName:
                                if (VTDeviceManager.searchTargetDevice() != 1)
                                {
                                    // 受信タイムアウト待ちを行いながら処理をしている時は強制的に。
                                    errorEnd(VTMainScenarioMessage.ReadmachinenameAckReceiveTimeoutMessage,
                                        VTMainScenarioMessage.ReadmachinenameAckReceiveTimeoutTitle);
                                }
                                break;

                            case VTCommunicateProgressStep.CheckSysStatus:
                                if (VTDeviceManager.searchTargetDevice() != 1)
                                {
                                    // 受信タイムアウト待ちを行いながら処理をしている時
                                    errorEnd(VTMainScenarioMessage.CheckSysStatusDeviceErrorMessage,
                                        VTMainScenarioMessage.CheckSysStatusDeviceErrorTitle);
                                }
                                break;

                            case VTCommunicateProgressStep.SendLensUpdate:
                                if (VTDeviceManager.searchTargetDevice() != 1)
                                {
                                    // 受信タイムアウト待ちを行いながら処理をしている時は強制的に。
                                    errorEnd(VTMainScenarioMessage.UpdateAckReceiveTimeoutMessage,
                                        VTMainScenarioMessage.UpdateAckReceiveTimeoutTitle);
                                }
                                break;

                            // Before the update command (_updateFlg false), a missing device is a
                            // send failure. After it, an arrival is handed to eventDeviceRemoved,
                            // which reopens the port or enters the re-acquire loop.
                            case VTCommunicateProgressStep.SendUpdate:
                                // Update送信直後にDeviceRemovedに入ってきている事もあるので、順番に気を付ける。
                                // USBケーブル切断確認
                                if (false == this._updateFlg)
                                {
                                    // 受信タイムアウト待ちを行いながら処理をしている時は強制的に。
                                    if (VTDeviceManager.searchTargetDevice() != 1)
                                    {
                                        errorEnd(VTMainScenarioMessage.UpdateSendFaultMessage,
                                            VTMainScenarioMessage.UpdateSendFaultTitle);
                                    }
                                }
                                else
                                {
                                    // 抜けたのと同じように扱う
                                    timerStart(eventDeviceRemoved, 100, VTStepProgressType.ExecuteUpdate);
                                }
                                break;

                            // 更新パッケージからの取得が行いたかったが、マンテでは応答が行えないため必要
                            case VTCommunicateProgressStep.SendVer:
                            case VTCommunicateProgressStep.CheckVersion:
                                if (VTDeviceManager.searchTargetDevice() != 1)
                                {
                                    errorEnd(VTMainScenarioMessage.VerAckReceiveTimeoutMessage,
                                        VTMainScenarioMessage.VerAckReceiveTimeoutTitle);
                                }
                                break;

                            case VTCommunicateProgressStep.Finish:
                            case VTCommunicateProgressStep.Unnecessary:
                                if (this._reConnect && VTDeviceManager.searchTargetDevice() == 0)
                                {
                                    // 更新が完了してなくてもUSBが抜けたらそのままシナリオ最初に戻る要望。
                                    execute();
                                }
                                break;

                            // 上記内容。USBが抜けたらそのままシナリオ最初に戻る要望。
                            default:
                                break;
                        }
                        break;

                    // Node changes are acted on only while the scenario waits for the USB
                    // connection.
                    case VTEventProcType.DeviceNodeChanged:
                        _log.debug("DeviceTree changed. this type is :" + this._step);
                        switch (this._step)
                        {
                            // USB接続時に関する実装しか行っていない。
                            case VTCommunicateProgressStep.USBConnectCheck:
                                deviceEventQueueing(type);
                                break;

                            // 間違い射しのすべてが、デバイスドライバの上げ下げを行う表現と経路を使うので、
                            // 複雑なイベントを発行してしまうため、
                            // 通常接続などでは、イベントで行う経路は実装してある。
                            // 何もしなくてもよいというわけではない。
                            default:
                                break;
                        }
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// 解放処理<br/>
        /// </summary>
        public override void Dispose()
        {
            // Closes and disposes the serial controller if one exists and stops the event polling
            // timer; after this no queued device event is processed.
            using (VTLogManager.getMethodLogger(_log))
            {
                if (_serial != null)
                {
                    _serial.close();
                    _serial.Dispose();
                    _serial = null;
                }
                _device = null;
                // The polling timer is the one resource created in the constructor and is released
                // only here.
                _deviceTimer.Dispose();
            }
        }

        #region ユーザ応答部アクション
        /// <summary>
        /// OK押下時の対応メソッド
        /// </summary>
        /// <param name="step">押下ボタンの所属Stepタイプ</param>
        public override void okButtonClick(VTStepProgressType type)
        {
            // Handles OK for the screen type that showed it. On the power prompt it repeats the
            // i2cread check if the step is CheckDCIN. On the confirmation screen it shows the
            // progress screen, clears _isReboot and starts either the update command, when the
            // step is SendLensUpdate, or the decryption of the next binary. On the reboot screen
            // it marks the reboot session and restarts through execute.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("okButtonClick() start. step:<" + _step + ">");
                _log.debug("okButtonClick");
                switch (type)
                {
                    // 電源ケーブル接続確認 ー＞ OK
                    // 電源が供給されていない。
                    case VTStepProgressType.ACTypeCheck:
                        // Any other step ignores the OK, so a late press after the step has moved
                        // on has no effect.
                        if (_step == VTCommunicateProgressStep.CheckDCIN)
                        {
                            _step = VTCommunicateProgressStep.SendSysstatus;
                            _asyncWait.WaitOne();
                            timerStart(sendi2creadCommandDelegate,
                                150,
                                VTStepProgressType.ACTypeCheck);
                        }
                        //～分で終わりますOK
                        break;

                    // ファイルサイズ表示を経てからのバイナリ送信への移行
                    case VTStepProgressType.ExecuteCheck:
                        _log.debug("OK was pushed by beginning the upgrade.");
                        _asyncWait.WaitOne();
                        progressStep(new VTProgressEventArgs(
                            VTMessageManager.getMessage(
                                VTMainScenarioMessage.ExecuteUpdateText),
                            VTStepProgressType.ExecuteUpdate,
                            VTStepButtons.NoButtons,
                            null,
                            null));
                        _asyncWait.WaitOne();
                        // Clearing _isReboot here means the next checkUSBConnects resets the file
                        // counter again.
                        _isReboot = false;
                        // if文作ったのは _step 判定じゃなくて、判定が不要なバージョン情報を持っているインスタンスにする。
                        if (_step == VTCommunicateProgressStep.SendLensUpdate)
                        {
                            progressStep(new VTProgressEventArgs(
                                VTMessageManager.getMessage(
                                    VTMainScenarioMessage.ExecuteUpdateText),
                                VTStepProgressType.ExecuteUpdate,
                                VTStepButtons.NoButtons,
                                null,
                                null));
                            // SendUpdate routes the device's request for the binary to
                            // analysisGetUpdateReceived.
                            _step = VTCommunicateProgressStep.SendUpdate;
                            executeProgram(updateProgressStart);
                        }
                        else
                        {
                            // For other steps, the binary at _sendIndex is decrypted first and the
                            // update command follows from checkNecessityBinaryFile.
                            timerStart(checkNecessityBinaryFileStart,
                                150,
                                VTStepProgressType.ExecuteUpdate);
                        }                        
                        break;

                    // リブート中。USBのマシンを接続してください。。。 ＞ OKボタン
                    // すでに、USBが接続されている場合はOKボタンを使って対応する要望があったので、.
                    case VTStepProgressType.RebootConnection:
                        _asyncWait.WaitOne();
                        // _isReboot makes checkUSBConnects keep the file count, and the step
                        // UpdateRebootNextSession makes checkUSBConnectInitialize skip initialize.
                        _isReboot = true;
                        _log.debug("Now Inner Step: " + _step);
                        execute();
                        break;
                }
            }
        }

        /// <summary>
        /// キャンセル押下時の対応メソッド
        /// </summary>
        /// <param name="step">押下ボタンの所属Stepタイプ</param>
        public override void cancelButtonClick(VTStepProgressType type)
        {
            // Closes the gate with _asyncWait.Reset before asking for confirmation, so every step
            // that reaches a WaitOne stops until messageResult opens it again. The question
            // depends on the screen type. While a dialog is already open, or the gate is already
            // held after an error, presses are ignored.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("Cancel was pushed by beginning the upgrade.");
                // _isModalDialog is true from errorEndProc or an earlier press until messageResult
                // clears it.
                if (!_isModalDialog)
                {
                    // The gate is reset for every screen type, including types that show no dialog
                    // below.
                    _isModalDialog = _asyncWait.Reset();
                    switch (type)
                    {
                        case VTStepProgressType.USBConnectCheck:
                            if (_usbPlural == true)
                            {
                                message(new VTMessageDialogEventArgs(
                                    VTMainScenarioMessage.GetPluralCamerasMessage,
                                    VTMainScenarioMessage.GetPluralCamerasTitle,
                                    true));
                            }
                            else
                            {
                                message(new VTMessageDialogEventArgs(
                                    VTMainScenarioMessage.NoUSBConnectMessage,
                                    VTMainScenarioMessage.NoUSBConnectTitle,
                                    true));
                            }
                            break;
                        case VTStepProgressType.ExecuteCheck:
                            message(new VTMessageDialogEventArgs(
                                VTMainScenarioMessage.StartVersionUpCancelMessage,
                                VTMainScenarioMessage.StartVersionUpCancelTitle,
                                true));
                            break;
                        case VTStepProgressType.ExecuteUpdate:
                            //「強制中断」ボタン押下後は以下メッセージを出さない
                            if (_stop)
                            {
                                // After a confirmed stop, Cancel on the update screen raises the
                                // stop progress event again without asking.
                                progressStep(new VTProgressEventArgs(false));
                                break;
                            }
                            message(new VTMessageDialogEventArgs(
                                VTMainScenarioMessage.CancellationUpdateConfirmationMessage,
                                VTMainScenarioMessage.CancellationUpdateConfirmationTitle,
                                true));
                            break;
                        case VTStepProgressType.ExitUpdate:
                            message(new VTMessageDialogEventArgs(
                                VTMainScenarioMessage.UpdateSuccessEndMessage,
                                VTMainScenarioMessage.UpdateSuccessEndTitle,
                                true));
                            break;
                        case VTStepProgressType.ACTypeCheck:
                            // 「電源ケーブル接続確認」
                            // このメッセージは以前yesnoボタンだったのでメッセージを記説で表現するから残したから。
                            message(new VTMessageDialogEventArgs(
                                VTMainScenarioMessage.BatteryDriveNowMessage,
                                VTMainScenarioMessage.BatteryDriveNowTitle,
                                true));
                            break;
                        case VTStepProgressType.MachineCheck:
                            // 以前はバージョン照合でアラートが上がっていて、確認を求められえていた。
                            // 質問タイトルが三行目に上がっていたタイトルになっていて、そのメッセージ呼応にしている。
                            message(new VTMessageDialogEventArgs(
                                VTMainScenarioMessage.VersionUpUnnecessaryMessage,
                                VTMainScenarioMessage.VersionUpUnnecessaryTitle,
                                true));
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// ダイアログの応答を受けるメソッド
        /// </summary>
        public override void messageResult(DialogResult result)
        {
            // Opens the gate for every answer, so the paused chain resumes. Yes or OK is taken as
            // a confirmed stop: _stop is set and the same stop progress event as in driverError is
            // raised. Any other answer only resumes the chain.
            using (VTLogManager.getMethodLogger(_log))
            {
                // The gate opens before the answer is judged, so steps waiting on it continue even
                // when the user confirms a stop.
                _asyncWait.Set();
                if (_isModalDialog)
                {
                    _isModalDialog = false;
                }
                // _stop stays true until the object is replaced; initialize sets it back to false
                // on the next run.
                if ((result == DialogResult.Yes) || (result == DialogResult.OK))
                {
                    _stop = true;
                    progressStep(new VTProgressEventArgs(false));
                }
            }
        }
        #endregion

        #region タイムアウト処理部
        /// <summary>
        /// タイムアウトによるコールバック処理
        /// </summary>
        protected override void timeout(object status)
        {
            // Called when a wait armed by the two-argument timerStart expires. The status is the
            // screen step type given there, and _step narrows the message where one type covers
            // several steps. USBConnectCheck only stops the timer. SerialConnectCheck gives the
            // password one retry before failing. The other types end the run with a step-specific
            // timeout message or an unexpected-message error. The base timeout runs last in every
            // case.
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("start. step:<" + _step + ">");
                // The status is always a VTStepProgressType here, because every two-argument
                // timerStart call passes one.
                VTStepProgressType stepType = (VTStepProgressType)status;
                switch (stepType)
                {
                    // メモ：USB接続確認では、このタイマを使わない。１秒間隔でデバイスの監視を行っているから。
                    // ここまでは繰り返しOKボタンの処理を通す。今のところタイマは行わない。検知待ち。
                    case VTStepProgressType.USBConnectCheck:
                        try
                        {
                            timerStop(TimerType.CommTimer);
                        }
                        catch (Exception e)
                        {
                            _log.info("It failed in the stop of the timer.", e);
                            errorEnd(VTGUIMessage.ApplicationExceptionMessage,
                                VTGUIMessage.ApplicationExceptionTitle);
                        }
                        break;

                    // The password is allowed one retry: a count of 0 resends, and any higher
                    // count fails.
                    case VTStepProgressType.SerialConnectCheck:
                        // Memo: パスワードを送らない限り、どんな応答を応えても最初の画面に戻ってしまうか、
                        //       ２行目以下を実行してしまう。その時は「ログイン後３分以上経過しました。」になる。
                        if (_passSendCount > 0)
                        {
                            _log.info("Password Timeout: Password to No Match : " + _serial.receiveDump);
                            errorEnd(VTMainScenarioMessage.PasswordToNoMatchMessage,
                                VTMainScenarioMessage.PasswordToNoMatchTitle);
                        }
                        else
                        {
                            try
                            {
                                // Example: the first expiry finds _passSendCount 0, logs, raises
                                // it to 1 and resends. The next expiry finds 1 and ends with
                                // PasswordToNoMatch. modeRebootCheckConnect and rebootCheckConnect
                                // reset the count, so each new login gets the same allowance.
                                _log.info(string.Format("Password Timeout. retrycount:{0} dump:{1}", this._passSendCount, this._serial.receiveDump));
                                this._passSendCount++;
                                executeProgram(sendPassStart);
                            }
                            catch (Exception e)
                            {
                                _log.fatal("error",e);
                            }
                        }
                        break;

                    // The i2cread reply did not arrive within PASS_TIMEOUT, so the run ends with
                    // the sysstatus-timeout message.
                    case VTStepProgressType.ACTypeCheck:
                        _log.info("i2cread command Receive Timeout : " + _serial.receiveDump);
                        errorEnd(VTMainScenarioMessage.SysstatusAckReceiveTimeoutMessage,
                            VTMainScenarioMessage.SysstatusAckReceiveTimeoutTitle);
                        break;

                    // MachineCheck covers several queries, so _step chooses the message. The wait
                    // after the mode reboot, in ChangeSyscon, falls to the default case.
                    case VTStepProgressType.MachineCheck:
                        switch (_step)
                        {
                            // 条件１．dumpコマンド送信呼以降のタイムアウト動作
                            case VTCommunicateProgressStep.CheckMachineName:
                                //今後可能性のあるstep作成の都合のため残した
                                _log.info("dump command Receive Timeout : " + _serial.receiveDump);
                                errorEnd(VTMainScenarioMessage.ReadmachinenameAckReceiveTimeoutMessage,
                                    VTMainScenarioMessage.ReadmachinenameAckReceiveTimeoutTitle);
                                break;

                            case VTCommunicateProgressStep.CheckVersion:
                                _log.info("ver command Receive Timeout : " + _serial.receiveDump);
                                errorEnd(VTMainScenarioMessage.VerAckReceiveTimeoutMessage,
                                    VTMainScenarioMessage.VerAckReceiveTimeoutTitle);
                                break;

                            case VTCommunicateProgressStep.LensVersionCheck:
                            case VTCommunicateProgressStep.LastLensVersionCheckLensVer:
                                errorEnd(VTMainScenarioMessage.LensVerReceiveTimeoutMessage,
                                    VTMainScenarioMessage.LensVerReceiveTimeoutTitle);
                                break;

                            case VTCommunicateProgressStep.ModeChanging:
                            case VTCommunicateProgressStep.LastLensVersionCheckModeChange:    
                                errorEnd(VTMainScenarioMessage.ModeChangeReceiveTimeoutMessage,
                                    VTMainScenarioMessage.ModeChangeReceiveTimeoutTitle);
                                break;

                            case VTCommunicateProgressStep.CheckSysStatus:
                                errorEnd(VTMainScenarioMessage.CheckSysStatusReceiveTimeoutMessage,
                                    VTMainScenarioMessage.CheckSysStatusReceiveTimeoutTitle);
                                break;

                            default:
                                errorEnd(VTMainScenarioMessage.ModeChangeReceiveTimeoutMessage,
                                    VTMainScenarioMessage.ModeChangeReceiveTimeoutTitle);
                                break;
                        }
                        break;

                    case VTStepProgressType.ExecuteUpdate:
                        switch (_step)
                        {
                            // 以前まで通常シナリオや独立した処理では起こらない現象バグ。
                            // ファイル送信後はupdateの表示完了確認を出している事確実な事があるため、
                            // タイムアウトする時があるが、表示異常を確認した段階で判定理して次のstepに飛ぶ
                            case VTCommunicateProgressStep.SendUpdate:
                                // アップデート送信が行えなかった。
                                if (_updateFlg && _isUpdateReboot)
                                {
                                    // With both flags set, the timeout is treated as an unexpected
                                    // reply and the generic unexpected-message dialog is shown.
                                    _log.info("There is a possibility that the re-acquisition of the device with OS is not in time for the response from the equipment.");
                                    analysisErrorReceived();
                                }
                                // このタイムアウトしすぎと、ボードのリセットをしなかった場合はエラー終了。
                                else
                                {
                                    // The update command got no answer; the re-acquire loop is
                                    // stopped before the message is shown.
                                    _log.info("update command Receive Timeout");
                                    this._isRegetLoop = false;
                                    errorEnd(VTMainScenarioMessage.UpdateAckReceiveTimeoutMessage,
                                        VTMainScenarioMessage.UpdateAckReceiveTimeoutTitle);
                                }
                                break;

                            // バイナリファイル送信時応答が無し
                            case VTCommunicateProgressStep.SendBinaryData:
                                // No acknowledgement arrived within the 300-second per-block wait.
                                _log.info("BinaryData Send Receive Timeout");
                                errorEnd(VTMainScenarioMessage.BinaryReceiveTimeoutMessage,
                                    VTMainScenarioMessage.BinaryReceiveTimeoutTitle);
                                break;

                            // リセットから復帰しなかったフェーズ
                            case VTCommunicateProgressStep.UpdateRegetDevice:
                            // No device came back within the wait armed by eventDeviceRemoved or
                            // by reboot.
                            case VTCommunicateProgressStep.SendReboot:
                                _log.info("Update Rebooted Reget Device Timeout");
                                analysisErrorReceived();
                                break;

                            //  ユーザ停止表示タイムアウトせーふもど、想定外表示
                            default:
                                // Any other step under ExecuteUpdate, for example one reached
                                // after a stop, shows the update-timeout message.
                                _log.info("User Stopped Timeout");
                                errorEnd(VTMainScenarioMessage.UpdateAckReceiveTimeoutMessage,
                                        VTMainScenarioMessage.UpdateAckReceiveTimeoutTitle);
                                break;
                        }
                        break;
                }
                // デバイスリソース開放
                base.timeout(status);
            }
        }

        #endregion

        #region シリアル制御 処理部

        #region デバイスイベント キューイング部
        /// <summary>
        /// デバイスイベントキューイング
        /// </summary>
        /// <param name="type">イベントタイプ</param>
        private void deviceEventQueueing(VTEventProcType type)
        {
            // Called during USBConnectCheck by eventProc and once from checkUSBConnectInitialize.
            // Events queued in any other step would be cleared on the next polling tick.
            using (VTLogManager.getMethodLogger(_log))
            {
                // The queue takes its own lock, so this call needs none.
                _queue.enqueue(type);
            }
        }
        #endregion

        #region デバイスイベント常時監視処理部
        /// <summary>
        /// Runs every 100 ms. If no earlier run is still active, it discards all queued events
        /// unless the step is USBConnectCheck, then handles one event per tick by running
        /// checkDeviceDriver synchronously. _isExecute makes overlapping ticks return at once,
        /// including during the five-second sleeps of the install path. Example: three events
        /// queued during USBConnectCheck are handled on three ticks, unless the first one moves the
        /// step to SendPassword, in which case the next tick clears the other two.
        /// </summary>
        private void deviceEventTimerFire(object state)
        {
            if (!_isExecute)
            {
                // This clearing is what drops events that eventProc queued just before the step
                // changed.
                if (_step != VTCommunicateProgressStep.USBConnectCheck)
                {
                    _queue.clear();
                }

                // Only one event is taken per tick, however many are waiting.
                if (_queue.isQueueCount)
                {
                    VTEventProcType type = _queue.dequeue();
                    _log.debug("recheck device eventtype:" + type);
                    if (type != VTEventProcType.NoEvent)
                    {
                        // The flag is raised only around the checkDeviceDriver call, so empty
                        // ticks never block later ones.
                        _isExecute = true;
                        checkDeviceDriver(state);
                        _isExecute = false;
                    }
                }
            }
        }
        #endregion

        #region デバイスイベント キューイング部

        /// <summary>
        /// A FIFO shared between eventProc and checkUSBConnectInitialize, which enqueue, and the
        /// polling timer, which dequeues. Clear, enqueue and the removal in dequeue each take a
        /// lock on the inner queue. dequeue returns NoEvent when nothing is waiting, and the caller
        /// ignores NoEvent.
        /// </summary>
        private class EventProcQueue
        {
            private Queue<VTEventProcType> _eventQueue;
            
            /// <summary>
            /// The inner queue is created once and is never replaced, so it can serve as the lock
            /// object.
            /// </summary>
            public EventProcQueue()
            {
                _eventQueue = new Queue<VTEventProcType>();
            }

            /// <summary>
            /// キューをクリアする
            /// </summary>
            public void clear()
            {
                lock (_eventQueue)
                {
                    _eventQueue.Clear();
                }
            }

            /// <summary>
            /// キューへ格納
            /// </summary>
            /// <param name="e">キュー格納データ</param>
            public void enqueue(VTEventProcType type)
            {
                lock (_eventQueue)
                {
                    _eventQueue.Enqueue(type);
                }
            }

            /// <summary>
            /// キューから取得
            /// </summary>
            /// <returns>キューから取得データ disconnectなら未定義</returns>
            public VTEventProcType dequeue()
            {
                // Returns the oldest event, or NoEvent when the queue is empty.
                VTEventProcType result;
                if (_eventQueue.Count > 0)
                {
                    try
                    {
                        lock (_eventQueue)
                        {
                            result = _eventQueue.Dequeue();
                        }
                        return result;
                    }
                    catch (Exception e)
                    {
                        // An exception during removal is logged through the outer class's static
                        // logger, and NoEvent is returned.
                        _log.fatal("EventQueue dequeue error.", e);
                    }
                }
                // NoEvent is also the value returned for an empty queue.
                return VTEventProcType.NoEvent;
            }

            public bool isQueueCount
            {
                get
                {
                    // Read by deviceEventTimerFire to decide whether to dequeue on this tick.
                    return _eventQueue.Count > 0;
                }
            }
        }
        #endregion
        #endregion
        #endregion

        #region 列挙型 内部クラス
        /// <summary>
        /// 通信シナリオ責務で一まとめに扱える非同期処理を識別するためのenum
        /// </summary>
        private enum VTCommunicateProgressStep
        {
            /// <summary>
            /// The default value of _step, because it is the first member;
            /// checkUSBConnectInitialize reinitializes the session for it.
            /// </summary>
            ExecuteMainUpdate,
            /// <summary>
            /// The only step in which deviceEventTimerFire keeps queued events.
            /// </summary>
            USBConnectCheck,
            /// <summary>
            /// Set by checkUSBPorts; errorCallback, timeout and eventProc show password messages in
            /// this step.
            /// </summary>
            SendPassword,
            /// <summary>
            /// Waiting for the i2cread reply, despite the name.
            /// </summary>
            SendSysstatus,
            /// <summary>
            /// Waiting for OK on the external-power prompt; okButtonClick repeats the power check
            /// only in this step.
            /// </summary>
            CheckDCIN,
            /// <summary>
            /// Waiting for the dump reply that carries the model name.
            /// </summary>
            SendReadMachineName,
            /// <summary>
            /// Waiting for the first ver reply.
            /// </summary>
            SendVer,
            /// <summary>
            /// Set once the ver reply has been parsed; it selects the ver timeout messages.
            /// </summary>
            CheckVersion,
            /// <summary>
            /// Set while the dump reply is being decoded into a model name.
            /// </summary>
            CheckMachineName,
            CheckBinaryPackage,
            /// <summary>
            /// Waiting for the device to ask for the binary after the update command.
            /// </summary>
            SendUpdate,
            /// <summary>
            /// Set by eventDeviceRemoved while it looks for the device again; timeout treats expiry
            /// here as an unexpected message.
            /// </summary>
            UpdateRegetDevice,
            /// <summary>
            /// The transfer phase; replies are parsed raw, and each block has its own 300-second
            /// wait.
            /// </summary>
            SendBinaryData,
            /// <summary>
            /// The reboot screen is shown; the next removal that leaves no device moves to
            /// UpdateRebootNextSession.
            /// </summary>
            UpdateReboot,
            /// <summary>
            /// Update done; with _reConnect set, the next cable event that leaves no device
            /// restarts the run.
            /// </summary>
            Finish,
            /// <summary>
            /// No newer binary was found; handled like Finish by eventProc.
            /// </summary>
            Unnecessary,
            /// <summary>
            /// Set before the reboot command; the reconnect reply in this step starts the resend of
            /// the current binary.
            /// </summary>
            SendReboot,
            /// <summary>
            /// Like UpdateReboot, this step makes checkUSBConnectInitialize keep the session data.
            /// </summary>
            UpdateRebootNextSession,
            /// <summary>
            /// Waiting for the reply to the through command.
            /// </summary>
            ModeChanging,
            /// <summary>
            /// Waiting for the first lens-version digits.
            /// </summary>
            LensVersionCheck,
            /// <summary>
            /// Second-session step in which OK on the confirmation sends the update command
            /// directly.
            /// </summary>
            SendLensUpdate,

            //2.0.0.0追加分
            ChangeSyscon,                   //SYSCONモード取得後にSYSCONモードへ変更する
            /// <summary>
            /// In this step analysisPasswordReceived accepts a SYSCON prompt and moves on to
            /// LastLensVersionCheckModeChange.
            /// </summary>
            LastLensVersionCheckPass,       //最終レンズバージョン取得　Password待ち
            /// <summary>
            /// Its reply is parsed by analysisChangeTergetModeReceived, not by analysisSysStatus.
            /// </summary>
            LastLensVersionCheckModeChange, //最終レンズバージョン取得　モード変更待ち
            /// <summary>
            /// Set after the update result; the lens digits read in this step lead to
            /// finishLensVersionUpdate.
            /// </summary>
            LastLensVersionCheckLensVer,    //最終レンズバージョン取得　レンズバージョン獲得待ち
            /// <summary>
            /// Waiting for the sysstatus reply that analysisSysStatus parses.
            /// </summary>
            CheckSysStatus,

            /// <summary>
            /// errorCallback shows no message for a failed receive in this step.
            /// </summary>
            None
        }

        /// <summary>
        /// Result of isDoubleDigit: Double for 10 to 99, Triple for 100 to 999, Other for any other
        /// value.
        /// </summary>
        private enum VTDigitType
        {
            Double,
            Triple,
            Other
        }
        #endregion
    }
}
