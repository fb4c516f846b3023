/*
 * Carries one message-box request. Each public constructor takes a message id and a title id from
 * one of three message enums and resolves both texts through VTMessageManager. It then hands them
 * to the private constructor, which stamps the message id into the text. The buttons and icon
 * follow from the isQuestion flag alone.
 */
using System;
using System.Windows.Forms;
using Jp.Co.Sony.VersionupTool.CommonUtility;

namespace Jp.Co.Sony.VersionupTool.GUI
{
    /// <summary>
    /// メッセージ表示要求のイベントパラメータ
    /// </summary>
    public class VTMessageDialogEventArgs : EventArgs
    {
        private string _message;
        private string _title;
        private bool _isQuestion;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="message">メッセージID</param>
        /// <param name="title">タイトルID</param>
        /// <param name="isQuestion">true=確認(Yes/No) false=エラー・通知(OK)</param>
        public VTMessageDialogEventArgs(VTGUIMessage message, VTGUIMessage title, bool isQuestion)
            : this(VTMessageManager.getMessage(message), (int)message, VTMessageManager.getMessage(title), isQuestion)
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public VTMessageDialogEventArgs(VTMainScenarioMessage message, VTMainScenarioMessage title, bool isQuestion)
            : this(VTMessageManager.getMessage(message), (int)message, VTMessageManager.getMessage(title), isQuestion)
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public VTMessageDialogEventArgs(VTPreparationScenarioMessage message, VTPreparationScenarioMessage title, bool isQuestion)
            : this(VTMessageManager.getMessage(message), (int)message, VTMessageManager.getMessage(title), isQuestion)
        {
        }

        private VTMessageDialogEventArgs(string message, int id, string title, bool isQuestion)
        {
            // The numeric message id goes on its own line, zero-padded to six digits: id 1234
            // yields "(ID:001234)"; the title's id is not shown.
            _message = string.Format("{0}\r\n(ID:{1:000000})", message, id);
            _title = title;
            // true gives Yes/No with a question icon, and false gives a single OK with an error
            // icon.
            _isQuestion = isQuestion;
        }

        /// <summary>表示メッセージ(メッセージID付き)</summary>
        public string message { get { return _message; } }
        /// <summary>タイトル</summary>
        public string title { get { return _title; } }
        /// <summary>ボタン</summary>
        public MessageBoxButtons buttons { get { return _isQuestion ? MessageBoxButtons.YesNo : MessageBoxButtons.OK; } }
        /// <summary>アイコン</summary>
        public MessageBoxIcon icon { get { return _isQuestion ? MessageBoxIcon.Question : MessageBoxIcon.Error; } }
    }
}
