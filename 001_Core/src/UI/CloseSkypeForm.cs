/*
 * Shows a dialog asking the user to close a running Skype, ending with OK or Cancel as its
 * DialogResult. For a Windows 8 Store app account it hides the automatic option and realigns the
 * buttons. The automatic option runs _performCloseSkype behind BusyIndicatorForm. That method
 * starts the Skype executable named in the registry with /shutdown, then polls for Skype processes
 * for up to ten seconds.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Core.DataObjects;
using Microsoft.Win32;

namespace Core.UI
{
    public class CloseSkypeForm : Form
    {
        /// <summary>
        /// Milliseconds slept between polls; with 10 polls the wait is at most 10 × 1000 ms.
        /// </summary>
        private const int DEFAULT_PROCESS_WAIT_TIMEOUT = 1000;
        public const string DEF_SKYPE_PROCESS_NAME = "SKYPE";
        private const int DEFAULT_PROCESS_WAIT_COUNT = 10;
        private const string SKYPE_WIN8APP_APP_IS_RUNNING = "Skype application is still running as Windows 8 Store app!";

        private IContainer components;
        private Label lblText;
        private Label lblActionText;
        private Label lblTryCloseAutomaticallyText;
        private Label lblCancelText;
        private CustomButton btnCloseAutomaticaly;
        private CustomButton btnOk;
        private CustomButton btnCancel;

        private SkypeAccount Account { get; set; }

        public CloseSkypeForm(string formCaption, Icon formIcon, SkypeAccount account)
        {
            InitializeComponent();
            Text = formCaption;
            Icon = formIcon;
            Account = account;
            // A null account keeps the desktop layout with all three buttons.
            if (Account != null && Account.IsWin8App)
            {
                lblText.Text = SKYPE_WIN8APP_APP_IS_RUNNING;
                lblTryCloseAutomaticallyText.Visible = false;
                btnCloseAutomaticaly.Visible = false;
                // Aligns Ok's right edge with where the hidden button ended: 295 + 166 − 79 = 382.
                // Cancel then sits at 382 − 79 − 6 = 297.
                btnOk.Left = btnCloseAutomaticaly.Right - btnOk.Width;
                btnCancel.Left = btnOk.Left - btnCancel.Width - 6;
                // FindForm returns this form itself, so Enter now presses Ok instead of the hidden
                // button.
                FindForm().AcceptButton = btnOk;
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void btnCloseAutomaticaly_Click(object sender, EventArgs e)
        {
            // Blocks until polling ends; the result is OK whether or not Skype exited.
            BusyIndicatorForm.ExecuteActionAsync(_performCloseSkype, null);
            DialogResult = DialogResult.OK;
            Close();
        }

        private Object _performCloseSkype(object o)
        {
            try
            {
                // A missing key or value, or a failed start, is swallowed, so polling still runs.
                using (RegistryKey skypeRegistry = Registry.CurrentUser.OpenSubKey(@"Software\Skype\Phone"))
                {
                    string skypePath = "\"" + skypeRegistry.GetValue("SkypePath").ToString() + "\"";
                    string arguments = "  /shutdown";
                    ProcessStartInfo processStartInfo = new ProcessStartInfo(skypePath, arguments);
                    Process.Start(processStartInfo);
                }
            }
            catch
            {
            }


            // Stops once no process named SKYPE remains; after 10 checks it gives up without
            // reporting.
            for (int i = 0; i < DEFAULT_PROCESS_WAIT_COUNT; i++)
            {
                Process[] processes = Process.GetProcessesByName(DEF_SKYPE_PROCESS_NAME);
                if (processes.Length == 0)
                {
                    break;
                }
                Thread.Sleep(DEFAULT_PROCESS_WAIT_TIMEOUT);
            }
            // The click handler discards this return value.
            return new Object();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(CloseSkypeForm));
            this.btnCloseAutomaticaly = new CustomButton();
            this.btnOk = new CustomButton();
            this.btnCancel = new CustomButton();
            this.lblText = new Label();
            this.lblActionText = new Label();
            this.lblTryCloseAutomaticallyText = new Label();
            this.lblCancelText = new Label();
            this.SuspendLayout();
            // 
            // btnCloseAutomaticaly
            // 
            this.btnCloseAutomaticaly.FlatAppearance.MouseDownBackColor = Color.FromArgb(229, 229, 229);
            this.btnCloseAutomaticaly.FlatAppearance.MouseOverBackColor = Color.FromArgb(229, 229, 229);
            this.btnCloseAutomaticaly.FlatStyle = FlatStyle.Flat;
            this.btnCloseAutomaticaly.Location = new Point(295, 88);
            this.btnCloseAutomaticaly.Name = "btnCloseAutomaticaly";
            this.btnCloseAutomaticaly.Size = new Size(166, 23);
            this.btnCloseAutomaticaly.TabIndex = 0;
            this.btnCloseAutomaticaly.Text = "Try to close automatically";
            this.btnCloseAutomaticaly.UseVisualStyleBackColor = true;
            this.btnCloseAutomaticaly.Click += new EventHandler(this.btnCloseAutomaticaly_Click);
            // 
            // btnOk
            // 
            this.btnOk.FlatAppearance.MouseDownBackColor = Color.FromArgb(229, 229, 229);
            this.btnOk.FlatAppearance.MouseOverBackColor = Color.FromArgb(229, 229, 229);
            this.btnOk.FlatStyle = FlatStyle.Flat;
            this.btnOk.Location = new Point(210, 88);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(79, 23);
            this.btnOk.TabIndex = 1;
            this.btnOk.Text = "Ok";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.FlatAppearance.MouseDownBackColor = Color.FromArgb(229, 229, 229);
            this.btnCancel.FlatAppearance.MouseOverBackColor = Color.FromArgb(229, 229, 229);
            this.btnCancel.FlatStyle = FlatStyle.Flat;
            this.btnCancel.Location = new Point(125, 88);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(79, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // lblText
            // 
            this.lblText.AutoSize = true;
            this.lblText.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lblText.ForeColor = Color.Red;
            this.lblText.Location = new Point(12, 9);
            this.lblText.Name = "lblText";
            this.lblText.Size = new Size(212, 17);
            this.lblText.TabIndex = 3;
            this.lblText.Text = "Skype application is still running!";
            // 
            // lblActionText
            // 
            this.lblActionText.AutoSize = true;
            this.lblActionText.Location = new Point(12, 50);
            this.lblActionText.Name = "lblActionText";
            this.lblActionText.Size = new Size(265, 13);
            this.lblActionText.TabIndex = 4;
            this.lblActionText.Text = "Please close Skype and click \"Ok\" button to continue";
            // 
            // lblTryCloseAutomaticallyText
            // 
            this.lblTryCloseAutomaticallyText.AutoSize = true;
            this.lblTryCloseAutomaticallyText.Location = new Point(12, 65);
            this.lblTryCloseAutomaticallyText.Name = "lblTryCloseAutomaticallyText";
            this.lblTryCloseAutomaticallyText.Size = new Size(338, 13);
            this.lblTryCloseAutomaticallyText.TabIndex = 5;
            this.lblTryCloseAutomaticallyText.Text = "Press \"Try to close automatically\" button to close Skype automatically";
            // 
            // lblCancelText
            // 
            this.lblCancelText.AutoSize = true;
            this.lblCancelText.Location = new Point(12, 35);
            this.lblCancelText.Name = "lblCancelText";
            this.lblCancelText.Size = new Size(262, 13);
            this.lblCancelText.TabIndex = 6;
            this.lblCancelText.Text = "Click \"Cancel\" button to go back to the previous step";
            // 
            // CloseSkypeForm
            // 
            this.AcceptButton = this.btnCloseAutomaticaly;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(473, 120);
            this.Controls.Add(this.lblCancelText);
            this.Controls.Add(this.lblTryCloseAutomaticallyText);
            this.Controls.Add(this.lblActionText);
            this.Controls.Add(this.lblText);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCloseAutomaticaly);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "CloseSkypeForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Delete Skype History";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
