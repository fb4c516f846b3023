using System.Windows.Forms;
using Jp.Co.Sony.VersionupTool.GUI;
using System;

namespace Jp.Co.Sony.VersionupTool.ScenarioControl
{
    /// <summary>
    /// シナリオコントローラインターフェイス
    /// </summary>
    public interface IVTScenarioController : IDisposable
    {
        #region "メッセージイベント"
        /// <summary>
        /// ユーザへの進捗表示のイベントハンドラ
        /// </summary>
        event VTProgressUpdate progressEvent;
        /// <summary>
        /// ユーザへのメッセージ表示のイベントハンドラ
        /// </summary>
        event ShowMessageDialog messageEvent;

        #endregion

        #region "publick safe propety"

        /// <summary>
        /// 製品ID(ProductId)設定
        /// </summary>
        string productId { set; }

        /// <summary>
        /// ソフトバージョン(Version)設定
        /// </summary>
        string version { set; }

        /// <summary>
        ///メインシナリオかを取得する
        /// </summary>
        bool isMain { get; }

        /// <summary>
        /// リブートシナリオかを取得する
        /// </summary>
        bool isReboot { get; }

        #endregion

        #region "publick safe method"
        /// <summary>
        /// シナリオの実行を行う
        /// </summary>
        void execute();

        /// <summary>
        /// ユーザへの進捗表示ダイアログの"同意する"、"OK"ボタン押下処理
        /// </summary>
        void okButtonClick(VTStepProgressType type);

        /// <summary>
        /// ユーザへの進捗表示ダイアログの"同意しない"、"キャンセル"ボタン押下処理
        /// </summary>
        void cancelButtonClick(VTStepProgressType type);

        /// <summary>
        /// ユーザが入力した結果にて処理を継続する
        /// </summary>
        /// <param name="result"></param>
        void messageResult(DialogResult result);

        /// <summary>
        /// 現在処理中のシナリオで死活監視を必要とする場合のリスポンス処理
        /// </summary>
        /// <param name="type"></param>
        void eventProc(VTEventProcType type);
        #endregion
    }
}
