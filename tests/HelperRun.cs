/*
 * Plays the agent for one test: it copies the example actions into a temporary data folder, starts
 * a target process and publishes the ACACTION_* payload and the data folder through environment
 * variables. Main then runs the helper's entry point on this thread. An Application.Idle handler
 * feeds the first visible form to each step in turn until the step returns true. Afterwards it
 * resets the program's static fields and the exit code, so the next run in the same process starts
 * clean. Dispose kills the target and deletes the folder. Parallel test runs are disabled because
 * environment variables and the WinForms application state are shared by the whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Linq;
using PrivilegeManager.AdvMessageAction;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdvMessageAction.Tests
{
    /// <summary>
    /// Plays the agent's part for one test: the example agent data in a folder of its own, a target process and the
    /// ACACTION_* payload; runs Main in this process, taking the steps on its window as they come.
    /// </summary>
    internal sealed class HelperRun : IDisposable
    {
        internal const string WarningActionId = "6a0f3c52-8d1e-4b7a-9c35-1f2e4d5a6b01";
        internal const string JustificationActionId = "6a0f3c52-8d1e-4b7a-9c35-1f2e4d5a6b02";
        internal const string ApprovalActionId = "6a0f3c52-8d1e-4b7a-9c35-1f2e4d5a6b03";
        internal const string PolicyId = "4c2e1d0b-7a69-4f58-8e37-2d1c0b9a8f76";
        internal const string TargetPath = "/bin/sleep";
        internal const string ParentPath = "/bin/sh";

        /// <summary>
        /// Each instance gets a data folder with a fresh GUID, so runs never see another test's
        /// actions, justifications or approvals.
        /// </summary>
        internal readonly string DataFolder = Path.Combine(Path.GetTempPath(), "advmessage-" + Guid.NewGuid());
        /// <summary>
        /// Field initializers run before the constructor body, so the target is already running
        /// when its Id is put in ACACTION_TARGET_PID.
        /// </summary>
        internal readonly Process Target = Start(TargetPath, "600");

        /// <summary>
        /// The default command line matches how Target is started; a test that also needs a
        /// secondary file passes its own command line.
        /// </summary>
        internal HelperRun(string commandLine = TargetPath + " 600")
        {
            Directory.CreateDirectory(Path.Combine(DataFolder, "Actions"));
            foreach (string action in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent-data", "Actions")))
            {
                File.Copy(action, Path.Combine(DataFolder, "Actions", Path.GetFileName(action)));
            }

            Environment.SetEnvironmentVariable("ARELLIA_AGENT_DATA", DataFolder);
            Environment.SetEnvironmentVariable("ACACTION_TARGET_PID", Target.Id.ToString());
            Environment.SetEnvironmentVariable("ACACTION_TARGET_PATH", TargetPath);
            Environment.SetEnvironmentVariable("ACACTION_TARGET_COMMANDLINE", commandLine);
            Environment.SetEnvironmentVariable("ACACTION_PARENT_PID", Process.GetCurrentProcess().Id.ToString());
            Environment.SetEnvironmentVariable("ACACTION_PARENT_PATH", ParentPath);
            Environment.SetEnvironmentVariable("ACACTION_SECURE_EXIT_EVENT", SecureExitEvent);
        }

        internal string SecureExitEvent => Path.Combine(DataFolder, "secure-exit-event");

        /// <summary>
        /// Single throws unless the Approvals folder holds exactly one file, so callers rely on one
        /// request per run.
        /// </summary>
        internal string ApprovalRequestFile => Directory.GetFiles(Path.Combine(DataFolder, "Approvals")).Single();

        /// <summary>
        /// Answers the approval request as an approver does, by setting its Status.
        /// </summary>
        internal bool Answer(string status)
        {
            XElement request = XElement.Load(ApprovalRequestFile);
            request.Element("Status").Value = status;
            request.Save(ApprovalRequestFile);
            // Returning true lets Answer be chained with && inside a step, which then counts as
            // done.
            return true;
        }

        internal static Process Start(string program, string arguments)
        {
            // Without shell execute, the child inherits this process's environment, including the
            // ACACTION_* variables.
            return Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
        }

        /// <summary>
        /// Shows the action as the agent starts the helper for it.
        /// </summary>
        internal int Show(string actionId, params Func<Form, bool>[] steps)
        {
            return Main(new[] { "/actionId:" + actionId, "/policyId:" + PolicyId }, steps);
        }

        /// <summary>
        /// Runs Main; each step is tried on the open window until it returns true, then the next. Sets the program's state back.
        /// </summary>
        internal static int Main(string[] args, params Func<Form, bool>[] steps)
        {
            // The step index is captured by the handler and only advances when the current step
            // returns true. A step that returns false is tried again on the next idle, which lets
            // it wait for the window to change.
            int step = 0;
            EventHandler onIdle = (sender, e) =>
            {
                // Only a visible form counts, so a form that is created but not yet shown, or
                // already hidden, gets no steps.
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Visible);
                if (form != null && step < steps.Length && steps[step](form))
                {
                    step++;
                }
            };

            Application.Idle += onIdle;
            try
            {
                return AdvMessageActionProgram.Main(args);
            }
            finally
            {
                Application.Idle -= onIdle;
                // Every static field that is neither readonly nor const is set back to its type's
                // default, 0 or false or null. Otherwise state from one Main run would carry into
                // the next test.
                foreach (FieldInfo field in typeof(AdvMessageActionProgram).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsInitOnly && !f.IsLiteral))
                {
                    field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                }
                // The helper may set Environment.ExitCode, which would otherwise become the test
                // process's own exit code.
                Environment.ExitCode = 0;
            }
        }

        internal static T Find<T>(Form form, string name) where T : Control
        {
            // The search includes nested controls, and Single throws if the name matches no
            // control or more than one.
            return (T)form.Controls.Find(name, true).Single();
        }

        internal static bool Click(Form form, string name)
        {
            Find<Button>(form, name).PerformClick();
            return true;
        }

        internal static bool Type(Form form, string reason)
        {
            Find<TextBox>(form, "reasonTextBox").Text = reason;
            return true;
        }

        internal static string Status(Form form)
        {
            return Find<Label>(form, "statusLabel").Text;
        }

        internal static string Value(XElement element, string name)
        {
            // Matching is on the local name only and the first descendant wins. A missing element
            // yields null, which the tests use to check that ConsumedMetadata is absent.
            return element.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        }

        internal static string Sha1(string path)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                // BitConverter gives dash-separated uppercase pairs such as 0A-FF, and removing
                // the dashes gives 0AFF, the form compared against the agent's files.
                return BitConverter.ToString(sha1.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
            }
        }

        public void Dispose()
        {
            // The target may already be dead, for example when a test kills it itself.
            if (!Target.HasExited)
            {
                Target.Kill();
            }
            Directory.Delete(DataFolder, true);
        }
    }
}
