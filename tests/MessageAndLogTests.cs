/*
 * Checks two pieces of shared static setup: the message texts that VTMessageManager.initialize
 * picks for a locale id, and the logenable line of vtlog.bin turning vtlog.log on or off. Both
 * tests change static state and put it back, the first by reinitialising at 1033 and the second
 * through ScenarioHost.inWorkingFolder.
 */
using System;
using System.IO;
using Jp.Co.Sony.VersionupTool.CommonUtility;
using Jp.Co.Sony.VersionupTool.LogUtility;
using Xunit;

namespace Jp.Co.Sony.VersionupTool.Tests
{
    public class MessageAndLogTests
    {
        [Fact]
        public void everyMessageIsEnglishForAnyLocaleAndTheLicenceFollowsIt()
        {
            VTMessageManager.initialize(1033);
            string english = VTMessageManager.licenseAgreement;
            Assert.Contains("LICENSE", english);
            foreach (Type ids in new[] { typeof(VTGUIMessage), typeof(VTMainScenarioMessage), typeof(VTPreparationScenarioMessage) })
            {
                foreach (int id in Enum.GetValues(ids))
                {
                    Assert.False(VTMessageManager.getMessage(id) == "", ids.Name + " " + id + " has no text");
                }
            }

            // Under 127 and under 1041 the label stays "Version", and only the licence differs:
            // 127 gives the same licence text as 1033, while 1041 gives a Japanese one.
            VTMessageManager.initialize(127);
            Assert.Equal("Version", VTMessageManager.getMessage(VTGUIMessage.AppVersionLabel));
            Assert.Equal(english, VTMessageManager.getMessage(VTPreparationScenarioMessage.LicenseAgreementText));

            VTMessageManager.initialize(1041);
            Assert.Equal("Version", VTMessageManager.getMessage(VTGUIMessage.AppVersionLabel));
            Assert.Contains("使用許諾", VTMessageManager.getMessage(VTPreparationScenarioMessage.LicenseAgreementText));
            // Restores 1033 so that later tests comparing against English texts find them.
            VTMessageManager.initialize(1033);
        }

        [Fact]
        public void vtlogBinTurnsTheLogOnAndOff()
        {
            ScenarioHost.inWorkingFolder("vt-log-test", () =>
            {
                File.WriteAllText("vtlog.bin", "logenable&true\n");
                VTCommonEditor.initialize();
                // isLogEnabled is read only after VTCommonEditor.initialize, so it reflects the
                // vtlog.bin written just above.
                VTLogManager.initialize(VTCommonEditor.isLogEnabled);
                VTMessageManager.initialize(1033);
                string log = File.ReadAllText("vtlog.log");
                Assert.Contains("VTMessageManager - initialize start", log);
                Assert.Contains("VTMessageManager - initialize end", log);

                // Deleting the log first gives the final check its meaning: with logging off, no
                // vtlog.log may appear at all.
                File.Delete("vtlog.log");
                File.WriteAllText("vtlog.bin", "logenable&false\n");
                VTCommonEditor.initialize();
                VTLogManager.initialize(VTCommonEditor.isLogEnabled);
                VTMessageManager.initialize(1033);
                Assert.False(File.Exists("vtlog.log"));
            });
        }
    }
}
