/*
 * Message IDs for the preparation steps: checking the encrypted package, the license agreement and
 * the device driver check. They share VTMessageManager's single int-keyed table with the other
 * message enums, so each value must stay distinct from theirs. As in those enums, a dialog Title
 * ID is odd and its Message ID is one higher.
 */
namespace Jp.Co.Sony.VersionupTool.CommonUtility
{
    /// <summary>
    /// 準備シナリオメッセージID
    /// </summary>
    public enum VTPreparationScenarioMessage
    {
        //暗号化パッケケージ検査準備
        EncryptoPackageCheckText = 10101,

        /// <summary>
        /// Each error is looked up as two separate IDs, for example 10203 and 10204 for a package
        /// that is not found.
        /// </summary>
        EncryptoPackageErrorTitle = 10201,
        EncryptoPackageErrorMessage = 10202,
        EncryptPackageNotFoundTitle = 10203,
        EncryptPackageNotFoundMessage = 10204,
        EncryptPackageNoReadTitle = 10205,
        EncryptPackageNoReadMessage = 10206,
        EncryptPackageSumCheckFieldNoReadTitle = 10207,
        EncryptPackageSumCheckFieldNoReadMessage = 10208,
        EncryptPackageSumCheckNoMatchTitle = 10209,
        EncryptPackageSumCheckNoMatchMessage = 10210,
        BandPVersionNoReadTitle = 10211,
        BandPVersionNoReadMessage = 10212,
        BandPVersionFormatErrorTitle = 10213,
        BandPVersionFormatErrorMessage = 10214,

        //使用許諾
        LicenseAgreementText = 20101,
        /// <summary>
        /// LicenseAgreementText, just above, is never read from the table; getMessage returns the
        /// per-locale license resource for it instead.
        /// </summary>
        LicenseAgreementAcceptButton = 20102,
        LicenseAgreementStopButton = 20103,

        LicenseAgreementDialogTitle = 20301,
        LicenseAgreementDialogMessage = 20302,

        //デバイスドライバー確認
        DeivceDriverCheckText = 30101,

        DeviceNotInstallationMessage = 30301,
        DeviceNotInstallationRetryButton = 30302,
        DeviceNotInstallationStopButton = 30303,

        DriverFileNotFoundDialogTitle = 30401,
        DriverFileNotFoundDialogMessage = 30402,
        DriverInstallOtherErrorDialogTitle = 30403,
        DriverInstallOtherErrorDialogMessage = 30404,
        /// <summary>
        /// Program also shows this pair at startup when the process lacks Administrator rights.
        /// </summary>
        DriverInstallAccessDeniedErrorDialogTitle = 30405,
        DriverInstallAccessDeniedErrorDialogMessage = 30406,
        DriverFileMoreFoundDialogTitle = 30407,
        DriverFileMoreFoundDialogMessage = 30408,
        DeviceDriverCheckDialogTitle = 30501,
        DeviceDriverCheckDialogMessage = 30502,
    }
}
