/*
 * Drives the update wizard end to end without a window. Each test builds a ScenarioHost, which
 * places the package and the driver inf and starts the scenario. The test then alternates
 * waitStep, click and answerDialog as a user would, and plugs VTCamera stubs that are listed in
 * the test USB folder. Each run ends by waiting for the exit, and disposing the host disposes the
 * controller and the cameras and deletes the placed files. The tests share the startup folder,
 * VT_USB_DIR and static managers, and the assembly disables parallel runs.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Jp.Co.Sony.VersionupTool.CommonUtility;
using Jp.Co.Sony.VersionupTool.GUI;
using Jp.Co.Sony.VersionupTool.LogUtility;
using VTCameraStub;
using Xunit;

namespace Jp.Co.Sony.VersionupTool.Tests
{
    /// <summary>
    /// The jobs of the wizard, run through VTScenarioIntegratedController as the window runs it,
    /// against the camera stand-in.
    /// </summary>
    public class ScenarioTests
    {
        /// <summary>
        /// waitStep must come before click, because click sends the answer to the step that
        /// waitStep last recorded.
        /// </summary>
        private static void acceptLicence(ScenarioHost host)
        {
            host.waitStep(VTMessageManager.licenseAgreement, VTStepButtons.OKCancel);
            host.click(true);
        }

        /// <summary>A lens binary whose Imepro block follows another block and holds another module before LensFirm.</summary>
        private static byte[] lensBinaryAfterOtherBlockAndModule(string lens)
        {
            MemoryStream s = new MemoryStream();
            Action<int[]> ints = values =>
            {
                foreach (int v in values)
                {
                    s.Write(VTPackageMaker.bigEndian(v), 0, 4);
                }
            };
            s.Write(new byte[36], 0, 36);
            // Traced layout: 36 header bytes, count 2 at 36, and table entries {2,0,16,0} and
            // {1,0,40,0} at 40 and 56, followed by block 2 at 72 and Imepro at 88. The header
            // therefore implies 72 + 16 + 40 + 16 = 144 bytes, which withMd5 reaches by appending
            // 16 bytes to the 128 written.
            ints(new[] { 2, 2, 0, 16, 0, 1, 0, 40, 0 });   // block count; table {id 2, size 16}, {Imepro, size 40}
            s.Write(new byte[16], 0, 16);                   // block 2
            // Inside Imepro, +4 holds module count 2. Module 0 sits at +8 with id 2 and digits
            // "9999" at +20, and LensFirm sits at +24 with its digits at +36. Reading the first
            // block or the first module would give id 2 or "9999" instead of the lens.
            ints(new[] { 0, 2, 2, 0, 0 });                  // Imepro: module count 2; module id 2
            s.Write(Encoding.ASCII.GetBytes("9999"), 0, 4);
            ints(new[] { 1, 0, 0 });                        // module LensFirm
            s.Write(Encoding.ASCII.GetBytes(lens), 0, 4);
            return VTPackageMaker.withMd5(s);
        }

        [Fact]
        public void packageCheckLeadsToLicenceWithPackageInfo()
        {
            // No camera is needed to reach the licence step; its options carry the product name
            // taken from the package.
            using (ScenarioHost host = new ScenarioHost(ScenarioHost.package()))
            {
                VTProgressEventArgs e = host.waitStep(VTMessageManager.licenseAgreement, VTStepButtons.OKCancel);
                Assert.Equal(VTStepProgressType.LisenceAgreement, e.nowStep);
                Assert.Equal("PMW-EX1", e.options[0]);
                // options[1] is only checked for being non-empty.
                Assert.False(string.IsNullOrEmpty(e.options[1]));
                Assert.Equal("1", e.options[2]);
            }
        }

        [Fact]
        public void declinedLicenceAsksAndExits()
        {
            using (ScenarioHost host = new ScenarioHost(ScenarioHost.package()))
            {
                host.waitStep(VTMessageManager.licenseAgreement, VTStepButtons.OKCancel);
                host.click(false);
                // Declining raises a confirmation, and Yes leads to the exit that the host
                // records.
                host.answerDialog((int)VTPreparationScenarioMessage.LicenseAgreementDialogMessage, DialogResult.Yes);
                host.waitExit();
            }
        }

        [Fact]
        public void waitsForUsbThenLogsInAndAsksForDcIn()
        {
            using (ScenarioHost host = new ScenarioHost(ScenarioHost.package()))
            {
                acceptLicence(host);
                // No camera is plugged yet, so the scenario waits at the USB step with only
                // Cancel.
                host.waitStep(VTMainScenarioMessage.USBConnectCheck, VTStepButtons.Cancel);
                // battery: true makes the stub answer the power query with 01 instead of 00.
                host.plug(battery: true);
                // the power check is answered only after the login
                host.waitStep(VTMainScenarioMessage.BatteryDriveNowText, VTStepButtons.OKCancel);
                host.click(false);
                host.answerDialog((int)VTMainScenarioMessage.BatteryDriveNowMessage, DialogResult.Yes);
                host.waitExit();
            }
        }

        [Fact]
        public void lensUpdateReachesSuccessAndTheCameraTakesTheNewLens()
        {
            using (ScenarioHost host = new ScenarioHost(ScenarioHost.package("0050")))
            {
                // Here the camera is connected before the licence is accepted, unlike in the test
                // above.
                VTCamera camera = host.plug(lens: "0045");
                acceptLicence(host);
                // model, version and lens read; the camera is asked to restart
                host.waitStep(VTMainScenarioMessage.RebootConnectedMachineryText, VTStepButtons.NoButtons);
                // VTCamera.unplug does nothing when the camera is already off, so this works
                // whether or not the stub has begun its own restart.
                host.unplug(camera);
                host.waitStep(VTMainScenarioMessage.RebootConnectedMachineryText, VTStepButtons.OK);
                // This plugs the camera directly rather than through host.plug, so no
                // DeviceConnect is sent and no second camera is registered. The OK click below is
                // what moves the scenario on.
                camera.plug();
                host.click(true);
                host.waitStep(string.Format(VTMessageManager.getMessage(VTMainScenarioMessage.StartVersionUpText), 1),
                              VTStepButtons.OKCancel);
                host.click(true);
                VTProgressEventArgs e = host.waitStep(VTMainScenarioMessage.UpdateSuccessText, VTStepButtons.Cancel);
                Assert.Equal(VTStepProgressType.ExitUpdate, e.nowStep);
                // The stub takes a new lens version only after the MD5 check and the LensFirm
                // parse succeed on the received bytes. A result of 0050 therefore shows that the
                // tool sent the lens binary decrypted and unzipped from the package.
                Assert.Equal("0050", camera.lensVersion);
                Assert.Equal(1, host.controller.updateCount);
                host.click(false);
                host.answerDialog((int)VTMainScenarioMessage.UpdateSuccessEndMessage, DialogResult.Yes);
                host.waitExit();
            }
        }

        [Fact]
        public void customPortFindsTheCameraThroughWmiAndOpensItsComPort()
        {
            ScenarioHost.inWorkingFolder("vt-customport-test", () =>
            {
                File.WriteAllText("vtlog.bin", "logenable&true\ncustomport&PID_02E2&VID_054C\n");
                VTCommonEditor.initialize();
                VTLogManager.initialize(VTCommonEditor.isLogEnabled);
                using (ScenarioHost host = new ScenarioHost(ScenarioHost.package("0050")))
                {
                    host.plug(lens: "0045");
                    acceptLicence(host);
                    VTProgressEventArgs e = host.waitStep(VTMainScenarioMessage.RebootConnectedMachineryText, VTStepButtons.NoButtons);
                    // The stub's version "1.10_0123" and lens "0045" come back formatted as "1.10
                    // (0123) Lens:0045".
                    Assert.Equal("1.10 (0123) Lens:0045", e.options[1]);
                }
                // This is read after the host is disposed but still inside the working folder,
                // where vtlog.log was written.
                Assert.Contains("PortName: COM", File.ReadAllText("vtlog.log"));
            });
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void cameraAtPackageLensNeedsNoUpdate(bool imeproAfterOtherBlock)
        {
            // Both branches build a lens of 0050 with binary version 50, the same value as
            // int.Parse("0050") in ScenarioHost.package, and the camera already has 0050.
            byte[] package = imeproAfterOtherBlock
                ? VTPackageMaker.makePackage("PMW-EX1", lensBinaryAfterOtherBlockAndModule("0050"), 50)
                : ScenarioHost.package("0050");
            using (ScenarioHost host = new ScenarioHost(package))
            {
                host.plug(lens: "0050");
                acceptLicence(host);
                VTProgressEventArgs e = host.waitStep(VTMainScenarioMessage.VersionUpUnnecessaryText, VTStepButtons.Cancel);
                Assert.Equal("1.10 (0123) Lens:0050", e.options[1]);
                host.click(false);
                host.answerDialog((int)VTMainScenarioMessage.VersionUpUnnecessaryMessage, DialogResult.Yes);
                host.waitExit();
            }
        }

        [Theory]
        [InlineData("missing", VTPreparationScenarioMessage.EncryptPackageNotFoundMessage)]
        [InlineData("md5", VTPreparationScenarioMessage.EncryptPackageSumCheckNoMatchMessage)]
        [InlineData("bandp", VTPreparationScenarioMessage.BandPVersionFormatErrorMessage)]
        public void brokenPackageStopsBeforeTheLicence(string fault, VTPreparationScenarioMessage expected)
        {
            // For "missing" the package stays null, so the host writes no update.pkg after
            // deleting any old *.pkg.
            byte[] package = null;
            if (fault != "missing")
            {
                package = VTPackageMaker.makePackage("PMW-EX1", VTPackageMaker.makeLensBinary("0050"), 50,
                                                     fault == "bandp" ? "1x10" : "1.10");
            }
            // The package ends with a 16-byte MD5, so Length - 20 is the fourth-last byte of the
            // encrypted data, and flipping it breaks the outer sum.
            if (fault == "md5")
            {
                package[package.Length - 20] ^= 0xff;
            }
            using (ScenarioHost host = new ScenarioHost(package))
            {
                // These faults show before the licence step, so the dialog is answered without any
                // click.
                host.answerDialog((int)expected, DialogResult.OK);
                host.waitExit();
            }
        }

        [Theory]
        [InlineData(0, VTPreparationScenarioMessage.DriverFileNotFoundDialogMessage)]
        [InlineData(2, VTPreparationScenarioMessage.DriverFileMoreFoundDialogMessage)]
        public void driverCheckNeedsExactlyOneInf(int infCount, VTPreparationScenarioMessage expected)
        {
            // infCount 2 places USBSER_PMWEX1.inf and USBSER_PMWEX11.inf (i = 1 appends "1").
            // infCount 0 leaves none, since the host deletes old ones first.
            using (ScenarioHost host = new ScenarioHost(ScenarioHost.package(), infCount))
            {
                // The driver check comes after the licence, so the licence is accepted first.
                acceptLicence(host);
                host.answerDialog((int)expected, DialogResult.OK);
                host.waitExit();
            }
        }

        [Theory]
        [InlineData("PMW-EX3", false, VTMainScenarioMessage.MachineDisharmonyMessage)]
        [InlineData("PMW-EX1", true, VTMainScenarioMessage.BinaryPackageSumCheckNoMatchMessage)]
        public void otherModelOrBrokenLensBinaryEndsWithError(string model, bool breakLensSum, VTMainScenarioMessage expected)
        {
            byte[] lens = VTPackageMaker.makeLensBinary("0050");
            if (breakLensSum)
            {
                // This spoils the lens binary's own MD5. makePackage computes the outer MD5
                // afterwards, so the package check passes and the fault surfaces only once the
                // lens binary is examined.
                lens[lens.Length - 1] ^= 0xff;
            }
            using (ScenarioHost host = new ScenarioHost(VTPackageMaker.makePackage("PMW-EX1", lens, 50)))
            {
                // PMW-EX3 makes the model name in the stub's dump differ from the package's
                // PMW-EX1.
                host.plug(model: model);
                acceptLicence(host);
                host.answerDialog((int)expected, DialogResult.OK);
                host.waitExit();
            }
        }
    }
}
