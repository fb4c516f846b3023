using System;
using Jp.Co.Sony.VersionupTool.GUI;
using System.Windows.Forms;

namespace Jp.Co.Sony.VersionupTool.ScenarioControl
{
    /// <summary>
    /// シナリオ制御向けインタフェース
    /// </summary>
    public interface IVTScenarioController : IDisposable
    {
        /// <summary>
        /// 進捗イベント
        /// </summary>
        event VTProgressUpdate progressEvent;

        /// <summary>
        /// メッセージ表示イベント
        /// </summary>
        event ShowMessageDialog messageEvent;

        /// <summary>
        /// シナリオ実行処理
        /// </summary>
        void execute();

        /// <summary>
        /// okボタンクリックイベント
        /// </summary>
        /// <param name="type">呼出し元処理時のプログレス位置</param>
        void okButtonClick(VTStepProgressType type);

        /// <summary>
        /// Cancelボタンクリックイベント
        /// </summary>
        /// <param name="type">呼出し元処理時のプログレス位置</param>
        void cancelButtonClick(VTStepProgressType type);

        /// <summary>
        /// 制御対象種別判定
        /// </summary>
        bool isMain { get;}

        /// <summary>
        /// 製品ID設定
        /// </summary>
        string productId { set;}

        /// <summary>
        /// 版数設定
        /// </summary>
        string version { set; }

        /// <summary>
        /// 再起動判定取得
        /// </summary>
        bool isReboot { get; }

		/// <summary>
		/// イベント処理
		/// </summary>
		/// <param name="type">イベント種別</param>
		void eventProc(VTEventProcType type);

        /// <summary>
        /// MessageBoxの結果を受け取る
        /// </summary>
        /// <param name="result"></param>
        void messageResult(DialogResult result);
    }
}
