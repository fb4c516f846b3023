using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Jp.Co.Sony.VersionupTool.CommonUtility;
using Jp.Co.Sony.VersionupTool.GUI;
using Jp.Co.Sony.VersionupTool.LogUtility;
using Jp.Co.Sony.VersionupTool.ScenarioControl;
using VTCameraStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jp.Co.Sony.VersionupTool.Tests
{
    /// <summary>
    /// Plays the window's part around VTScenarioIntegratedController: puts the package and the
    /// driver inf where the program looks for them (Application.StartupPath: under dotnet test,
    /// the test host's folder), reads the progress, answers the dialogs,
    /// clicks the buttons, reports the camera's plugging and records the exit.
    /// </summary>
    internal sealed class ScenarioHost : IVTMainThreadInvoker, IDisposable
    {
        private const int TIMEOUT_MS = 60 * 1000;

        private readonly List<string> _files = new List<string>();
        private readonly List<VTCamera> _cameras = new List<VTCamera>();
        private VTStepProgressType _lastStep;
        private volatile bool _exited;

        public readonly VTScenarioIntegratedController controller;

        public ScenarioHost(byte[] package, int infCount = 1)
        {
            VTMessageManager.initialize(1033);
            string usbDir = Path.Combine(Path.GetTempPath(), "vt-usb-test");
            if (Directory.Exists(usbDir))
            {
                Directory.Delete(usbDir, true);
            }
            Environment.SetEnvironmentVariable("VT_USB_DIR", usbDir);

            string startup = Application.StartupPath;
            foreach (string old in Directory.GetFiles(startup, "*.pkg"))
            {
                File.Delete(old);
            }
            foreach (string old in Directory.GetFiles(startup, "USBSER_*.inf"))
            {
                File.Delete(old);
            }
            if (package != null)
            {
                _files.Add(Path.Combine(startup, "update.pkg"));
                File.WriteAllBytes(_files[0], package);
            }
            for (int i = 0; i < infCount; i++)
            {
                string inf = Path.Combine(startup, "USBSER_PMWEX1" + (i == 0 ? "" : i.ToString()) + ".inf");
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "USBSER_PMWEX1.inf"), inf, true);
                _files.Add(inf);
            }

            controller = new VTScenarioIntegratedController(this);
            controller.executeScenario();
        }

        public static byte[] package(string lens = "0050")
        {
            return VTPackageMaker.makePackage("PMW-EX1", VTPackageMaker.makeLensBinary(lens), int.Parse(lens));
        }

        /// <summary>
        /// Runs body in the working folder NAME under the temp folder, where vtlog.bin and vtlog.log
        /// are read and written, with no vtlog.log at first; afterwards the log is off and
        /// VTCommonEditor back to its defaults (a null _common makes the next call create a fresh one).
        /// </summary>
        public static void inWorkingFolder(string name, Action body)
        {
            string dir = Path.Combine(Path.GetTempPath(), name);
            Directory.CreateDirectory(dir);
            string old = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try
            {
                File.Delete("vtlog.log");
                body();
            }
            finally
            {
                VTLogManager.initialize(false);
                typeof(VTCommonEditor).GetField("_common", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                Environment.CurrentDirectory = old;
            }
        }

        public void applicationExitInvoke(VTExitEventArgs e)
        {
            _exited = true;
        }

        private static T waitFor<T>(Func<T> poll, string what) where T : class
        {
            for (int waited = 0; waited < TIMEOUT_MS; waited += 50)
            {
                T value = poll();
                if (value != null)
                {
                    return value;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("waiting for " + what);
        }

        /// <summary>Waits until the window would show this text with these buttons, noting the steps shown meanwhile.</summary>
        public VTProgressEventArgs waitStep(string message, VTStepButtons buttons)
        {
            return waitFor(() =>
            {
                VTProgressEventArgs now = controller.nowEventArgs;
                if (now != null && now.type == VTProgressType.step && now.nowStep != VTStepProgressType.NonStepUp)
                {
                    _lastStep = now.nowStep;
                }
                return (now != null && now.message == message && now.buttons == buttons) ? now : null;
            }, message);
        }

        public VTProgressEventArgs waitStep(VTMainScenarioMessage message, VTStepButtons buttons)
        {
            return waitStep(VTMessageManager.getMessage(message), buttons);
        }

        /// <summary>OK (true) or Cancel (false) on the last step shown, as the window clicks them.</summary>
        public void click(bool isOK)
        {
            controller.onClick(_lastStep, isOK);
        }

        /// <summary>Waits for a dialog, checks its message id and answers it.</summary>
        public void answerDialog(int messageId, DialogResult result)
        {
            VTMessageDialogEventArgs dialog = waitFor(() => controller.deQueue, "dialog " + messageId);
            Assert.EndsWith(string.Format("(ID:{0:000000})", messageId), dialog.message);
            controller.messageResult(result);
        }

        public void waitExit()
        {
            waitFor(() => _exited ? "" : null, "exit");
        }

        public VTCamera plug(string model = "PMW-EX1", string lens = "0045", bool battery = false)
        {
            VTCamera camera = new VTCamera("cam" + _cameras.Count, model, "1.10_0123", lens, battery);
            _cameras.Add(camera);
            camera.plug();
            controller.deviceEvent(VTEventProcType.DeviceConnect);
            return camera;
        }

        public void unplug(VTCamera camera)
        {
            camera.unplug();
            controller.deviceEvent(VTEventProcType.DeviceRemove);
        }

        public void Dispose()
        {
            controller.Dispose();
            foreach (VTCamera camera in _cameras)
            {
                camera.Dispose();
            }
            foreach (string file in _files)
            {
                File.Delete(file);
            }
        }
    }
}
