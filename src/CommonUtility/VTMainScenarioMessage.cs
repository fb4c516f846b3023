/*
 * Message IDs for each step of the main update flow, from the USB connection check through to
 * success. VTMessageManager.getMessage casts a value to int and looks it up in the current
 * language's table, and returns an empty string when that key is absent. These values share that
 * one int-keyed table with VTGUIMessage and VTPreparationScenarioMessage. Their range of 40101 to
 * 110202 does not overlap the ranges shown for those enums, and any new value must stay clear of
 * them too. Dialog IDs come in pairs: an odd Title ID, followed by the Message ID one higher.
 */
namespace Jp.Co.Sony.VersionupTool.CommonUtility
{
    /// <summary>
    /// メイン工程メッセージID
    /// </summary>
    public enum VTMainScenarioMessage
    {
        //USB接続チェック
        USBConnectCheckInit = 40101,
        /// <summary>
        /// The shown values follow a step, group, item layout, so 40102 reads as step 4, group 01,
        /// item 02; steps 1 to 3 are in VTPreparationScenarioMessage.
        /// </summary>
        USBConnectCheck = 40102,
        USBConnectStopButton = 40103,

        /// <summary>
        /// Group 04 of step 4 holds the prompt and buttons for more than one connected camera, with
        /// 40403 and 40404 as its Title and Message pair.
        /// </summary>
        GetPluralCamerasText = 40401,
        GetPluralCamerasStopButton = 40402,
        GetPluralCamerasTitle = 40403,
        GetPluralCamerasMessage = 40404,

        /// <summary>
        /// The no-USB dialog continues the 04 group numbering rather than opening a new group.
        /// </summary>
        NoUSBConnectTitle = 40405,
        NoUSBConnectMessage = 40406,

        /// <summary>
        /// Group 05 of step 4 holds only the connection error dialog pair.
        /// </summary>
        ConnectionErrorTitle = 40501,
        ConnectionErrorMessage = 40502,

        //疎通確認
        CommunicateCheckText = 50101,

        /// <summary>
        /// Each step 5 error is looked up as two IDs, for example 50303 for the serial port name
        /// fault title and 50304 for its message.
        /// </summary>
        CommunicateErrorTitle = 50301,
        CommunicateErrorMessage = 50302,
        SerialPortNameGetFaultTitle = 50303,
        SerialPortNameGetFaultMessage = 50304,
        CannotSerialPortOpenTitle = 50305,
        CannotSerialPortOpenMessage = 50306,
        PasswordSendErrorTitle = 50307,
        PasswordSendErrorMessage = 50308,
        PasswordSendTimeoutTitle = 50309,
        PasswordSendTimeoutMessage = 50310,
        PasswordToNoMatchTitle = 50311,
        PasswordToNoMatchMessage = 50312,

        /// <summary>
        /// The connection order error extends group 503 after the password pairs.
        /// </summary>
        ConnectionOrderErrorTitle = 50313,
        ConnectionOrderErrorMessage = 50314,

        //電池種別入力・電源ケーブル警告
        BatteryTypeCheckText = 60101,

        /// <summary>
        /// The battery-drive prompt keeps its text and both buttons in group 03, while its dialog
        /// pair sits in group 05 at 60501 and 60502.
        /// </summary>
        BatteryDriveNowText = 60301,
        BatteryDriveNowOkButton = 60302,
        BatteryDriveNowStopButton = 60303,

        BatteryTypeNotConfirmTitle = 60401,
        BatteryTypeNotConfirmMessage = 60402,
        /// <summary>
        /// Send, send-timeout, ack-timeout and ack-format failures each get their own Title and
        /// Message pair, so the dialog names the exact point of failure.
        /// </summary>
        SysstatusSendFaultTitle = 60403,
        SysstatusSendFaultMessage = 60404,
        SysstatusSendTimeoutTitle = 60405,
        SysstatusSendTimeoutMessage = 60406,
        SysstatusAckReceiveTimeoutTitle = 60407,
        SysstatusAckReceiveTimeoutMessage = 60408,
        SysstatusAckReceiveFormatErrorTitle = 60409,
        SysstatusAckReceiveFormatErrorMessage = 60410,
        BatteryDriveNowTitle = 60501,
        BatteryDriveNowMessage = 60502,

        //機種情報確認
        MachineInfoCheckText = 70101,
        /// <summary>
        /// The no-update-needed prompt is group 03 of step 7, and its dialog pair is 70601 and
        /// 70602 further down.
        /// </summary>
        VersionUpUnnecessaryText = 70301,
        VersionUpUnnecessaryStopButton = 70302,

        /// <summary>
        /// Group 04 of step 7 runs on to item 36, with one pair for each failing exchange: machine
        /// name, version, mode change, lens version and unsupported version.
        /// </summary>
        MachineDisharmonyTitle = 70401,
        MachineDisharmonyMessage = 70402,
        GetMachineNameFaultTitle = 70403,
        GetMachineNameFaultMessage = 70404,
        ReadmachinenameSendFaultTitle = 70405,
        ReadmachinenameSendFaultMessage = 70406,
        ReadmachinenameSendTimeoutTitle = 70407,
        ReadmachinenameSendTimeoutMessage = 70408,
        ReadmachinenameAckReceiveTimeoutTitle = 70409,
        ReadmachinenameAckReceiveTimeoutMessage = 70410,
        ReadmachinenameAckReceiveFormatErrorTitle = 70411,
        ReadmachinenameAckReceiveFormatErrorMessage = 70412,
        VerSendFaultTitle = 70413,
        VerSendFaultMessage = 70414,
        VerSendTimeoutTitle = 70415,
        VerSendTimeoutMessage = 70416,
        VerAckReceiveTimeoutTitle = 70417,
        VerAckReceiveTimeoutMessage = 70418,
        ModeChangeSendFaultTitle = 70419,
        ModeChangeSendFaultMessage = 70420,
        ModeChangeSendTimeoutTitle = 70421,
        ModeChangeSendTimeoutMessage = 70422,
        ModeChangeReceiveTimeoutTitle = 70423,
        ModeChangeReceiveTimeoutMessage = 70424,
        ModeChangeFaultTitle = 70425,
        ModeChangeFaultMessage = 70426,
        LensVerSendFaultTitle = 70427,
        LensVerSendFaultMessage = 70428,
        LensVerSendTimeoutTitle = 70429,
        LensVerSendTimeoutMessage = 70430,
        LensVerReceiveTimeoutTitle = 70431,
        LensVerReceiveTimeoutMessage = 70432,
        LensVerFormatErrorTitle = 70433,
        LensVerFormatErrorMessage = 70434,
        UnSupportedVersionTitle = 70435,
        UnSupportedVersionMessage = 70436,

        /// <summary>
        /// The version ack format error sits in group 05, apart from the other version errors in
        /// group 04.
        /// </summary>
        VerAckReceiveFormatErrorTitle = 70501,
        VerAckReceiveFormatErrorMessage = 70502,

        VersionUpUnnecessaryTitle = 70601,
        VersionUpUnnecessaryMessage = 70602,
        ModeNotCameraTitle = 70603,
        ModeNotCameraMessage = 70604,

        /// <summary>
        /// Mode-data and system-status errors continue the 06 group after the mode pair.
        /// </summary>
        NonGetModeDataTitle = 70605,
        NonGetModeDataMessage = 70606,

        CheckSysStatusDeviceErrorTitle = 70607,
        CheckSysStatusDeviceErrorMessage = 70608,
        CheckSysStatusReceiveTimeoutTitle = 70609,
        CheckSysStatusReceiveTimeoutMessage = 70610,

        //バージョンアップ開始
        StartVersionUpText = 80101,
        /// <summary>
        /// The start buttons follow the prompt text 80101; the cancel dialog pair is 80201 and
        /// 80202.
        /// </summary>
        StartVersionUpOKButton = 80102,
        StartVersionUpStopButton = 80103,

        StartVersionUpCancelTitle = 80201,
        StartVersionUpCancelMessage = 80202,

        //バージョンアップを実施中
        ExecuteUpdateText = 90101,
        ExecuteUpdateStopButton = 90102,
        /// <summary>
        /// The abort-in-progress text and the abort-completed text use groups 03 and 04 of step 9.
        /// </summary>
        ExecuteUpdateAbortText = 90301,
        UpdateAbortComplitedText = 90401,
        UpdateAbortComplitedStopButton = 90402,

        //暗号化バイナリ展開準備
        BinaryPackageErrorTitle = 90601,
        BinaryPackageErrorMessage = 90602,
        EncryptBinaryPackegeNotFoundTitle = 90603,
        EncryptBinaryPackegeNotFoundMessage = 90604,
        EncryptBinaryPackegeNotReadTitle = 90605,
        EncryptBinaryPackegeNotReadMessage = 90606,
        CannotGetDecryptKeyTitle = 90607,
        CannotGetDecryptKeyMessage = 90608,
        ExtractBinaryPackegeFaultTitle = 90609,
        ExtractBinaryPackegeFaultMessage = 90610,
        CannotDecryptPackageTitle = 90611,
        CannotDecryptPackageMessage = 90612,
        BinaryPackegeDecompressFaultTitle = 90613,
        BinaryPackegeDecompressFaultMessage = 90614,
        BinaryPackageSumCheckFieldNoReadTitle = 90615,
        BinaryPackageSumCheckFieldNoReadMessage = 90616,
        BinaryPackageSumCheckNoMatchTitle = 90617,
        BinaryPackageSumCheckNoMatchMessage = 90618,

        //バージョンアッププロセス処理
        CommunicationFaultTitle = 90701,
        CommunicationFaultMessage = 90702,
        UpdateSendFaultTitle = 90703,
        UpdateSendFaultMessage = 90704,
        UpdateSendTimeoutTitle = 90705,
        UpdateSendTimeoutMessage = 90706,
        UpdateAckReceiveTimeoutTitle = 90707,
        UpdateAckReceiveTimeoutMessage = 90708,
        ReceivedErrorMessageTitle = 90709,
        ReceivedErrorMessageMessage = 90710,
        ReceivedUnexpectedMessageTitle = 90711,
        ReceivedUnexpectedMessageMessage = 90712,
        BinarySendErrorTitle = 90713,
        BinarySendErrorMessage = 90714,
        BinarySendTimeoutTitle = 90715,
        BinarySendTimeoutMessage = 90716,
        BinaryReceiveErrorTitle = 90717,
        BinaryReceiveErrorMessage = 90718,
        BinaryReceiveTimeoutTitle = 90719,
        BinaryReceiveTimeoutMessage = 90720,
        SerialPortCloseFaultTitle = 90721,
        SerialPortCloseFaultMessage = 90722,
        TergetUpdateErrorTitle = 90723,
        TergetUpdateErrorMessage = 90724,

        UpgradeFaultReceiveErrorTitle = 90725,
        UpgradeFaultReceiveErrorMessage = 90726,

        /// <summary>
        /// The dialog pair that confirms cancelling an update in progress.
        /// </summary>
        CancellationUpdateConfirmationTitle = 90801,
        CancellationUpdateConfirmationMessage = 90802,

        //機種再起動
        RebootConnectedMachineryText = 100101,
        /// <summary>
        /// From step 10 the step number takes two digits, so these IDs grow to six digits.
        /// </summary>
        RebootConnectedMachineryOkButton = 100102,

        //バージョンアップ成功
        UpdateSuccessText = 110101,
        /// <summary>
        /// The success button follows the text ID 110101, and 110201 and 110202 form the closing
        /// dialog pair.
        /// </summary>
        UpdateSuccessStopButton = 110102,

        UpdateSuccessEndTitle = 110201,
        UpdateSuccessEndMessage = 110202,
    }
}
