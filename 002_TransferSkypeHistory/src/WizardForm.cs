/*
 * Runs a three-page wizard in one form. The first page picks backing up or restoring, the second
 * picks a profile and a transfer file, and the last shows the outcome. _showPage is the only place
 * that switches pages: it toggles panel visibility and the Back and Next buttons and clears the
 * error line, so validation messages are set after it or on paths that stay on the current page.
 * Next moves from the first page to the second after loading profiles. On the second page it runs
 * the chosen operation, which either archives the profile's path or unpacks a file and swaps in
 * its database. The radio buttons are read live through Operation at each step rather than stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Core.Code;
using Core.DataObjects;
using Core.UI;
using TransferSkypeHistory.BusinessObjects;
using TransferSkypeHistory.Enums;
using TransferSkypeHistory.Properties;

namespace TransferSkypeHistory
{
    /// <summary>
    /// The main window: choose the operation, then the profile and the transfer file, then see the
    /// result. Each page is a panel; only the current one is visible.
    /// </summary>
    public class WizardForm : Form
    {
        //constants
        private const string DEF_DB_FILE_NAME = "main.db";
        private const string DEF_NO_ACCOUNTS = "No Skype profile was found on this computer.";
        private const string DEF_NO_ACCOUNT_SELECTED = "Please choose a Skype profile.";
        private const string DEF_NO_FILE = "Please choose the transfer file.";
        private const string DEF_FILE_NOT_FOUND = "The transfer file doesn't exist.";
        private const string DEF_BACKUP_FILE_TEXT = "Transfer file to create:";
        private const string DEF_RESTORE_FILE_TEXT = "Transfer file to restore from:";
        private const string DEF_BACKUP_DONE = "The history has been saved to the transfer file:\n{0}";
        private const string DEF_RESTORE_DONE = "The history has been restored. The previous history was kept in the file:\n{0}";
        private const string DEF_RESTORE_CORRUPTED = "The file is damaged or is not a transfer file. Nothing was restored.";
        private const string DEF_RESTORE_NOT_VALID = "The file holds no Skype history. Nothing was restored.";

        private IContainer components;
        private Panel pnlOperation;
        private Panel pnlAccount;
        private Panel pnlResult;
        private Label lblOperationText;
        private RadioButton rbBackup;
        private RadioButton rbRestore;
        private Label lblAccountText;
        private ListBox lstAccounts;
        private Label lblFileText;
        private TextBox txtFilePath;
        private CustomButton btnBrowse;
        private Label lblResultText;
        private Label lblError;
        private LinkLabel lnkHome;
        private LinkLabel lnkContact;
        private LinkLabel lnkRequestFeature;
        private LinkLabel lnkLeaveFeedback;
        private LinkLabel lnkOrderLicense;
        private CustomButton btnBack;
        private CustomButton btnNext;
        private CustomButton btnClose;

        /// <summary>
        /// The visible panel, which Back and Next read to decide where to go.
        /// </summary>
        private Panel _currentPage;
        /// <summary>
        /// Set by _restore just before the database is replaced, and read right after a Success
        /// result to name the kept copy.
        /// </summary>
        private BackupInfo _keptCopy;

        private OperationType Operation
        {
            // Restore is the fallback: any state in which the backup radio button is unchecked
            // counts as Restore.
            get { return rbBackup.Checked ? OperationType.Backup : OperationType.Restore; }
        }

        public WizardForm()
        {
            InitializeComponent();
            Icon = Resources.MainIcon;
            _showPage(pnlOperation);
        }

        //methods

        private void _showPage(Panel page)
        {
            _currentPage = page;
            pnlOperation.Visible = page == pnlOperation;
            pnlAccount.Visible = page == pnlAccount;
            pnlResult.Visible = page == pnlResult;
            // Back is disabled on the first page and Next on the last, so Next only ever runs an
            // operation from the profile page.
            btnBack.Enabled = page != pnlOperation;
            btnNext.Enabled = page != pnlResult;
            lblError.Text = string.Empty;
        }

        private void btnBack_Click(object sender, EventArgs e)
        {
            // From the result page, Back returns to the profile page with its selections intact;
            // from the profile page, it returns to the first page.
            _showPage(_currentPage == pnlResult ? pnlAccount : pnlOperation);
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            if (_currentPage == pnlOperation)
            {
                _goToAccountPage();
            }
            else
            {
                _performOperation();
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void _goToAccountPage()
        {
            List<SkypeAccount> accounts = SkypeManager.GetSkypeAccounts();
            // With no profiles, the wizard stays on the first page and the error line explains
            // why.
            if (accounts.Count == 0)
            {
                lblError.Text = DEF_NO_ACCOUNTS;
                return;
            }
            // The list is rebuilt on each visit, so an earlier selection is dropped and must be
            // made again.
            lstAccounts.Items.Clear();
            lstAccounts.Items.AddRange(accounts.ToArray());
            // The file label follows the operation chosen on the first page.
            lblFileText.Text = Operation == OperationType.Backup ? DEF_BACKUP_FILE_TEXT : DEF_RESTORE_FILE_TEXT;
            _showPage(pnlAccount);
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            // Backup picks a file to create and restore picks an existing one; the dialog opens at
            // the path already typed.
            using (FileDialog dialog = Operation == OperationType.Backup ? (FileDialog)new SaveFileDialog() : new OpenFileDialog())
            {
                dialog.FileName = txtFilePath.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    txtFilePath.Text = dialog.FileName;
                }
            }
        }

        private void _performOperation()
        {
            // Checks run in order: profile, then path, then, for restore only, the file's
            // existence. The first check that fails leaves its message and the wizard stays on
            // this page.
            SkypeAccount account = lstAccounts.SelectedItem as SkypeAccount;
            string filePath = txtFilePath.Text.Trim();
            if (account == null)
            {
                lblError.Text = DEF_NO_ACCOUNT_SELECTED;
                return;
            }
            if (string.IsNullOrEmpty(filePath))
            {
                lblError.Text = DEF_NO_FILE;
                return;
            }
            if (Operation == OperationType.Restore && !File.Exists(filePath))
            {
                lblError.Text = DEF_FILE_NOT_FOUND;
                return;
            }
            // If closing fails, nothing runs and the page stays as it is, with no message added
            // here.
            if (!SkypeManager.TryToCloseSkype(account, Text, Icon))
            {
                return;
            }

            if (Operation == OperationType.Backup)
            {
                // The backup call's result is not used; the event is logged and the done text
                // shown once the call returns.
                BusyIndicatorForm.ExecuteActionAsync(o => _backup(account, filePath), null);
                UsageLogWriter.Instance.RegisterEvent(UsageLogWriter.EventTypes.BackupHistory);
                lblResultText.Text = string.Format(DEF_BACKUP_DONE, filePath);
            }
            else
            {
                // _restore returns a boxed RestoreResult, which is cast back here; any result
                // other than the two named cases is reported as a file with no history.
                RestoreResult result = (RestoreResult)BusyIndicatorForm.ExecuteActionAsync(o => _restore(account, filePath), null);
                switch (result)
                {
                    case RestoreResult.Success:
                        UsageLogWriter.Instance.RegisterEvent(UsageLogWriter.EventTypes.RestoreHistory);
                        lblResultText.Text = string.Format(DEF_RESTORE_DONE, _keptCopy.FilePath);
                        break;
                    case RestoreResult.CorruptedZipFile:
                        lblResultText.Text = DEF_RESTORE_CORRUPTED;
                        break;
                    default:
                        lblResultText.Text = DEF_RESTORE_NOT_VALID;
                        break;
                }
            }
            _showPage(pnlResult);
        }

        private object _backup(SkypeAccount account, string filePath)
        {
            // The profile's PhysicalPath is the only item passed to the archive.
            ZipHelper.AddToZipArchive(filePath, new List<string> { account.PhysicalPath });
            return null;
        }

        /// <summary>
        /// Unpacks into a fresh temporary folder, removed at the end; the profile's database is
        /// replaced only when a main.db came out, after a dated copy of it is kept beside it.
        /// </summary>
        private object _restore(SkypeAccount account, string filePath)
        {
            // A new GUID names the folder, so runs never share an unpack location.
            string tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                try
                {
                    ZipHelper.RetreiveFromZipArchive(filePath, tempFolder);
                }
                catch
                {
                    // Any failure while unpacking is reported as a damaged file; the finally block
                    // still removes the partly filled folder.
                    return RestoreResult.CorruptedZipFile;
                }
                // Only the folder's top level is searched, and names are compared upper-cased, so
                // MAIN.DB or Main.db also match.
                string skypeDb = Directory.GetFiles(tempFolder)
                    .FirstOrDefault(a => Path.GetFileName(a).ToUpper() == DEF_DB_FILE_NAME.ToUpper());
                if (skypeDb == null)
                {
                    return RestoreResult.NotValidBackup;
                }
                // The current database is copied aside before it is replaced, which lets the
                // result page name the kept file.
                _keptCopy = SkypeManager.BackupSkypeDb(account.PhysicalPath);
                SkypeManager.RestoreSkypeDbFromBackup(account.PhysicalPath, skypeDb);
                return RestoreResult.Success;
            }
            finally
            {
                if (Directory.Exists(tempFolder))
                {
                    // Deletes recursively on every exit path, including the early returns above.
                    Directory.Delete(tempFolder, true);
                }
            }
        }

        private void lnkWebSite_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // One handler serves the four site links: each link's Tag, set in InitializeComponent,
            // holds its URL.
            WebHelper.Instance.OpenWebPage((string)((Control)sender).Tag, WebSiteHelper.DEF_HOME_URL, UsageLogWriter.Instance);
        }

        private void lnkOrderLicense_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The licence dialog is modal to this window and is disposed when it closes.
            using (OrderLicenseForm orderLicenseForm = new OrderLicenseForm())
            {
                orderLicenseForm.ShowDialog(this);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// All three panels share one location and size, so switching pages only changes
        /// visibility; Enter presses Next through AcceptButton.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlOperation = new Panel();
            this.pnlAccount = new Panel();
            this.pnlResult = new Panel();
            this.lblOperationText = new Label();
            this.rbBackup = new RadioButton();
            this.rbRestore = new RadioButton();
            this.lblAccountText = new Label();
            this.lstAccounts = new ListBox();
            this.lblFileText = new Label();
            this.txtFilePath = new TextBox();
            this.btnBrowse = new CustomButton();
            this.lblResultText = new Label();
            this.lblError = new Label();
            this.lnkHome = new LinkLabel();
            this.lnkContact = new LinkLabel();
            this.lnkRequestFeature = new LinkLabel();
            this.lnkLeaveFeedback = new LinkLabel();
            this.lnkOrderLicense = new LinkLabel();
            this.btnBack = new CustomButton();
            this.btnNext = new CustomButton();
            this.btnClose = new CustomButton();
            this.pnlOperation.SuspendLayout();
            this.pnlAccount.SuspendLayout();
            this.pnlResult.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlOperation
            // 
            this.pnlOperation.Controls.Add(this.rbRestore);
            this.pnlOperation.Controls.Add(this.rbBackup);
            this.pnlOperation.Controls.Add(this.lblOperationText);
            this.pnlOperation.Location = new Point(12, 12);
            this.pnlOperation.Name = "pnlOperation";
            this.pnlOperation.Size = new Size(476, 190);
            this.pnlOperation.TabIndex = 0;
            // 
            // lblOperationText
            // 
            this.lblOperationText.AutoSize = true;
            this.lblOperationText.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lblOperationText.Location = new Point(0, 0);
            this.lblOperationText.Name = "lblOperationText";
            this.lblOperationText.Size = new Size(190, 17);
            this.lblOperationText.TabIndex = 0;
            this.lblOperationText.Text = "What do you want to do?";
            // 
            // rbBackup
            // 
            this.rbBackup.AutoSize = true;
            this.rbBackup.Checked = true;
            this.rbBackup.Location = new Point(20, 35);
            this.rbBackup.Name = "rbBackup";
            this.rbBackup.Size = new Size(330, 17);
            this.rbBackup.TabIndex = 1;
            this.rbBackup.TabStop = true;
            this.rbBackup.Text = "Back up the history of a Skype profile to a transfer file";
            // 
            // rbRestore
            // 
            this.rbRestore.AutoSize = true;
            this.rbRestore.Location = new Point(20, 60);
            this.rbRestore.Name = "rbRestore";
            this.rbRestore.Size = new Size(330, 17);
            this.rbRestore.TabIndex = 2;
            this.rbRestore.Text = "Restore the history of a Skype profile from a transfer file";
            // 
            // pnlAccount
            // 
            this.pnlAccount.Controls.Add(this.btnBrowse);
            this.pnlAccount.Controls.Add(this.txtFilePath);
            this.pnlAccount.Controls.Add(this.lblFileText);
            this.pnlAccount.Controls.Add(this.lstAccounts);
            this.pnlAccount.Controls.Add(this.lblAccountText);
            this.pnlAccount.Location = new Point(12, 12);
            this.pnlAccount.Name = "pnlAccount";
            this.pnlAccount.Size = new Size(476, 190);
            this.pnlAccount.TabIndex = 1;
            // 
            // lblAccountText
            // 
            this.lblAccountText.AutoSize = true;
            this.lblAccountText.Location = new Point(0, 0);
            this.lblAccountText.Name = "lblAccountText";
            this.lblAccountText.Size = new Size(130, 13);
            this.lblAccountText.TabIndex = 0;
            this.lblAccountText.Text = "Choose the Skype profile:";
            // 
            // lstAccounts
            // 
            this.lstAccounts.Location = new Point(0, 20);
            this.lstAccounts.Name = "lstAccounts";
            this.lstAccounts.Size = new Size(476, 108);
            this.lstAccounts.TabIndex = 1;
            // 
            // lblFileText
            // 
            this.lblFileText.AutoSize = true;
            this.lblFileText.Location = new Point(0, 140);
            this.lblFileText.Name = "lblFileText";
            this.lblFileText.Size = new Size(150, 13);
            this.lblFileText.TabIndex = 2;
            // 
            // txtFilePath
            // 
            this.txtFilePath.Location = new Point(0, 161);
            this.txtFilePath.Name = "txtFilePath";
            this.txtFilePath.Size = new Size(391, 20);
            this.txtFilePath.TabIndex = 3;
            // 
            // btnBrowse
            // 
            this.btnBrowse.FlatAppearance.MouseDownBackColor = Color.FromArgb(229, 229, 229);
            this.btnBrowse.FlatAppearance.MouseOverBackColor = Color.FromArgb(229, 229, 229);
            this.btnBrowse.FlatStyle = FlatStyle.Flat;
            this.btnBrowse.Location = new Point(397, 159);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new Size(79, 23);
            this.btnBrowse.TabIndex = 4;
            this.btnBrowse.Text = "Browse...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new EventHandler(this.btnBrowse_Click);
            // 
            // pnlResult
            // 
            this.pnlResult.Controls.Add(this.lblResultText);
            this.pnlResult.Location = new Point(12, 12);
            this.pnlResult.Name = "pnlResult";
            this.pnlResult.Size = new Size(476, 190);
            this.pnlResult.TabIndex = 2;
            // 
            // lblResultText
            // 
            this.lblResultText.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lblResultText.Location = new Point(0, 0);
            this.lblResultText.Name = "lblResultText";
            this.lblResultText.Size = new Size(476, 190);
            this.lblResultText.TabIndex = 0;
            // 
            // lblError
            // 
            this.lblError.ForeColor = Color.Red;
            this.lblError.Location = new Point(12, 208);
            this.lblError.Name = "lblError";
            this.lblError.Size = new Size(476, 17);
            this.lblError.TabIndex = 3;
            // 
            // lnkHome
            // 
            this.lnkHome.AutoSize = true;
            this.lnkHome.Location = new Point(12, 235);
            this.lnkHome.Name = "lnkHome";
            this.lnkHome.Size = new Size(60, 13);
            this.lnkHome.TabIndex = 4;
            this.lnkHome.Tag = WebSiteHelper.DEF_HOME_URL;
            this.lnkHome.Text = "Home page";
            this.lnkHome.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkWebSite_LinkClicked);
            // 
            // lnkContact
            // 
            this.lnkContact.AutoSize = true;
            this.lnkContact.Location = new Point(92, 235);
            this.lnkContact.Name = "lnkContact";
            this.lnkContact.Size = new Size(60, 13);
            this.lnkContact.TabIndex = 5;
            this.lnkContact.Tag = WebSiteHelper.DEF_CONTACT_URL;
            this.lnkContact.Text = "Contact us";
            this.lnkContact.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkWebSite_LinkClicked);
            // 
            // lnkRequestFeature
            // 
            this.lnkRequestFeature.AutoSize = true;
            this.lnkRequestFeature.Location = new Point(172, 235);
            this.lnkRequestFeature.Name = "lnkRequestFeature";
            this.lnkRequestFeature.Size = new Size(90, 13);
            this.lnkRequestFeature.TabIndex = 6;
            this.lnkRequestFeature.Tag = WebSiteHelper.DEF_REQUEST_FEATURE_URL;
            this.lnkRequestFeature.Text = "Request a feature";
            this.lnkRequestFeature.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkWebSite_LinkClicked);
            // 
            // lnkLeaveFeedback
            // 
            this.lnkLeaveFeedback.AutoSize = true;
            this.lnkLeaveFeedback.Location = new Point(282, 235);
            this.lnkLeaveFeedback.Name = "lnkLeaveFeedback";
            this.lnkLeaveFeedback.Size = new Size(85, 13);
            this.lnkLeaveFeedback.TabIndex = 7;
            this.lnkLeaveFeedback.Tag = WebSiteHelper.DEF_LEAVE_FEEDBACK_URL;
            this.lnkLeaveFeedback.Text = "Leave feedback";
            this.lnkLeaveFeedback.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkWebSite_LinkClicked);
            // 
            // lnkOrderLicense
            // 
            this.lnkOrderLicense.AutoSize = true;
            this.lnkOrderLicense.Location = new Point(387, 235);
            this.lnkOrderLicense.Name = "lnkOrderLicense";
            this.lnkOrderLicense.Size = new Size(80, 13);
            this.lnkOrderLicense.TabIndex = 8;
            this.lnkOrderLicense.Text = "Order a licence";
            this.lnkOrderLicense.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkOrderLicense_LinkClicked);
            // 
            // btnBack
            // 
            this.btnBack.FlatAppearance.MouseDownBackColor = Color.FromArgb(229, 229, 229);
            this.btnBack.FlatAppearance.MouseOverBackColor = Color.FromArgb(229, 229, 229);
            this.btnBack.FlatStyle = FlatStyle.Flat;
            this.btnBack.Location = new Point(239, 262);
            this.btnBack.Name = "btnBack";
            this.btnBack.Size = new Size(79, 23);
            this.btnBack.TabIndex = 9;
            this.btnBack.Text = "< Back";
            this.btnBack.UseVisualStyleBackColor = true;
            this.btnBack.Click += new EventHandler(this.btnBack_Click);
            // 
            // btnNext
            // 
            this.btnNext.FlatAppearance.MouseDownBackColor = Color.FromArgb(229, 229, 229);
            this.btnNext.FlatAppearance.MouseOverBackColor = Color.FromArgb(229, 229, 229);
            this.btnNext.FlatStyle = FlatStyle.Flat;
            this.btnNext.Location = new Point(324, 262);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new Size(79, 23);
            this.btnNext.TabIndex = 10;
            this.btnNext.Text = "Next >";
            this.btnNext.UseVisualStyleBackColor = true;
            this.btnNext.Click += new EventHandler(this.btnNext_Click);
            // 
            // btnClose
            // 
            this.btnClose.FlatAppearance.MouseDownBackColor = Color.FromArgb(229, 229, 229);
            this.btnClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(229, 229, 229);
            this.btnClose.FlatStyle = FlatStyle.Flat;
            this.btnClose.Location = new Point(409, 262);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(79, 23);
            this.btnClose.TabIndex = 11;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // WizardForm
            // 
            this.AcceptButton = this.btnNext;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(500, 297);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.btnBack);
            this.Controls.Add(this.lnkOrderLicense);
            this.Controls.Add(this.lnkLeaveFeedback);
            this.Controls.Add(this.lnkRequestFeature);
            this.Controls.Add(this.lnkContact);
            this.Controls.Add(this.lnkHome);
            this.Controls.Add(this.lblError);
            this.Controls.Add(this.pnlResult);
            this.Controls.Add(this.pnlAccount);
            this.Controls.Add(this.pnlOperation);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "WizardForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Transfer Skype History";
            this.pnlOperation.ResumeLayout(false);
            this.pnlOperation.PerformLayout();
            this.pnlAccount.ResumeLayout(false);
            this.pnlAccount.PerformLayout();
            this.pnlResult.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
