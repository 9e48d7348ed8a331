/*
 * Shows whether the copy is licensed, opens the order page and accepts a serial number. The
 * licence label is filled from ActivationManager when the form is built and again after each
 * successful activation, so it stays current without reopening the form. Each Activate result goes
 * to one message label and replaces the previous message. Opening the form is logged as a usage
 * event on Load.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Core.Code;
using Core.UI;
using TransferSkypeHistory.BusinessObjects;
using TransferSkypeHistory.Properties;

namespace TransferSkypeHistory
{
    /// <summary>
    /// Shows the licence state, opens the order page and activates a serial number.
    /// </summary>
    public class OrderLicenseForm : Form
    {
        //constants
        private const string DEF_NOT_REGISTERED = "This copy is not registered.";
        private const string DEF_REGISTERED = "This copy is registered. Serial number: {0}";
        private const string DEF_ENTER_SERIAL = "Please enter the serial number.";
        private const string DEF_INVALID_SERIAL = "The serial number is not valid.";
        private const string DEF_ACTIVATED = "Thank you! This copy is now registered.";

        private IContainer components;
        private Label lblLicenseState;
        private Label lblOrderText;
        private CustomButton btnOrder;
        private Label lblSerialNumberText;
        private TextBox txtSerialNumber;
        private CustomButton btnActivate;
        private Label lblMessage;

        public OrderLicenseForm()
        {
            InitializeComponent();
            Icon = Resources.MainIcon;
            // Must run after InitializeComponent, because the label only exists once created and
            // the designer leaves it without text.
            _showLicenseState();
        }

        //methods

        private void _showLicenseState()
        {
            // A registered copy shows the number from GetLicenseNumber in the {0} slot; otherwise
            // the fixed unregistered text is shown.
            lblLicenseState.Text = ActivationManager.Instance.IsLicensed()
                ? string.Format(DEF_REGISTERED, ActivationManager.Instance.GetLicenseNumber())
                : DEF_NOT_REGISTERED;
        }

        private void OrderLicenseForm_Load(object sender, EventArgs e)
        {
            UsageLogWriter.Instance.RegisterEvent(UsageLogWriter.EventTypes.OrderLicenseWindowIsOpened);
        }

        private void btnOrder_Click(object sender, EventArgs e)
        {
            WebHelper.Instance.OpenWebPage(WebSiteHelper.DEF_ORDER_URL, WebSiteHelper.DEF_HOME_URL, UsageLogWriter.Instance);
        }

        private void btnActivate_Click(object sender, EventArgs e)
        {
            // Trimming first means a box holding only spaces counts as empty and never reaches
            // TryActivate.
            string serialNumber = txtSerialNumber.Text.Trim();
            if (string.IsNullOrEmpty(serialNumber))
            {
                lblMessage.Text = DEF_ENTER_SERIAL;
            }
            else if (ActivationManager.Instance.TryActivate(serialNumber))
            {
                lblMessage.Text = DEF_ACTIVATED;
                // Refreshes the licence label so the new serial number appears at once.
                _showLicenseState();
            }
            else
            {
                lblMessage.Text = DEF_INVALID_SERIAL;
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
        /// Enter triggers Activate because AcceptButton is btnActivate; shown as a dialog, the form
        /// centres on its owner.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblLicenseState = new Label();
            this.lblOrderText = new Label();
            this.btnOrder = new CustomButton();
            this.lblSerialNumberText = new Label();
            this.txtSerialNumber = new TextBox();
            this.btnActivate = new CustomButton();
            this.lblMessage = new Label();
            this.SuspendLayout();
            // 
            // lblLicenseState
            // 
            this.lblLicenseState.AutoSize = true;
            this.lblLicenseState.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.lblLicenseState.Location = new Point(12, 9);
            this.lblLicenseState.Name = "lblLicenseState";
            this.lblLicenseState.Size = new Size(200, 17);
            this.lblLicenseState.TabIndex = 0;
            // 
            // lblOrderText
            // 
            this.lblOrderText.AutoSize = true;
            this.lblOrderText.Location = new Point(12, 40);
            this.lblOrderText.Name = "lblOrderText";
            this.lblOrderText.Size = new Size(250, 13);
            this.lblOrderText.TabIndex = 1;
            this.lblOrderText.Text = "Click \"Order\" button to buy a serial number";
            // 
            // btnOrder
            // 
            this.btnOrder.FlatAppearance.MouseDownBackColor = Color.FromArgb(229, 229, 229);
            this.btnOrder.FlatAppearance.MouseOverBackColor = Color.FromArgb(229, 229, 229);
            this.btnOrder.FlatStyle = FlatStyle.Flat;
            this.btnOrder.Location = new Point(382, 35);
            this.btnOrder.Name = "btnOrder";
            this.btnOrder.Size = new Size(79, 23);
            this.btnOrder.TabIndex = 2;
            this.btnOrder.Text = "Order";
            this.btnOrder.UseVisualStyleBackColor = true;
            this.btnOrder.Click += new EventHandler(this.btnOrder_Click);
            // 
            // lblSerialNumberText
            // 
            this.lblSerialNumberText.AutoSize = true;
            this.lblSerialNumberText.Location = new Point(12, 75);
            this.lblSerialNumberText.Name = "lblSerialNumberText";
            this.lblSerialNumberText.Size = new Size(75, 13);
            this.lblSerialNumberText.TabIndex = 3;
            this.lblSerialNumberText.Text = "Serial number:";
            // 
            // txtSerialNumber
            // 
            this.txtSerialNumber.Location = new Point(95, 72);
            this.txtSerialNumber.Name = "txtSerialNumber";
            this.txtSerialNumber.Size = new Size(281, 20);
            this.txtSerialNumber.TabIndex = 4;
            // 
            // btnActivate
            // 
            this.btnActivate.FlatAppearance.MouseDownBackColor = Color.FromArgb(229, 229, 229);
            this.btnActivate.FlatAppearance.MouseOverBackColor = Color.FromArgb(229, 229, 229);
            this.btnActivate.FlatStyle = FlatStyle.Flat;
            this.btnActivate.Location = new Point(382, 70);
            this.btnActivate.Name = "btnActivate";
            this.btnActivate.Size = new Size(79, 23);
            this.btnActivate.TabIndex = 5;
            this.btnActivate.Text = "Activate";
            this.btnActivate.UseVisualStyleBackColor = true;
            this.btnActivate.Click += new EventHandler(this.btnActivate_Click);
            // 
            // lblMessage
            // 
            this.lblMessage.AutoSize = true;
            this.lblMessage.ForeColor = Color.Red;
            this.lblMessage.Location = new Point(12, 105);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(0, 13);
            this.lblMessage.TabIndex = 6;
            // 
            // OrderLicenseForm
            // 
            this.AcceptButton = this.btnActivate;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(473, 130);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.btnActivate);
            this.Controls.Add(this.txtSerialNumber);
            this.Controls.Add(this.lblSerialNumberText);
            this.Controls.Add(this.btnOrder);
            this.Controls.Add(this.lblOrderText);
            this.Controls.Add(this.lblLicenseState);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Name = "OrderLicenseForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Order a licence";
            this.Load += new EventHandler(this.OrderLicenseForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
