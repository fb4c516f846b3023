/*
 * Runs the version-up wizard window. The constructor fills the captions from VTMessageManager. On
 * load the form hands its window handle to VTDeviceManager, then creates and starts the scenario
 * controller, then starts a timer. Each tick polls the controller for its latest progress snapshot
 * and for one queued message request, and applies both on the UI thread. OK and Cancel clicks
 * reach the controller with the last step shown, and device-change messages reach it as device
 * events; closing stops the timer before disposing the controller and the device manager.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Jp.Co.Sony.VersionupTool.CommonUtility;
using Jp.Co.Sony.VersionupTool.DeviceUtility;
using Jp.Co.Sony.VersionupTool.LogUtility;
using Jp.Co.Sony.VersionupTool.ScenarioControl;

namespace Jp.Co.Sony.VersionupTool.GUI
{
    /// <summary>
    /// バージョンアップウィザード画面
    /// </summary>
    public partial class VTMainForm : Form, IVTMainThreadInvoker
    {
        #region 定数
        /// <summary>
        /// These are the Windows device-change broadcast and the event kinds in its WParam that
        /// WndProc reacts to; arrival and removal are filtered by device, node changes are not.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVNODES_CHANGED = 0x0007;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        #endregion

        #region メンバ定義
        private static IVTLogger _log = VTLogManager.getLogger(typeof(VTMainForm));

        /// <summary>
        /// シナリオ制御
        /// </summary>
        private VTScenarioIntegratedController _controller;

        /// <summary>
        /// 最後に反映した進捗
        /// </summary>
        private VTProgressEventArgs _lastEventArgs;

        /// <summary>
        /// 最後に表示した(NonStepUp以外の)ステップ
        /// </summary>
        private VTStepProgressType _lastStep = VTStepProgressType.BinaryPackageCheck;

        /// <summary>
        /// メッセージダイアログ表示中
        /// </summary>
        private bool _isDialogShown;
        #endregion

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public VTMainForm()
        {
            // The method logger writes a start line now and an end line when the using block ends,
            // even on an exception; both lines are dropped while logging is off.
            using (VTLogManager.getMethodLogger(_log))
            {
                InitializeComponent();

                this.Text = VTMessageManager.getMessage(VTGUIMessage.MainFormTitle);
                _applicationNameLabel.Text = VTMessageManager.getMessage(VTGUIMessage.ApplicationName);
                _appVersionLabel.Text = string.Format("{0} {1}",
                    VTMessageManager.getMessage(VTGUIMessage.AppVersionLabel),
                    Assembly.GetExecutingAssembly().GetName().Version);
                for (int i = 0; i < _stepLabels.Length; i++)
                {
                    // This relies on the step captions being consecutive VTGUIMessage values in
                    // the same order as _stepLabels: label index 2 gets Step1Label + 2.
                    _stepLabels[i].Text = VTMessageManager.getMessage(VTGUIMessage.Step1Label + i);
                }
                _objectEquipmentLabel.Text = VTMessageManager.getMessage(VTGUIMessage.ObjectEquipmentLabel);
                _connectedEquipmentLabel.Text = VTMessageManager.getMessage(VTGUIMessage.ConnectedEquipmentLabel);
                _machineVersionLabel.Text = VTMessageManager.getMessage(VTGUIMessage.MachineVersion);
                _nextVersionLabel.Text = VTMessageManager.getMessage(VTGUIMessage.NextVersion);
                _updateMachineCountLabel.Text = VTMessageManager.getMessage(VTGUIMessage.UpdateMachineCount);
                _numberOfFileLabel.Text = VTMessageManager.getMessage(VTGUIMessage.NumberOfFileLabel);
                _transmissionDataLabel.Text = VTMessageManager.getMessage(VTGUIMessage.TransmissionDataLabel);
            }
        }

        #region IVTMainThreadInvoker メンバ
        /// <summary>
        /// 画面を閉じる(サブスレッドから呼ばれる)
        /// </summary>
        /// <param name="e">終了イベント</param>
        public void applicationExitInvoke(VTExitEventArgs e)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                // BeginInvoke queues Close onto the UI thread and returns at once, so the calling
                // worker thread neither touches the form nor waits for it to close.
                BeginInvoke(new MethodInvoker(Close));
            }
        }
        #endregion

        #region イベント処理
        private void formLoad(object sender, EventArgs e)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                // The device manager gets this window's handle before the controller exists;
                // WndProc ignores device messages until _controller is assigned.
                VTDeviceManager.initialize(Handle);
                _controller = new VTScenarioIntegratedController(this);
                _controller.executeScenario();
                // The timer starts last, so timerTick, which uses _controller without a null
                // check, never runs before the controller is created.
                _timer.Start();
            }
        }

        private void formClosed(object sender, FormClosedEventArgs e)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                // Ticks run on this same UI thread, so stopping the timer before Dispose keeps any
                // later tick from reading the disposed controller.
                _timer.Stop();
                _controller.Dispose();
                VTDeviceManager.disposeManager();
            }
        }

        private void okButtonClick(object sender, EventArgs e)
        {
            // _lastStep is the last highlighted step and is never NonStepUp, so the controller
            // learns which step this press answers; Cancel passes false instead.
            _controller.onClick(_lastStep, true);
        }

        private void cancelButtonClick(object sender, EventArgs e)
        {
            _controller.onClick(_lastStep, false);
        }

        /// <summary>
        /// シナリオの進捗・メッセージを画面に反映する
        /// </summary>
        private void timerTick(object sender, EventArgs e)
        {
            // The comparison is by reference. The controller must publish a new
            // VTProgressEventArgs for each change, because an object is applied only once; null
            // means there is nothing to show yet.
            VTProgressEventArgs progress = _controller.nowEventArgs;
            if (progress != null && progress != _lastEventArgs)
            {
                _lastEventArgs = progress;
                applyProgress(progress);
            }

            // MessageBox.Show runs a modal loop that keeps dispatching ticks. The flag stops those
            // nested ticks from dequeuing a second, stacked dialog, while progress updates above
            // still apply.
            if (!_isDialogShown)
            {
                VTMessageDialogEventArgs dialog = _controller.deQueue;
                if (dialog != null)
                {
                    _isDialogShown = true;
                    DialogResult result = MessageBox.Show(dialog.message, dialog.title, dialog.buttons, dialog.icon);
                    _isDialogShown = false;
                    _controller.messageResult(result);
                }
            }
        }

        /// <summary>
        /// デバイス変更通知
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // The handle exists before formLoad runs, so device messages can arrive while
            // _controller is still null; those only go to the base.
            if (m.Msg == WM_DEVICECHANGE && _controller != null)
            {
                int type = m.WParam.ToInt32();
                // Arrival and removal are forwarded only when VTDeviceManager accepts the
                // broadcast header that LParam points to; a node-change notice skips that check.
                if ((type == DBT_DEVICEARRIVAL || type == DBT_DEVICEREMOVECOMPLETE)
                    && VTDeviceManager.checkTergetDevice(m.LParam))
                {
                    _controller.deviceEvent((type == DBT_DEVICEARRIVAL) ? VTEventProcType.DeviceConnect : VTEventProcType.DeviceRemove);
                }
                else if (type == DBT_DEVNODES_CHANGED)
                {
                    _controller.deviceEvent(VTEventProcType.DeviceNodeChanged);
                }
            }
            base.WndProc(ref m);
        }
        #endregion

        #region 画面更新
        /// <summary>
        /// 進捗の反映
        /// </summary>
        /// <param name="e">進捗</param>
        private void applyProgress(VTProgressEventArgs e)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                // Types without a case here, such as Update and Restart, leave the form unchanged.
                switch (e.type)
                {
                    case VTProgressType.step:
                        _messageText.Text = e.message;
                        _updateMachineCountValue.Text = _controller.updateCount.ToString();
                        applyButtons(e);
                        // A NonStepUp event still updates the text and buttons but keeps the
                        // current highlight and _lastStep.
                        if (e.nowStep != VTStepProgressType.NonStepUp)
                        {
                            _lastStep = e.nowStep;
                            for (int i = 0; i < _stepLabels.Length; i++)
                            {
                                // Labels map to consecutive step values starting at
                                // BinaryPackageCheck: if nowStep is BinaryPackageCheck + 2, only
                                // the third label is highlighted and the others revert to normal
                                // colours.
                                bool isNow = (VTStepProgressType.BinaryPackageCheck + i == e.nowStep);
                                _stepLabels[i].BackColor = isNow ? SystemColors.Highlight : SystemColors.Control;
                                _stepLabels[i].ForeColor = isNow ? SystemColors.HighlightText : SystemColors.ControlText;
                            }
                        }
                        if (e.options != null)
                        {
                            // The licence step needs at least two options (target equipment, next
                            // version; any third is ignored), and every other step needs at least
                            // three (connected equipment, current version, next version).
                            if (e.nowStep == VTStepProgressType.LisenceAgreement)
                            {
                                _objectEquipmentValue.Text = e.options[0];
                                _nextVersionValue.Text = e.options[1];
                            }
                            else
                            {
                                _connectedEquipmentValue.Text = e.options[0];
                                _machineVersionValue.Text = e.options[1];
                                _nextVersionValue.Text = e.options[2];
                            }
                        }
                        break;
                    case VTProgressType.DataInitialize:
                        _transmissionDataProgress.Maximum = e.maximum;
                        break;
                    case VTProgressType.FileInitialize:
                        _numberOfFileProgress.Maximum = e.maximum;
                        break;
                    case VTProgressType.DataProgress:
                        _transmissionDataProgress.Maximum = e.maximum;
                        // Maximum is set first, and the value is capped by it because a
                        // ProgressBar rejects a value above its maximum: value 120 with maximum
                        // 100 shows a full bar at 100.
                        _transmissionDataProgress.Value = Math.Min(e.value, e.maximum);
                        break;
                    case VTProgressType.FileProgress:
                        _numberOfFileProgress.Maximum = e.maximum;
                        _numberOfFileProgress.Value = Math.Min(e.value, e.maximum);
                        break;
                    case VTProgressType.Exit:
                        // Closing here raises formClosed, which stops this timer and disposes the
                        // controller.
                        Close();
                        break;
                }
            }
        }

        /// <summary>
        /// ボタンの有効・無効と文字列の反映
        /// </summary>
        private void applyButtons(VTProgressEventArgs e)
        {
            // NoChange keeps both the enabled state and the captions of the buttons as they were.
            if (e.buttons == VTStepButtons.NoChange)
            {
                return;
            }
            // OK is enabled for OK and OKCancel, and Cancel for Cancel and OKCancel; any other
            // value disables both buttons.
            _okButton.Enabled = (e.buttons == VTStepButtons.OK || e.buttons == VTStepButtons.OKCancel);
            _cancelButton.Enabled = (e.buttons == VTStepButtons.Cancel || e.buttons == VTStepButtons.OKCancel);
            if (e.okText != null)
            {
                _okButton.Text = e.okText;
            }
            if (e.cancelText != null)
            {
                _cancelButton.Text = e.cancelText;
            }
        }
        #endregion
    }
}
