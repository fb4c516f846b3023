/*
 * Runs the update-preparation scenario. execute queues checkPackageInfo on the thread pool; that
 * method reports a package-check step, creates the package info and runs three checks in order,
 * and each failing check shows an error dialog and returns false. When all three pass, the
 * license-agreement step is queued with the product ID, version string and count. The GUI buttons
 * drive the rest: OK on the license or driver-check step queues searchDriver, Cancel shows a
 * confirmation dialog, and a Yes or OK answer to any dialog sends a progress event built with
 * false.
 */
using System;
using System.Windows.Forms;

using Jp.Co.Sony.VersionupTool.CommonUtility;
using Jp.Co.Sony.VersionupTool.LogUtility;
using Jp.Co.Sony.VersionupTool.GUI;
using Jp.Co.Sony.VersionupTool.PackageUtility;

namespace Jp.Co.Sony.VersionupTool.ScenarioControl
{
    /// <summary>
    /// 更新準備を担当するシナリオコントローラークラス
    /// </summary>
    class VTUpdatePreparationController : VTScenarioControlManager
    {
        /// <summary>
        /// Static, so all instances of this class share one logger, which is separate from the
        /// instance logger of the base class.
        /// </summary>
        static IVTLogger _log = VTLogManager.getLogger(typeof(VTUpdatePreparationController));

        #region "privete method"
        /// <summary>
        /// グループ２(サムチェック +  BAプロファイル)チェック
        /// </summary>
        /// <param name="packInfo"></param>
        /// <returns></returns>
        private bool sumCheck(VTPackageInfo packInfo)
        {
            VTPackageErrorType error;
            bool ret;

            using (VTLogManager.getMethodLogger(_log))
            {
                // The result is mapped as follows: NoError returns true, the two sum-check errors
                // show their own dialog and return false, and any other value shows the generic
                // package error dialog and returns false.
                error = packInfo.sumCheck;

                switch (error)
                {
                    case VTPackageErrorType.NoError:
                        ret = true;
                        break;

                    case VTPackageErrorType.SumCheckNoMatch:
                        // エラーポップアップ・処理停止
                        message(new VTMessageDialogEventArgs(
                                                VTPreparationScenarioMessage.EncryptPackageSumCheckNoMatchMessage,
                                                VTPreparationScenarioMessage.EncryptPackageSumCheckNoMatchTitle,
                                                false));
                        ret = false;
                        break;

                    case VTPackageErrorType.SumCheckNotRead:
                        // 破損ファイル？：エラーポップアップ・処理停止
                        message(new VTMessageDialogEventArgs(
                                                VTPreparationScenarioMessage.EncryptPackageSumCheckFieldNoReadMessage,
                                                VTPreparationScenarioMessage.EncryptPackageSumCheckFieldNoReadTitle,
                                                false));
                        ret = false;
                        break;

                    default:
                        // ここには来ない想定
                        message(new VTMessageDialogEventArgs(
                                            VTPreparationScenarioMessage.EncryptoPackageErrorMessage,
                                            VTPreparationScenarioMessage.EncryptoPackageErrorTitle,
                                            false));
                        ret = false;
                        break;
                }
                return ret;
            }
        }

        /// <summary>
        ///  [15]	BAProfile・Pkgファイルのファイル名と、入力パッケージバージョンのチェック
        /// </summary>
        /// <param name="packInfo"></param>
        /// <returns></returns>
        private bool checkBANDPVersion(VTPackageInfo packInfo)
        {
            VTPackageErrorType error;
            bool ret;

            using (VTLogManager.getMethodLogger(_log))
            {
                // Follows the same mapping as sumCheck: NoError passes, the two version errors get
                // their own dialogs, and any other value gets the generic error dialog.
                error = packInfo.checkBAndPVersion;

                switch (error)
                {
                    case VTPackageErrorType.NoError:
                        ret = true;
                        break;

                    case VTPackageErrorType.BAndPVersionNotRead:
                        // 破損ファイル？：エラーポップアップ・処理停止
                        message(new VTMessageDialogEventArgs(
                                                VTPreparationScenarioMessage.BandPVersionNoReadMessage,
                                                VTPreparationScenarioMessage.BandPVersionNoReadTitle,
                                                false));
                        ret = false;
                        break;

                    case VTPackageErrorType.BAndPVersionFormatError:
                        // 破損ファイル？：エラーポップアップ・処理停止
                        message(new VTMessageDialogEventArgs(
                                                VTPreparationScenarioMessage.BandPVersionFormatErrorMessage,
                                                VTPreparationScenarioMessage.BandPVersionFormatErrorTitle,
                                                false));
                        ret = false;
                        break;

                    default:
                        // ここには来ない想定
                        message(new VTMessageDialogEventArgs(
                                            VTPreparationScenarioMessage.EncryptoPackageErrorMessage,
                                            VTPreparationScenarioMessage.EncryptoPackageErrorTitle,
                                            false));
                        ret = false;
                        break;
                }
                return ret;
            }
        }

        /// <summary>
        ///  [15]		暗号化パッケージファイルのチェックをする。
        /// </summary>
        /// <param name="packInfo"></param>
        /// <returns></returns>
        private bool checkReadBinaryFile(VTPackageInfo packInfo)
        {
            VTPackageErrorType error;
            bool ret;

            using (VTLogManager.getMethodLogger(_log))
            {
                // The error value comes from packInfo.initialize, and NoError is the only value
                // that passes.
                error = packInfo.initialize;

                switch (error)
                {
                    case VTPackageErrorType.NoError:
                        ret = true;
                        break;

                    // A missing package shows the same not-found dialog that checkPackageInfo
                    // shows when createPackageInfo throws.
                    case VTPackageErrorType.EncryptoPackageNotFound:
                        // エラーポップアップ・処理停止
                        message(new VTMessageDialogEventArgs(
                                                VTPreparationScenarioMessage.EncryptPackageNotFoundMessage,
                                                VTPreparationScenarioMessage.EncryptPackageNotFoundTitle, false));
                        ret = false;
                        break;

                    case VTPackageErrorType.EncryptoPackageNotRead:
                        // 破損ファイル？：エラーポップアップ・処理停止
                        message(new VTMessageDialogEventArgs(
                                                VTPreparationScenarioMessage.EncryptPackageNoReadMessage,
                                                VTPreparationScenarioMessage.EncryptPackageNoReadTitle,
                                                false));
                        ret = false;
                        break;

                    default:
                        // ここには来ない想定
                        message(new VTMessageDialogEventArgs(
                                            VTPreparationScenarioMessage.EncryptoPackageErrorMessage,
                                            VTPreparationScenarioMessage.EncryptoPackageErrorTitle,
                                            false));
                        ret = false;
                        break;
                }
                return ret;
            }
        }

        /// <summary>
        /// パッケージファイル情報の取得
        /// </summary>
        /// <param name="state">非同期処理の引数(未使用)</param>
        private void checkPackageInfo(object state)
        {
            VTPackageInfo packInfo = null;

            using (VTLogManager.getMethodLogger(_log))
            {
                // 非同期処理をGUI側に通知
                progressStep(new VTProgressEventArgs(VTMessageManager.getMessage(VTPreparationScenarioMessage.EncryptoPackageCheckText),
                                                     VTStepProgressType.BinaryPackageCheck,
                                                     VTStepButtons.NoButtons,
                                                     null,
                                                     null));
                try
                {
                    // If this throws VTPackageInfoException, the not-found dialog is shown and
                    // nothing further is queued. The scenario then continues only through
                    // messageResult.
                    packInfo = VTPackageControlManager.createPackageInfo();
                }
                catch (VTPackageInfoException) 
                {
                    message(new VTMessageDialogEventArgs(VTPreparationScenarioMessage.EncryptPackageNotFoundMessage,
                                                         VTPreparationScenarioMessage.EncryptPackageNotFoundTitle, false));
                    packInfo = null;
                    return;
                }
                
                // packInfo is disposed when the if statement ends. The && operator stops at the
                // first failing check, so at most one error dialog appears; for example,
                // EncryptoPackageNotRead from initialize skips both sumCheck and
                // checkBANDPVersion. On success, the product ID, version string and count are
                // copied into a string array before disposal, so checkLisenceAgreement never
                // touches packInfo.
                using (packInfo)
                if ( checkReadBinaryFile(packInfo)      // Ｐｋｇファイル名チェック
                  && sumCheck(packInfo)                 // サムチェックと、BAが見つかって、できればBAProfileを読み込む。
                  && checkBANDPVersion(packInfo))       // BAProfile・Pkgファイルのファイル名と、入力パッケージバージョン
                {
                    // License Agreement を表示する。
                    executeProgram(checkLisenceAgreement, new String[] {packInfo.productId,
                                                                          packInfo.versionString,
                                                                          packInfo.count.ToString()});
                }
            }
        }

        /// <summary>
        /// ドライバーの検索を行う
        /// </summary>
        /// <param name="state"></param>
        private void searchDriver(object state)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                // The true or false state sent from okButtonClick is not read, and a default
                // VTProgressEventArgs is sent in every case.
                progressStep(new VTProgressEventArgs());
            }
        }

        /// <summary>
        /// 使用許諾契約書のチェック
        /// </summary>
        /// <param name="state">非同期処理の引数(GUIで渡した引数)</param>
        private void checkLisenceAgreement(object state)
        {
            // 進捗をGUIに通知する。
            progressStep(new VTProgressEventArgs(VTMessageManager.getMessage(VTPreparationScenarioMessage.LicenseAgreementText),
                                                VTStepProgressType.LisenceAgreement,
                                                VTStepButtons.OKCancel,
                                                VTMessageManager.getMessage(VTPreparationScenarioMessage.LicenseAgreementAcceptButton),
                                                VTMessageManager.getMessage(VTPreparationScenarioMessage.LicenseAgreementStopButton),
                                                state as string[]));
        }
        #endregion

        #region  "publick method"
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public VTUpdatePreparationController()
        {
        }

        /// <summary>
        /// 終了処理
        /// </summary>
        public override void Dispose()
        {

        }
        #endregion

        #region "publick safe propety"
        /// <summary>
        ///メインシナリオかを取得する
        /// </summary>
        public override bool isMain
        {
            // Both flags return false, which marks this controller as neither the main scenario
            // nor the reboot scenario.
            get { return false; }
        }
        /// <summary>
        /// リブートシナリオかを取得する
        /// </summary>
        public override bool isReboot
        {
            get { return false; }
        }
        #endregion

        #region "publick safe method"
        /// <summary>
        /// シナリオの実行を行う
        /// </summary>
        public override void execute()
        {
            // execute returns at once, and all the checking work and its events run on a
            // thread-pool thread.
            using (VTLogManager.getMethodLogger(_log))
            {
                // パッケージファイルのチェック
                executeProgram(checkPackageInfo);
            }
        }

        /// <summary>
        /// タイムアウトさせる
        /// </summary>
        protected override void timeout(object status)
        {
            // Unboxing requires status to be a VTStepProgressType, which holds for comm timers
            // armed through timerStart.
            VTStepProgressType statusType = ((VTStepProgressType)status);

            // Calls the base method so the comm timer slot is cleared and disposed.
            base.timeout(status);
        }

        /// <summary>
        /// 使用許諾契約書画面のOKボタンが押下された場合の処理
        /// </summary>
        public override void okButtonClick(VTStepProgressType type)
        {
            // OK on the license step queues searchDriver with true, and OK on the driver-check
            // step queues it with false. Any other step type is ignored.
            switch (type)
            {
                case VTStepProgressType.LisenceAgreement:
                    // ドライバーの検索を行う
                    executeProgram(searchDriver, true);
                    break;

                case VTStepProgressType.DeviceDriverCheck:
                    // ドライバーの検索を行う
                    executeProgram(searchDriver, false);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// メッセージダイアログでユーザが入力した結果の処理
        /// </summary>
        public override void messageResult(DialogResult result)
        {
            using (VTLogManager.getMethodLogger(_log))
            {
                // Only Yes or OK acts here. No, Cancel or any other result leaves the scenario at
                // its current step.
                if (result == DialogResult.Yes || result == DialogResult.OK)
                {
                    // 画面を終了させる。
                    progressStep(new VTProgressEventArgs(false));
                }
            }
        }

        /// <summary>
        /// 使用許諾契約書画面のキャンセルボタンが押下された場合の処理
        /// </summary>
        public override void cancelButtonClick(VTStepProgressType type)
        {
            // Cancel on the license or driver-check step only asks for confirmation, with true as
            // the third dialog argument, unlike the error dialogs. The scenario ends only when
            // messageResult later receives Yes or OK.
            switch (type)
            {
                case VTStepProgressType.LisenceAgreement:
                    // 使用許諾契約書画面でキャンセル場合の警告
                    message(new VTMessageDialogEventArgs(
                                            VTPreparationScenarioMessage.LicenseAgreementDialogMessage,
                                            VTPreparationScenarioMessage.LicenseAgreementDialogTitle,
                                            true));
                    break;

                case VTStepProgressType.DeviceDriverCheck:
                    message(new VTMessageDialogEventArgs(
                                            VTPreparationScenarioMessage.DeviceDriverCheckDialogMessage,
                                            VTPreparationScenarioMessage.DeviceDriverCheckDialogTitle,
                                            true));
                    break;

                default:
                    break;
            }
        }
        #endregion
    }
}
