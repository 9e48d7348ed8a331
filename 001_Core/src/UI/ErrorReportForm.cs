/*
 * Displays an exception in a read-only box and offers two ways out. Close just closes the form.
 * Send builds a URL from the report address with the error message and the licence flag added as
 * parameters, then opens it through WebHelper along with the home address and usage writer, and
 * closes. The constructor stores everything Send needs in fields.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Core.Code;

namespace Core.UI
{
    /// <summary>
    /// Shows an unhandled error and lets the user send its message and the licence state to the
    /// maker's site.
    /// </summary>
    public class ErrorReportForm : Form
    {
        //constants
        private const string DEF_UNKNOWN_ERROR = "Unknown error";
        /// <summary>
        /// Query parameter names for the Send URL: the message goes under the first and the licence
        /// flag under the second.
        /// </summary>
        private const string DEF_PARAM_ERROR_MESSAGE = "error";
        private const string DEF_PARAM_IS_LICENSED = "licensed";

        private IContainer components;
        private Label lblText;
        private Label lblActionText;
        private TextBox txtError;
        private CustomButton btnSend;
        private CustomButton btnClose;

        private Exception _error;
        private bool _isLicensed;
        private string _sendErrorUrl;
        private string _homeUrl;
        private UsageLogWriterBase _writer;

        public ErrorReportForm(Exception e, bool isLicensed, string sendErrorUrl, string homeUrl,
            UsageLogWriterBase writer, string caption, Icon icon)
        {
            InitializeComponent();
            Text = caption;
            Icon = icon;
            _error = e;
            _isLicensed = isLicensed;
            _sendErrorUrl = sendErrorUrl;
            _homeUrl = homeUrl;
            _writer = writer;
            // The box shows ToString, which includes the exception type and stack trace, while
            // Send passes only Message; a null exception falls back to the fixed text in both
            // places.
            txtError.Text = e == null ? DEF_UNKNOWN_ERROR : e.ToString();
        }

        //methods

        private void btnSend_Click(object sender, EventArgs e)
        {
            string url = WebHelper.Instance.TryAddParam(_sendErrorUrl, DEF_PARAM_ERROR_MESSAGE,
                _error == null ? DEF_UNKNOWN_ERROR : _error.Message);
            // bool.ToString gives the text True or False, so that is the value passed for the
            // licence parameter.
            url = WebHelper.Instance.TryAddParam(url, DEF_PARAM_IS_LICENSED, _isLicensed.ToString());
            WebHelper.Instance.OpenWebPage(url, _homeUrl, _writer);
            Close();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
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
        /// Enter presses Send and Esc presses Close, through the AcceptButton and CancelButton set
        /// at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblText = new Label();
            this.lblActionText = new Label();
            this.txtError = new TextBox();
            this.btnSend = new CustomButton();
            this.btnClose = new CustomButton();
            this.SuspendLayout();
            // 
            // lblText
            // 
            this.lblText.AutoSize = true;
            this.lblText.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lblText.ForeColor = Color.Red;
            this.lblText.Location = new Point(12, 9);
            this.lblText.Name = "lblText";
            this.lblText.Size = new Size(160, 17);
            this.lblText.TabIndex = 3;
            this.lblText.Text = "An error has occurred!";
            // 
            // lblActionText
            // 
            this.lblActionText.AutoSize = true;
            this.lblActionText.Location = new Point(12, 35);
            this.lblActionText.Name = "lblActionText";
            this.lblActionText.Size = new Size(330, 13);
            this.lblActionText.TabIndex = 4;
            this.lblActionText.Text = "Click \"Send\" button to report it to us, or \"Close\" button to close the program";
            // 
            // txtError
            // 
            this.txtError.Location = new Point(12, 55);
            this.txtError.Multiline = true;
            this.txtError.Name = "txtError";
            this.txtError.ReadOnly = true;
            this.txtError.ScrollBars = ScrollBars.Vertical;
            this.txtError.Size = new Size(449, 120);
            this.txtError.TabIndex = 2;
            // 
            // btnSend
            // 
            this.btnSend.FlatAppearance.MouseDownBackColor = Color.FromArgb(229, 229, 229);
            this.btnSend.FlatAppearance.MouseOverBackColor = Color.FromArgb(229, 229, 229);
            this.btnSend.FlatStyle = FlatStyle.Flat;
            this.btnSend.Location = new Point(297, 185);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new Size(79, 23);
            this.btnSend.TabIndex = 0;
            this.btnSend.Text = "Send";
            this.btnSend.UseVisualStyleBackColor = true;
            this.btnSend.Click += new EventHandler(this.btnSend_Click);
            // 
            // btnClose
            // 
            this.btnClose.FlatAppearance.MouseDownBackColor = Color.FromArgb(229, 229, 229);
            this.btnClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(229, 229, 229);
            this.btnClose.FlatStyle = FlatStyle.Flat;
            this.btnClose.Location = new Point(382, 185);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(79, 23);
            this.btnClose.TabIndex = 1;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // ErrorReportForm
            // 
            this.AcceptButton = this.btnSend;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.CancelButton = this.btnClose;
            this.ClientSize = new Size(473, 217);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.txtError);
            this.Controls.Add(this.lblActionText);
            this.Controls.Add(this.lblText);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Name = "ErrorReportForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Error";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
