/*
 * Runs the update scenarios on thread-pool threads and lets the GUI thread pick up their output by
 * polling. executeScenario starts the preparation scenario. When that scenario reports an Update
 * step, a main scenario replaces it, built from the product id, version and package count taken
 * from the LisenceAgreement step. Progress is kept as the single latest event in nowEventArgs and
 * message requests are queued for deQueue, so the GUI reads both from its own thread. Button
 * clicks, device changes and dialog results go to whichever scenario is current.
 */
using Jp.Co.Sony.VersionupTool.GUI;
using Jp.Co.Sony.VersionupTool.LogUtility;
using System.Collections.Generic;
using System;
using System.Threading;
using System.Windows.Forms;

namespace Jp.Co.Sony.VersionupTool.ScenarioControl{
    /// <summary>
    /// MainとPreparationを統合的に制御するコントローラー
    /// </summary>
    class VTScenarioIntegratedController:IDisposable
    {
        #region
        private IVTLogger _log = VTLogManager.getLogger(typeof(VTScenarioIntegratedController));

        private IVTMainThreadInvoker _invoker;
        /// <summary>
        /// The scenario now running. createMainScenario replaces it and disposes the previous one
        /// first.
        /// </summary>
        private IVTScenarioController _con;
        private string _productId;
        private string _version;
        private int _packageCount;
		private int _updateCount;
        private bool _isRestart;

        /// <summary>
        /// Holds only the most recent progress event, so events raised between two GUI polls
        /// overwrite each other.
        /// </summary>
        private VTProgressEventArgs _syncProgressEvent;
        /// <summary>
        /// Written by scenario threads and read by the GUI thread, so every Enqueue and Dequeue
        /// runs under a lock on the queue itself.
        /// </summary>
        private Queue<VTMessageDialogEventArgs> _messageQueue;

        public VTMessageDialogEventArgs deQueue
        {
            get
            {
                // Returns null when the queue is empty. The count is read outside the lock and the
                // item is removed inside it.
                VTMessageDialogEventArgs e;
                if (_messageQueue.Count > 0)
                {
                    lock (_messageQueue)
                    {
                        e = _messageQueue.Dequeue();
                    }
                }
                else
                {
                    return null;
                }
                return e;
            }
        }

        public VTProgressEventArgs nowEventArgs
        {
            get
            {
                return _syncProgressEvent;
            }
        }

        public bool isRestart
        {
            get
            {
                return _isRestart;
            }
        }
        #endregion

        /// <summary>
        /// インスタンスを生成
        /// </summary>
        /// <param name="invoker">IVTMainThreadInvoker</param>
        public VTScenarioIntegratedController(IVTMainThreadInvoker invoker)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                _invoker = invoker;
                _syncProgressEvent = null;
                _messageQueue = new Queue<VTMessageDialogEventArgs>();
            }
        }

        /// <summary>
        /// シナリオ実行
        /// </summary>
        public void executeScenario()
        {
            // Returns at once. The preparation scenario runs on a pool thread and reports back
            // only through the events wired in createMainScenario.
            using (VTLogManager.getMethodLogger(_log))
            {
                //通信はサブスレッドで実行
                ThreadPool.QueueUserWorkItem(new WaitCallback(execute));
            }
        }

        /// <summary>
        /// Starts the main scenario again on a pool thread, reusing the product id, version and
        /// package count kept from the earlier LisenceAgreement step.
        /// </summary>
        public void retryScenario()
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(executeUpdate));
            }
        }

        /// <summary>
        /// クリック判定
        /// </summary>
        /// <param name="type">ボタン位置</param>
        /// <param name="isOK">真偽(true=OK,false=cancel)</param>
        public void onClick(VTStepProgressType type, bool isOK)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                // Clicks that arrive before any scenario exists are dropped; deviceEvent below
                // does the same.
                if (_con != null)
                {
                    if (isOK)
                    {
                        _con.okButtonClick(type);
                    }
                    else
                    {
                        _con.cancelButtonClick(type);
                    }
                }
            }
        }

        /// <summary>
        /// デバイス変動イベント発生
        /// </summary>
        /// <param name="type">構成変動(抜けた、差された)</param>
        public void deviceEvent(VTEventProcType type)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                if (_con != null)
                {
                    _con.eventProc(type);
                }
            }
        }

        /// <summary>
        /// Mainシナリオを生成
        /// </summary>
        /// <param name="isMain">isMain=trueの場合はMain</param>
        private void createMainScenario(bool isMain)
        {
            // Disposing the old scenario also unhooks this object's handlers, so a replaced
            // scenario can no longer deliver events here.
            if (_con != null)
            {
                disposeScenario();
            }
            //Main
            if (isMain)
            {
                _con = VTScenarioControllerFactory.createMain();
                _con.productId = _productId;
                _con.version = _version;
            }
            //Init
            else
            {
                _con = VTScenarioControllerFactory.createPreparationControl();
            }
            // Both handlers run on the scenario's thread, not the GUI thread, which is why their
            // results are stored or queued for polling.
            _con.messageEvent += new ShowMessageDialog(messageInvoke);
            _con.progressEvent += new VTProgressUpdate(executeCommunicate);
        }

        /// <summary>
        /// 通信処理の開始
        /// </summary>
        /// <param name="sender">this</param>
        /// <param name="e">進捗情報(VTProgressEventArgs)</param>
        private void executeCommunicate(object sender, VTProgressEventArgs e)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                switch (e.type)
                {
                    case VTProgressType.Exit:       //終了シナリオへ
                        _invoker.applicationExitInvoke(new VTExitEventArgs());
                    break;
                    case VTProgressType.Update:     //更新シナリオに切り替え
                        // Runs on the thread raising the event, so the main scenario is created
                        // and run inside the preparation scenario's callback.
                        executeUpdate(e);
                    break;
                    // Restart progress is neither stored nor forwarded.
                    case VTProgressType.Restart:
                    break;
                    default:
                        if (e.nowStep == VTStepProgressType.LisenceAgreement)
                        {
                            // The LisenceAgreement step carries product id, version and package
                            // count in options 0 to 2. Convert.ToInt32 throws if the third is not
                            // a number.
                            _productId = e.options[0];
                            _version = e.options[1];
                            _packageCount = Convert.ToInt32(e.options[2]);
                        }
                        else if (e.nowStep == VTStepProgressType.SerialConnectCheck)
                        {
                            _isRestart = false;
                        }
                        else if (e.nowStep == VTStepProgressType.ExitUpdate)
                        {
                            // Each ExitUpdate step counts one more restart and sets the flag,
                            // which a later SerialConnectCheck step clears.
                            _updateCount++;
                            _isRestart = true;
                        }

                        //GUIスレッドに投げていただけだと無限ループするケースが出た
                        //GUI側で予備を作り、ここで呼び出したGUI更新処理をGUIスレッドにぶん投げる
                        _syncProgressEvent = e;
                    break;
                }
            }
        }

        /// <summary>
        /// メッセージを表示するとき
        /// </summary>
        /// <param name="e">VTMessageDialogEventArgs</param>
        private void messageInvoke(VTMessageDialogEventArgs e)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                //GUIスレッドに投げていただけだと無限ループするケースが出た
                //GUI側で予備を作り、ここで呼び出したGUI更新処理をGUIスレッドにぶん投げる
                lock (_messageQueue)
                {
                    _messageQueue.Enqueue(e);
                }
            }
        }

        /// <summary>
        /// リソース開放
        /// </summary>
        private void disposeScenario()
        {
            if (_con != null)
            {
                // Removal with a new delegate works because delegates compare equal when their
                // target and method match.
                _con.progressEvent -= new VTProgressUpdate(executeCommunicate);
                _con.messageEvent -= new ShowMessageDialog(messageInvoke);
                _con.Dispose();
            }
        }

        /// <summary>
        /// サブスレッドMainシナリオ
        /// </summary>
        /// <param name="state">状態オブジェクト</param>
        private void execute(object state)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                createMainScenario(false);
                _con.execute();
            }
        }

        /// <summary>
        /// サブスレッド Updateシナリオ
        /// </summary>
        /// <param name="state">状態オブジェクト</param>
        private void executeUpdate(object state)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                // The FileInitialize event goes through the default branch, so the GUI can see it
                // via nowEventArgs before the main scenario is built.
                executeCommunicate(this, 
                    new VTProgressEventArgs(_packageCount, VTProgressType.FileInitialize));
                createMainScenario(true);
                _con.execute();
            }
        }

        /// <summary>
        /// メッセージ結果
        /// </summary>
        /// <param name="result">DialogResult</param>
        public void messageResult(DialogResult result)
        {
            // Needs a scenario to exist. Before executeScenario or retryScenario has run, _con is
            // null.
            _con.messageResult(result);
        }

		/// <summary>
        /// PC再起動回数を戻す
        /// </summary>
        public int updateCount
        {
            get
            {
                return _updateCount;
            }
        }

        /// <summary>
        /// リソース開放
        /// </summary>
        public void Dispose()
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                // After this the invoker is gone, and the last scenario stays referenced but
                // disposed.
                disposeScenario();
                _invoker = null;
            }
        }
    }
}
