/*
 * Base class for scenario controllers. Subclasses implement execute and the button and dialog
 * handlers, and use the protected helpers here to queue work on the thread pool, to report
 * progress and request message dialogs through two events, and to arm one-shot timers. There are
 * two separate timer slots: _tm fires the overridable timeout, and _tmCallback runs a callback
 * supplied by the caller. Each slot holds at most one pending timer, and a start request is
 * ignored while that slot is occupied. Firing or stopping a timer swaps its slot to null with
 * Interlocked.Exchange, so only one of those paths receives the timer to dispose. productId and
 * version are write-only and are stored in protected fields for subclasses.
 */
using System;
using System.Threading;
using System.Windows.Forms;

using Jp.Co.Sony.VersionupTool.LogUtility;
using Jp.Co.Sony.VersionupTool.GUI;

namespace Jp.Co.Sony.VersionupTool.ScenarioControl
{
    /// <summary>
    /// シナリオコントローラークラス
    /// </summary>
    public abstract class VTScenarioControlManager : IVTScenarioController 
    {
        /// <summary>
        /// Pairs the caller's TimerCallback with its state, so that the single state object of a
        /// Timer can carry both of them to callbackTimerTimeout.
        /// </summary>
        private class CallBackObjects
        {
            private TimerCallback _callBack = null;
            private object _state = null;

            /// <summary>
            /// CallBack取得
            /// </summary>
            public TimerCallback callback
            {
                get { return _callBack; }
            }

            /// <summary>
            /// 渡されたstate取得
            /// </summary>
            public object state
            {
                get { return _state; }
            }

            /// <summary>
            /// CallBackObjectsコンストラクタ
            /// </summary>
            /// <param name="cb">コールバック</param>
            /// <param name="s">state</param>
            public CallBackObjects(TimerCallback cb, object s)
            {
                _callBack = cb;
                _state    = s;
            }
        }

        /// <summary>
        /// Chooses which slot timerStop clears: CommTimer clears _tm and CallBackTimer clears
        /// _tmCallback.
        /// </summary>
        protected enum TimerType
        {
            CommTimer,
            CallBackTimer,
        }

        IVTLogger _log = VTLogManager.getLogger(typeof(VTScenarioControlManager));

        /// <summary>
        /// Created in the signaled state, so a WaitOne on it returns at once until some code resets
        /// the event.
        /// </summary>
        protected ManualResetEvent _asyncWait = new ManualResetEvent(true);

        #region "private prop"
        /// <summary>
        /// Private backing delegates for the public events. progressStep and message invoke them
        /// without a null check, so a handler must be subscribed before either method is called.
        /// </summary>
        private event VTProgressUpdate _progressEventHandler;
        private event ShowMessageDialog _messageEventHandler;

        /// <summary>
        /// タイマーオブジェクト
        /// </summary>
        private System.Threading.Timer _tm = null;

        /// <summary>
        /// タイマーオブジェクト
        /// </summary>
        private System.Threading.Timer _tmCallback = null;

        /// <summary>
        /// Protected, so instances come only from subclasses; VTScenarioControllerFactory creates
        /// the concrete controllers.
        /// </summary>
        protected VTScenarioControlManager()
        {
        }

        #endregion

        #region "safe prop"
        /// <summary>
        /// These fields are filled only through the write-only productId and version setters, so
        /// subclasses read the fields directly.
        /// </summary>
        protected string _productId;
        protected string _version;
        #endregion
        

        #region "public prop"
        /// <summary>
        /// 進捗通知イベント
        /// </summary>
        public event VTProgressUpdate progressEvent
        {
            add
            {
                // Each subscribe and unsubscribe runs inside a method-logger scope, and the
                // combine itself is a plain delegate +=.
                using (VTLogManager.getMethodLogger(_log))
                {
                    _progressEventHandler += value;
                }
            }
            remove
            {
                using (VTLogManager.getMethodLogger(_log))
                {
                    _progressEventHandler -= value;
                }
            }
        }

        /// <summary>
        /// メッセージダイアログ通知イベント
        /// </summary>
        public event ShowMessageDialog messageEvent
        {
            add
            {
                using (VTLogManager.getMethodLogger(_log))
                {
                    _messageEventHandler += value;
                }
            }
            remove
            {
                using (VTLogManager.getMethodLogger(_log))
                {
                    _messageEventHandler -= value;
                }
            }
        }


        /// <summary>
        /// 製品ID(ProductId)設定
        /// </summary>
        public String productId
        {
            set
            {
                _productId = value;
            }
        }

        /// <summary>
        /// ソフトバージョン(Version)設定
        /// </summary>
        public String version
        {
            set
            {
                _version = value;
            }
        }

        /// <summary>
        ///メインシナリオかを取得する
        /// </summary>
        public abstract bool isMain { get; }

        /// <summary>
        /// リブートシナリオかを取得する
        /// </summary>
        public abstract bool isReboot { get; }
        #endregion

        #region "public method"
        /// <summary>
        /// シナリオの実行を行う
        /// </summary>
        public abstract void execute();

        /// <summary>
        /// 終了処理
        /// </summary>
        public abstract void Dispose();

        /// <summary>
        /// ユーザへの進捗表示ダイアログの"同意する"、"OK"ボタン押下処理
        /// </summary>
        public abstract void okButtonClick(VTStepProgressType type);

        /// <summary>
        /// ユーザへの進捗表示ダイアログの"同意しない"、"キャンセル"ボタン押下処理
        /// </summary>
        public abstract void cancelButtonClick(VTStepProgressType type);

        /// <summary>
        /// ユーザが入力した結果にて処理を継続する
        /// </summary>
        public abstract void messageResult(DialogResult result);

        /// <summary>
        /// 現在処理中のシナリオで死活監視を必要とする場合のリスポンス処理
        /// </summary>
        /// <param name="type"></param>
        public virtual void eventProc(VTEventProcType type)
        {
        }
        #endregion

        #region "protected method"
        /// <summary>
        /// 非同期処理を実行する
        /// </summary>
        /// <param name="callback">非同期実行メソッド</param>
        protected void executeProgram(WaitCallback callback)
        {
            // The callback runs on a thread-pool thread with null state, and the caller returns at
            // once. Any progress or message events the callback raises therefore come from that
            // pool thread and not from the UI thread.
            ThreadPool.QueueUserWorkItem(callback);
        }

        /// <summary>
        /// 非同期処理を実行する
        /// </summary>
        /// <param name="callback">非同期実行メソッド</param>
        /// <param name="state">非同期実行メソッドに渡したい引数</param>
        protected void executeProgram(WaitCallback callback, Object state)
        {
            ThreadPool.QueueUserWorkItem(callback, state);
        }

        /// <summary>
        /// タイマースタート
        /// </summary>
        /// <param name="dueTime">タイム(ms単位)</param>
        /// <param name="type">タイマーが停止したときの状態</param>
        protected void timerStart(int dueTime, VTStepProgressType type)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                // If a comm timer is already pending, the call is ignored and the first dueTime
                // and type stay in force. To rearm, call timerStop(TimerType.CommTimer) or let
                // timeout clear the slot.
                if (_tm == null)
                {
                    // One-shot timer, because the period is Timeout.Infinite. For example,
                    // timerStart(5000, X) calls timeout with boxed X about five seconds later
                    // unless the timer is stopped first.
                    _tm = new System.Threading.Timer(timeout, type, dueTime, Timeout.Infinite);
                    _log.debug("Timer start:" + type.ToString());
                }
            }
        }

        private void callbackTimerTimeout(Object callback)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                // The state is always a CallBackObjects, because that is the only state this class
                // gives to _tmCallback.
                CallBackObjects cbObj = callback as CallBackObjects;
                // The slot is cleared and disposed before the caller's callback runs, so the
                // callback can start a new callback timer. The exchange lets only one of this path
                // or timerStop dispose the timer.
                System.Threading.Timer tmCallback = Interlocked.Exchange(ref _tmCallback, null);
                if (tmCallback != null)
                {
                    tmCallback.Dispose();
                }
                // The state handed on is the VTStepProgressType that was given to timerStart,
                // boxed.
                cbObj.callback.Invoke(cbObj.state);
            }
        }

        /// <summary>
        /// タイマースタート
        /// </summary>
        /// <param name="callback">コールバックメソッド</param>
        /// <param name="dueTime">タイム(ms単位)</param>
        /// <param name="type">タイマーが停止したときの状態</param>
        protected void timerStart(TimerCallback callback, int dueTime, VTStepProgressType type)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                // Works like the comm timer: while one callback timer is pending, further requests
                // are dropped.
                if (_tmCallback == null)
                {
                    // callback must not be null, because its Method name is read for the log.
                    _log.debug("callback terget method name:" + callback.Method.Name);
                    _tmCallback = new System.Threading.Timer(callbackTimerTimeout, new CallBackObjects(callback, type), dueTime, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// タイマー停止
        /// </summary>
        /// <param name="type">タイマー種類</param>
        protected void timerStop(TimerType type)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                _log.debug("Timer stop. stopTimerType:" + type.ToString());
                // The enum has only the two values, so the default branch is reached only when
                // some other integer is cast to TimerType.
                switch (type)
                {
                    case TimerType.CommTimer:
                        System.Threading.Timer tm = Interlocked.Exchange(ref _tm, null);
                        if (tm != null)
                        {
                            tm.Dispose();
                        }
                        break;
                    case TimerType.CallBackTimer:
                        System.Threading.Timer tmCallback = Interlocked.Exchange(ref _tmCallback, null);
                        if (tmCallback != null)
                        {
                            tmCallback.Dispose();
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// タイマーのタイムアウト処理
        /// </summary>
        /// <param name="status"></param>
        protected virtual void timeout(object status)
        {
            // Overrides must call this base method, or _tm stays non-null and every later comm
            // timerStart call is ignored.
            using (VTLogManager.getMethodLogger(_log))
            {
                // status is the boxed VTStepProgressType that was passed to timerStart, so
                // ToString logs the enum name.
                _log.debug("Timer timeout:" + status.ToString());
                System.Threading.Timer tm = Interlocked.Exchange(ref _tm, null);
                if (tm != null)
                {
                    tm.Dispose();
                }
            }
        }

        /// <summary>
        /// 進捗を通知する
        /// </summary>
        /// <param name="e">VTProgressEventArgs構造体</param>
        protected void progressStep(VTProgressEventArgs e)
        {
            // Handlers run synchronously on the calling thread before progressStep returns.
            using (VTLogManager.getMethodLogger(_log))
            {
                // デリゲートを用いて通知を行う
                this._progressEventHandler(this, e);
            }
        }

        /// <summary>
        /// メッセージボックスを表示する
        /// </summary>
        /// <param name="e">表示するメッセージダイアログの情報</param>
        protected void message(VTMessageDialogEventArgs e)
        {
            // Unlike progressStep, the handler receives only the event arguments and no sender.
            using (VTLogManager.getMethodLogger(_log))
            {
                // デリゲートを用いて通知を行う
                this._messageEventHandler(e);
            }
        }
        #endregion
    }
}
