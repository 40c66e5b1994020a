/*
 * Tests drive the advanced message helper end to end in this process through HelperRun, which sets
 * up agent data, a running target process and the ACACTION_* environment, then runs Main while
 * steps act on the open window. Each test reads back what the helper left behind: the exit code,
 * the secure exit event file, justification files or the approval request file. The approval tests
 * depend on the order of calls: Show creates or finds a request, Answer sets its Status, and a
 * later step or Show reacts to it. One test starts the built helper as a separate process, which
 * inherits the environment HelperRun set.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using PrivilegeManager.AdvMessageAction;
using Xunit;

namespace AdvMessageAction.Tests
{
    public class AdvMessageActionTests
    {
        [Fact]
        public void NoArgumentEndsWithErrorExitCode()
        {
            // With no arguments there is no action to show, so Main returns the error exit code
            // 100 at once.
            Assert.Equal(100, HelperRun.Main(new string[0]));
        }

        [Fact]
        public void MissingPayloadOrArgumentEndsWithoutWindow()
        {
            bool opened = false;
            // The step records that a window opened and closes it, so a wrong result fails the
            // assertion instead of blocking the test.
            Func<Form, bool> closeWindow = form => { opened = true; form.Close(); return true; };

            using (new HelperRun())
            {
                // The payload is in place but policyId is missing, so the action cannot be shown.
                Assert.Equal(100, HelperRun.Main(new[] { "/actionId:" + HelperRun.WarningActionId }, closeWindow));
                // Clearing the target PID leaves both arguments present but the payload
                // incomplete, which tests the other half of the rule.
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
                    // The HTML is held in the form's private _htmlPage field, so reflection is the
                    // only way to check the replaced tokens.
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
                // The first Show cancels and must leave no secure exit event file; the second
                // continues on the same run and must create it.
                Assert.Equal(100, run.Show(HelperRun.WarningActionId, form => HelperRun.Click(form, "cancelButton")));
                Assert.False(File.Exists(run.SecureExitEvent));

                Assert.Equal(0, run.Show(HelperRun.WarningActionId, form => HelperRun.Click(form, "continueButton")));
                Assert.True(File.Exists(run.SecureExitEvent));
            }
        }

        [Fact]
        public void HelperEndsWhenTargetEnds()
        {
            // The built exe runs under mono as a child process, so it inherits the ACACTION_*
            // variables the HelperRun constructor just set.
            using (HelperRun run = new HelperRun())
            using (var helper = HelperRun.Start("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AdvMessageAction.exe")}\" /actionId:{HelperRun.WarningActionId} /policyId:{HelperRun.PolicyId}"))
            {
                try
                {
                    // The helper must still be running after 3 seconds while the target lives,
                    // then exit within 10 seconds once the target is killed.
                    Assert.False(helper.WaitForExit(3000));
                    run.Target.Kill();
                    Assert.True(helper.WaitForExit(10000));
                    Assert.Equal(100, helper.ExitCode);
                }
                finally
                {
                    // If an assertion fails while the helper is still up, it is killed so it does
                    // not outlive the test.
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
            // A copy of the target binary under the name Narrator runs for 600 seconds, so a
            // process of that name exists while the window is shown.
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

        [Fact]
        public void JustificationIsRecordedWithTheAgent()
        {
            string secondaryFile = Path.GetTempFileName();

            // The secondary file path is passed as an argument on the target's command line, and
            // its hash is expected in SecondaryFileHahes.
            using (HelperRun run = new HelperRun($"{HelperRun.TargetPath} \"{secondaryFile}\""))
            {
                Assert.Equal(0, run.Show(HelperRun.JustificationActionId, form => HelperRun.Type(form, "monthly report") && HelperRun.Click(form, "continueButton")));

                // Single requires exactly one justification file to have been written for the one
                // Continue click.
                XElement justification = XElement.Load(Directory.GetFiles(Path.Combine(run.DataFolder, "Justifications")).Single());
                Assert.Equal("monthly report", HelperRun.Value(justification, "Justification"));
                Assert.Equal(HelperRun.PolicyId, HelperRun.Value(justification, "PolicyId"));
                Assert.StartsWith("S-1-", HelperRun.Value(justification, "UserSid"));
                // Hashes are compared as uppercase hex without dashes, the form Sha1 produces, and
                // only checked with Contains, so the element may list more than one.
                Assert.Contains(HelperRun.Sha1(HelperRun.TargetPath), HelperRun.Value(justification, "FileHahes"));
                Assert.Contains(HelperRun.Sha1(HelperRun.ParentPath), HelperRun.Value(justification, "ParentFileHahes"));
                Assert.Contains(HelperRun.Sha1(secondaryFile), HelperRun.Value(justification, "SecondaryFileHahes"));
                Assert.True(File.Exists(run.SecureExitEvent));
            }

            File.Delete(secondaryFile);
        }

        [Fact]
        public void JustificationWithoutReasonSendsNothing()
        {
            using (HelperRun run = new HelperRun())
            {
                string status = null;

                // The first step clicks Continue with the reason box left empty. The second step
                // reads the status label and then cancels, so the run ends with 100.
                Assert.Equal(100, run.Show(HelperRun.JustificationActionId,
                    form => HelperRun.Click(form, "continueButton"),
                    form => (status = HelperRun.Status(form)) != null && HelperRun.Click(form, "cancelButton")));

                Assert.Equal("Please enter a reason.", status);
                // No Justifications folder may exist, so a refused Continue must not write any
                // file at all.
                Assert.False(Directory.Exists(Path.Combine(run.DataFolder, "Justifications")));
            }
        }

        [Fact]
        public void ApprovedRequestLetsTargetGoOnAndIsConsumed()
        {
            using (HelperRun run = new HelperRun())
            {
                XElement request = null;

                // The second step loads the pending request before answering it, so the assertions
                // below see it as it was first written.
                Assert.Equal(0, run.Show(HelperRun.ApprovalActionId,
                    form => HelperRun.Type(form, "monthly report") && HelperRun.Click(form, "requestApprovalButton"),
                    form => (request = XElement.Load(run.ApprovalRequestFile)) != null && run.Answer("Approved")));

                Assert.Equal("Pending", HelperRun.Value(request, "Status"));
                Assert.Equal("monthly report", HelperRun.Value(request, "UserReason"));
                Assert.Equal(HelperRun.TargetPath, HelperRun.Value(request, "FilePath"));
                Assert.Equal(HelperRun.Sha1(HelperRun.TargetPath), HelperRun.Value(request, "Hash.SHA1"));
                Assert.Equal(HelperRun.Sha1(HelperRun.ParentPath), HelperRun.Value(request, "ParentHash.SHA1"));
                // The request keeps the full command line the constructor put in
                // ACACTION_TARGET_COMMANDLINE, here the target path followed by 600.
                Assert.Equal(HelperRun.TargetPath + " 600", HelperRun.Value(request, "Commandline"));
                Assert.Equal("true", HelperRun.Value(request, "OfflineFallbackEnabled"));
                // The file is loaded again after the run, because consuming an approved request
                // adds ConsumedMetadata to it.
                Assert.NotNull(HelperRun.Value(XElement.Load(run.ApprovalRequestFile), "ConsumedMetadata"));
                Assert.True(File.Exists(run.SecureExitEvent));
            }
        }

        [Fact]
        public void DeniedRequestOffersOnlyCloseAndIsNotConsumed()
        {
            using (HelperRun run = new HelperRun())
            {
                bool onlyClose = false;

                // The first step answers Denied right after the request is sent. The second step
                // returns false until the status shows the denial, so it waits for the helper to
                // notice.
                Assert.Equal(100, run.Show(HelperRun.ApprovalActionId,
                    form => HelperRun.Type(form, "monthly report") && HelperRun.Click(form, "requestApprovalButton") && run.Answer("Denied"),
                    form =>
                    {
                        if (HelperRun.Status(form) != "Your request was denied.")
                        {
                            return false;
                        }
                        onlyClose = !HelperRun.Find<Button>(form, "requestApprovalButton").Visible && HelperRun.Find<Button>(form, "cancelButton").Text == "Close";
                        return HelperRun.Click(form, "cancelButton");
                    }));

                Assert.True(onlyClose);
                // A denied request stays unconsumed and the target is not let go on.
                Assert.Null(HelperRun.Value(XElement.Load(run.ApprovalRequestFile), "ConsumedMetadata"));
                Assert.False(File.Exists(run.SecureExitEvent));
            }
        }

        [Fact]
        public void ExistingRequestIsWaitedOnAndOnceApprovedLetsTargetGoOn()
        {
            using (HelperRun run = new HelperRun())
            {
                string status = null;
                // This first run only creates a pending request and then cancels, leaving the
                // request file in the Approvals folder.
                run.Show(HelperRun.ApprovalActionId, form => HelperRun.Type(form, "monthly report") && HelperRun.Click(form, "requestApprovalButton") && HelperRun.Click(form, "cancelButton"));

                // A second Show finds the existing request and waits on it instead of asking for a
                // reason again.
                Assert.Equal(100, run.Show(HelperRun.ApprovalActionId, form => (status = HelperRun.Status(form)) != null && HelperRun.Click(form, "cancelButton")));
                Assert.Equal("Your request is waiting for an approver.", status);

                run.Answer("Approved");
                // Once the request is approved, this Show returns 0 even though its only step
                // clicks Cancel.
                Assert.Equal(0, run.Show(HelperRun.ApprovalActionId, form => HelperRun.Click(form, "cancelButton")));
                Assert.NotNull(HelperRun.Value(XElement.Load(run.ApprovalRequestFile), "ConsumedMetadata"));
            }
        }

        [Fact]
        public void FailedRequestIsShownAndMayBeTriedAgain()
        {
            using (HelperRun run = new HelperRun())
            {
                string approvals = Path.Combine(run.DataFolder, "Approvals");
                // A plain file is put where the Approvals folder goes, so the first request cannot
                // be stored there; it is deleted before the retry so the second request succeeds.
                File.WriteAllText(approvals, "");
                string error = null;
                string status = null;

                run.Show(HelperRun.ApprovalActionId,
                    form => HelperRun.Type(form, "monthly report") && HelperRun.Click(form, "requestApprovalButton"),
                    form =>
                    {
                        error = HelperRun.Status(form);
                        File.Delete(approvals);
                        return HelperRun.Click(form, "requestApprovalButton");
                    },
                    form => (status = HelperRun.Status(form)) != null && HelperRun.Click(form, "cancelButton"));

                Assert.NotEmpty(error);
                // The error must fit the status label as one line, so it must not contain a line
                // break.
                Assert.DoesNotContain("\n", error);
                Assert.Equal("Your request is waiting for an approver.", status);
            }
        }
    }
}
