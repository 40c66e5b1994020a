using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrivilegeManager.AdvMessageAction
{
    /// <summary>
    /// Shows the action's HTML message and takes the user's answer.
    /// </summary>
    public class DenyWarningBrowserForm : Form
    {
        #region Fields
        private readonly string _htmlPage;
        private readonly string _title;
        private readonly int _messageType;
        private readonly bool _narratorRunning;
        private readonly string _bodyText;

        private readonly WebBrowser browser = new WebBrowser { Name = "browser", Dock = DockStyle.Fill };
        private readonly Label statusLabel = new Label { Name = "statusLabel", Dock = DockStyle.Bottom, Height = 40 };
        private readonly FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
        private readonly Button cancelButton = new Button { Name = "cancelButton", Text = "Cancel", AutoSize = true };
        private readonly Button continueButton = new Button { Name = "continueButton", Text = "Continue", AutoSize = true };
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

            buttonPanel.Controls.AddRange(new Control[] { cancelButton, continueButton });
            Controls.AddRange(new Control[] { browser, statusLabel, buttonPanel });
            AcceptButton = continueButton;
            CancelButton = cancelButton;

            continueButton.Click += OnContinueClick;
            cancelButton.Click += (sender, e) => Close();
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
            AdvMessageActionProgram.IsSuccess = true;
            Close();
        }
        #endregion
    }
}
