using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using PrivilegeManager.AdvMessageAction;
using Xunit;

namespace AdvMessageAction.Tests
{
    public class AdvMessageActionTests
    {
        [Fact]
        public void NoArgumentEndsWithErrorExitCode()
        {
            Assert.Equal(100, HelperRun.Main(new string[0]));
        }

        [Fact]
        public void MissingPayloadOrArgumentEndsWithoutWindow()
        {
            bool opened = false;
            Func<Form, bool> closeWindow = form => { opened = true; form.Close(); return true; };

            using (new HelperRun())
            {
                Assert.Equal(100, HelperRun.Main(new[] { "/actionId:" + HelperRun.WarningActionId }, closeWindow));
                Environment.SetEnvironmentVariable("ACACTION_TARGET_PID", null);
                Assert.Equal(100, HelperRun.Main(new[] { "/actionId:" + HelperRun.WarningActionId, "/policyId:" + HelperRun.PolicyId }, closeWindow));
            }

            Assert.False(opened);
        }

        [Fact]
        public void ShowsTheActionTitledWithItsTokensReplaced()
        {
            using (HelperRun run = new HelperRun())
            {
                string title = null;
                string page = null;

                run.Show(HelperRun.WarningActionId, form =>
                {
                    title = form.Text;
                    page = (string)form.GetType().GetField("_htmlPage", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                    return HelperRun.Click(form, "cancelButton");
                });

                Assert.Equal("Security Warning", title);
                Assert.Contains("<p>sleep is not approved by your organisation. Continue only if you trust /bin/sleep.</p>", page);
            }
        }

        [Fact]
        public void WarningContinueLetsTargetGoOnAndCancelDoesNot()
        {
            using (HelperRun run = new HelperRun())
            {
                Assert.Equal(100, run.Show(HelperRun.WarningActionId, form => HelperRun.Click(form, "cancelButton")));
                Assert.False(File.Exists(run.SecureExitEvent));

                Assert.Equal(0, run.Show(HelperRun.WarningActionId, form => HelperRun.Click(form, "continueButton")));
                Assert.True(File.Exists(run.SecureExitEvent));
            }
        }

        [Fact]
        public void HelperEndsWhenTargetEnds()
        {
            using (HelperRun run = new HelperRun())
            using (var helper = HelperRun.Start("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AdvMessageAction.exe")}\" /actionId:{HelperRun.WarningActionId} /policyId:{HelperRun.PolicyId}"))
            {
                try
                {
                    Assert.False(helper.WaitForExit(3000));
                    run.Target.Kill();
                    Assert.True(helper.WaitForExit(10000));
                    Assert.Equal(100, helper.ExitCode);
                }
                finally
                {
                    if (!helper.HasExited)
                    {
                        helper.Kill();
                    }
                }
            }
        }

        [Fact]
        public void NarratorReadsMessageTextAsWindowName()
        {
            string narratorPath = Path.Combine(Path.GetTempPath(), "Narrator");
            File.Copy(HelperRun.TargetPath, narratorPath, true);

            using (var narrator = HelperRun.Start(narratorPath, "600"))
            using (HelperRun run = new HelperRun())
            {
                string name = null;
                run.Show(HelperRun.WarningActionId, form =>
                {
                    name = form.AccessibilityObject.Name;
                    return HelperRun.Click(form, "cancelButton");
                });
                narrator.Kill();

                Assert.Equal("sleep is not approved by your organisation. Continue only if you trust /bin/sleep.", name);
            }
        }
    }
}
