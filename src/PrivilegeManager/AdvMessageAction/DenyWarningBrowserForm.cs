/*
 * Shows the action's HTML message in a topmost window and passes the user's answer to
 * AdvMessageActionProgram through its static fields. For a justification message, Continue stores
 * and sends the typed reason before recording success; for other messages it records success at
 * once. When an approval type is set, Continue is hidden, the form looks up any existing approval
 * on load, and Request Approval submits a reason instead. ShowApprovalStatus then closes the form
 * on approval, polls every three seconds through the timer while the request is pending, and stops
 * polling on denial. Errors arrive through ShortDisplayError, where "NoError" means there is none.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Arellia.Data.Contracts.Agent.Approval;

namespace PrivilegeManager.AdvMessageAction
{
    /// <summary>
    /// Shows the action's HTML message and takes the user's answer.
    /// </summary>
    public class DenyWarningBrowserForm : Form
    {
        #region Fields
        /// <summary>
        /// Message type that shows the reason box and makes Continue send a justification before it
        /// succeeds.
        /// </summary>
        private const int JustificationMessageType = 1;

        private readonly string _htmlPage;
        private readonly string _title;
        private readonly int _messageType;
        private readonly bool _narratorRunning;
        private readonly string _bodyText;

        private readonly WebBrowser browser = new WebBrowser { Name = "browser", Dock = DockStyle.Fill };
        private readonly TextBox reasonTextBox = new TextBox { Name = "reasonTextBox", Dock = DockStyle.Bottom, Multiline = true, Height = 60 };
        private readonly Label statusLabel = new Label { Name = "statusLabel", Dock = DockStyle.Bottom, Height = 40 };
        private readonly FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
        private readonly Button cancelButton = new Button { Name = "cancelButton", Text = "Cancel", AutoSize = true };
        private readonly Button continueButton = new Button { Name = "continueButton", Text = "Continue", AutoSize = true };
        private readonly Button requestApprovalButton = new Button { Name = "requestApprovalButton", Text = "Request Approval", AutoSize = true };
        /// <summary>
        /// Polls the approval every 3000 ms. It runs only while a request is pending, and it stops
        /// on denial or when the form closes, so no tick arrives after close.
        /// </summary>
        private readonly Timer approvalTimer = new Timer { Interval = 3000 };
        #endregion

        /// <summary>
        /// A window titled with the action's title that shows its HTML page.
        /// </summary>
        public DenyWarningBrowserForm(string htmlPage, string title, int messageType, bool narratorRunning, string bodyText)
        {
            _htmlPage = htmlPage;
            _title = title;
            _messageType = messageType;
            _narratorRunning = narratorRunning;
            _bodyText = bodyText;

            Text = title;
            ClientSize = new Size(640, 480);
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            browser.DocumentText = htmlPage;

            buttonPanel.Controls.AddRange(new Control[] { cancelButton, continueButton, requestApprovalButton });
            // The browser is added first so that its Fill dock takes whatever space the
            // bottom-docked controls leave.
            Controls.AddRange(new Control[] { browser, statusLabel, reasonTextBox, buttonPanel });
            AcceptButton = continueButton;
            CancelButton = cancelButton;

            continueButton.Click += OnContinueClick;
            cancelButton.Click += (sender, e) => Close();
            requestApprovalButton.Click += OnRequestApprovalClick;
            approvalTimer.Tick += OnApprovalTimerTick;
            FormClosed += (sender, e) => approvalTimer.Stop();

            // ShowApprovalStatus overrides this visibility later in approval mode.
            reasonTextBox.Visible = messageType == JustificationMessageType;
            requestApprovalButton.Visible = false;

            if (AdvMessageActionProgram._approvalTypeId.HasValue)
            {
                AcceptButton = requestApprovalButton;
                continueButton.Visible = false;
                Load += (sender, e) =>
                {
                    ResetErrors();
                    // Errors are cleared before the lookup so an earlier failure isn't shown. An
                    // existing approved request closes the form before the user acts.
                    AdvMessageActionProgram.GetExistingApproval();
                    ShowApprovalStatus();
                };
            }
        }

        /// <summary>
        /// Describes the window to a screen reader.
        /// </summary>
        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new AccessibleForm(this, _messageType, _title, _htmlPage, _narratorRunning, _bodyText);
        }

        #region Answers
        private void OnContinueClick(object sender, EventArgs e)
        {
            if (_messageType == JustificationMessageType)
            {
                if (!TakeReason())
                {
                    return;
                }

                // If sending fails, the form stays open with the short error, and IsSuccess stays
                // unset.
                if (!AdvMessageActionProgram.SendUserJustificationEx())
                {
                    statusLabel.Text = AdvMessageActionProgram.ShortDisplayError;
                    return;
                }
            }

            // Success is reached here only after a justification was sent, or straight away for
            // other message types.
            AdvMessageActionProgram.IsSuccess = true;
            Close();
        }

        private void OnRequestApprovalClick(object sender, EventArgs e)
        {
            if (TakeReason())
            {
                // ProcessApproval reads the reason stored by TakeReason. The status is then
                // redrawn and may start polling.
                AdvMessageActionProgram.ProcessApproval();
                ShowApprovalStatus();
            }
        }

        private void OnApprovalTimerTick(object sender, EventArgs e)
        {
            ResetErrors();
            AdvMessageActionProgram.RefreshApproval();
            ShowApprovalStatus();
        }

        /// <summary>
        /// Hands the typed reason to the program, or asks for one.
        /// </summary>
        private bool TakeReason()
        {
            // A reason made only of whitespace counts as empty, but an accepted reason is stored
            // untrimmed.
            if (reasonTextBox.Text.Trim().Length == 0)
            {
                statusLabel.Text = "Please enter a reason.";
                return false;
            }

            AdvMessageActionProgram.reasonText = reasonTextBox.Text;
            ResetErrors();
            return true;
        }

        private static void ResetErrors()
        {
            // "NoError" is the marker that ShowApprovalStatus treats as having no error.
            AdvMessageActionProgram.ShortDisplayError = "NoError";
            AdvMessageActionProgram.FirstError = "";
        }

        /// <summary>
        /// Closes once approved, waits while pending, says so when denied, else asks for a reason to request approval.
        /// </summary>
        private void ShowApprovalStatus()
        {
            ApprovalRequestStatusEnum? status = AdvMessageActionProgram.GetApprovalStatus();
            string error = AdvMessageActionProgram.ShortDisplayError == "NoError" ? "" : AdvMessageActionProgram.ShortDisplayError;

            // With no status yet (null), the user can type a reason and request approval. Any
            // existing status hides both controls.
            reasonTextBox.Visible = requestApprovalButton.Visible = status == null;
            statusLabel.Text = error;

            if (status == ApprovalRequestStatusEnum.Approved)
            {
                AdvMessageActionProgram.IsSuccess = true;
                Close();
            }
            else if (status == ApprovalRequestStatusEnum.Pending)
            {
                AdvMessageActionProgram.IsPendingOnlineApproval = true;
                // Trim drops the newline when there is no error. For example, an empty error
                // leaves only "Your request is waiting for an approver.".
                statusLabel.Text = ("Your request is waiting for an approver.\n" + error).Trim();
                approvalTimer.Start();
            }
            else if (status == ApprovalRequestStatusEnum.Denied)
            {
                approvalTimer.Stop();
                statusLabel.Text = "Your request was denied.";
                // After a denial the only thing left to do is leave, so Cancel is relabelled.
                cancelButton.Text = "Close";
            }
        }
        #endregion
    }
}
