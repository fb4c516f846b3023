/*
 * Holds one immutable screen update, which the scenario side produces and the main form's timer
 * reads. The constructor used fixes the type: a step display with message, buttons and options; an
 * Update, Exit or Restart marker; or a progress-bar maximum or position. Fields a constructor
 * doesn't set keep their defaults, so non-step events report NonStepUp and NoChange.
 */
using System;

namespace Jp.Co.Sony.VersionupTool.GUI
{
    /// <summary>
    /// 画面更新要求のイベントパラメータ
    /// </summary>
    public class VTProgressEventArgs : EventArgs
    {
        private VTProgressType _type;
        /// <summary>
        /// The NonStepUp default means events that are not step displays never move the form's step
        /// highlight.
        /// </summary>
        private VTStepProgressType _nowStep = VTStepProgressType.NonStepUp;
        private string _message;
        /// <summary>
        /// The NoChange default leaves the form's buttons untouched for non-step events.
        /// </summary>
        private VTStepButtons _buttons = VTStepButtons.NoChange;
        private string _okText;
        private string _cancelText;
        private string[] _options;
        private int _value;
        private int _maximum;

        /// <summary>
        /// ステップ表示(type = step)
        /// </summary>
        /// <param name="message">表示メッセージ</param>
        /// <param name="step">ステップ</param>
        /// <param name="buttons">ボタンの有効・無効</param>
        /// <param name="okText">OKボタン文字列(null=変更しない)</param>
        /// <param name="cancelText">Cancelボタン文字列(null=変更しない)</param>
        public VTProgressEventArgs(string message, VTStepProgressType step, VTStepButtons buttons, string okText, string cancelText)
            : this(message, step, buttons, okText, cancelText, null)
        {
        }

        /// <summary>
        /// ステップ表示(type = step)
        /// </summary>
        /// <param name="options">使用許諾時:{製品ID, バージョン, 件数} メイン:{機種, 現在バージョン, 更新バージョン}</param>
        public VTProgressEventArgs(string message, VTStepProgressType step, VTStepButtons buttons, string okText, string cancelText, string[] options)
        {
            _type = VTProgressType.step;
            _message = message;
            _nowStep = step;
            _buttons = buttons;
            _okText = okText;
            _cancelText = cancelText;
            // The array reference itself is kept, so later changes the caller makes to it show
            // through options.
            _options = options;
        }

        /// <summary>
        /// 更新シナリオへの切替(type = Update)
        /// </summary>
        public VTProgressEventArgs()
        {
            // Only the type is set; every other property keeps its default.
            _type = VTProgressType.Update;
        }

        /// <summary>
        /// GUI終了(type = Exit / Restart)
        /// </summary>
        /// <param name="isRestart">true=Restart</param>
        public VTProgressEventArgs(bool isRestart)
        {
            _type = isRestart ? VTProgressType.Restart : VTProgressType.Exit;
        }

        /// <summary>
        /// プログレスバー上限値変更
        /// </summary>
        public VTProgressEventArgs(int maximum, VTProgressType type)
            : this(0, maximum, type)
        {
        }

        /// <summary>
        /// プログレスバー移動
        /// </summary>
        public VTProgressEventArgs(int value, int maximum, VTProgressType type)
        {
            // The type is stored unchecked. The maximum-only constructor passes value 0, and the
            // form reads value only for DataProgress and FileProgress, while it reads maximum for
            // those and both Initialize types.
            _type = type;
            _value = value;
            _maximum = maximum;
        }

        /// <summary>画面更新種別</summary>
        public VTProgressType type { get { return _type; } }
        /// <summary>ステップ</summary>
        public VTStepProgressType nowStep { get { return _nowStep; } }
        /// <summary>表示メッセージ</summary>
        public string message { get { return _message; } }
        /// <summary>ボタンの有効・無効</summary>
        public VTStepButtons buttons { get { return _buttons; } }
        /// <summary>OKボタン文字列</summary>
        public string okText { get { return _okText; } }
        /// <summary>Cancelボタン文字列</summary>
        public string cancelText { get { return _cancelText; } }
        /// <summary>付加情報</summary>
        public string[] options { get { return _options; } }
        /// <summary>プログレスバー値</summary>
        public int value { get { return _value; } }
        /// <summary>プログレスバー上限値</summary>
        public int maximum { get { return _maximum; } }
    }
}
