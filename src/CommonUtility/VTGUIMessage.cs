/*
 * Numeric IDs for main-window labels and the application exception dialog.
 * VTMessageManager.getMessage casts each value to int and looks it up in the current language's
 * table, so each value must match a key in the message resource.
 */
namespace Jp.Co.Sony.VersionupTool.CommonUtility
{
    /// <summary>
    /// GUI用メッセージID
    /// </summary>
    public enum VTGUIMessage
    {
        MainFormTitle = 1,
        ApplicationName = 2,
        AppVersionLabel = 3,
        NextVersion = 4,
        MachineVersion = 5,
        UpdateMachineCount = 6,
        NumberOfFileLabel = 7,
        TransmissionDataLabel = 8,
        Step1Label = 9,
        Step2Label = 10,
        Step3Label = 11,
        Step4Label = 12,
        Step5Label = 13,
        Step6Label = 14,
        Step7Label = 15,
        Step8Label = 16,
        Step9Label = 17,
        Step10Label = 18,
        Step11Label = 19,
        ObjectEquipmentLabel = 20,
        ConnectedEquipmentLabel = 21,
        /// <summary>
        /// Exception-dialog IDs start at 101, apart from the label range of 1 to 21.
        /// </summary>
        ApplicationExceptionTitle = 101,
        ApplicationExceptionMessage = 102,
	}
}
