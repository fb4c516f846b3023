/*
 * Application entry point. If another instance is already running, it brings that instance's
 * window forward and exits. Otherwise it initializes shared settings, logging and messages, in
 * that order, then checks for Administrator rights and runs the main form. Message text follows
 * the current culture's locale ID unless a single /US argument forces 1033. Without Administrator
 * rights it shows a localized error and exits before any form opens.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Jp.Co.Sony.VersionupTool.CommonUtility;
using Jp.Co.Sony.VersionupTool.LogUtility;

namespace Jp.Co.Sony.VersionupTool
{
    static class Program
    {
        [DllImport("USER32.DLL", CharSet = CharSet.Auto)]
        private static extern int ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("USER32.DLL", CharSet = CharSet.Auto)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetSystemDefaultLCID();

		/// <summary>
		/// 二重起動チェック
		/// カレントプロセス名と同じ名前を持つプロセスを取得する
		/// (ツールを動かしながらバージョンアップを進めないため)
		/// </summary>
		/// <returns>
		/// true : カレントプロセスと同名のプロセスが起動している
		/// false： カレントプロセスと同名のプロセスが起動していない
		/// </returns>
		public static bool showPrevProcess()
        {
            // カレントプロセスの取得
            System.Diagnostics.Process cur = System.Diagnostics.Process.GetCurrentProcess();
            // カレントプロセスと同じ名前を持つプロセスを取得する
            System.Diagnostics.Process[] ps = System.Diagnostics.Process.GetProcessesByName(cur.ProcessName);

            // The same-named process list includes this process, so its ID is excluded from the
            // check.
            int currentID = cur.Id;
            // 調べる
            foreach (System.Diagnostics.Process p in ps)
            {
                // 現在のプロセスと比較
                if (p.Id != currentID)
                {
                    // 最小化されている時は元に戻す
                    ShowWindow(p.MainWindowHandle, 1);

                    // 手前に表示
                    SetForegroundWindow(p.MainWindowHandle);
                    // Returns at the first other instance found, after showing its window with
                    // SW_SHOWNORMAL (1) and bringing it to the front.
                    return true;
                }
            }
            // No other process has this name, so startup continues.
            return false;
        }

        /// <summary>
        /// メインのエントリ ポイント
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
			//ツール二重起動
			if (!showPrevProcess())
            {
                // *** 初期処理 *** //

                // 表示
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // メインスレッド 未処理例外判定方法登録
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

                // 共通定数初期化
                VTCommonEditor.initialize();

                // 出力するログです。
                VTLogManager.initialize(VTCommonEditor.isLogEnabled);

                int lcid = Application.CurrentCulture.LCID;

                // The logger is created only after VTLogManager.initialize above has run.
                IVTLogger _log = VTLogManager.getLogger(typeof(Program));
                _log.debug("Get locale id :" + lcid.ToString());

                // Exactly one argument equal to /US in any letter case, such as "/us", forces
                // 1033; with any other number of arguments the culture's locale ID is kept.
                if ((args.Length == 1) && (args[0].ToUpper() == "/US"))
                {
                    lcid = 1033;				// 英語版固定の場合
                }
                // Must run before the rights check below, because that check's error box reads its
                // text from the message tables.
                VTMessageManager.initialize(lcid);

                // アプリケーションがAdministrators権限で起動されているか判定
                System.Security.Principal.WindowsPrincipal wp =
                    new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());

                // The literal 30406 equals DriverInstallAccessDeniedErrorDialogMessage and is
                // formatted as "(ID:030406)" by the 000000 pattern.
                if (!wp.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
                {
                    // 起動されていなければ、エラーを表示して終了する
                    System.Windows.Forms.MessageBox.Show(
                        string.Format("{0}\r\n(ID:{1:000000})",
                            VTMessageManager.getMessage(VTPreparationScenarioMessage.DriverInstallAccessDeniedErrorDialogMessage),
                            30406),
                        VTMessageManager.getMessage(VTPreparationScenarioMessage.DriverInstallAccessDeniedErrorDialogTitle),
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                    // Returns without running the form, which ends the process.
                    return;
                }

                // Blocks on the message loop until the main form closes.
                Application.Run(new GUI.VTMainForm());
            }
        }
    }
}
