/*
 * Runs a delegate on a BackgroundWorker thread while showing a borderless form with an animated
 * image as a modal dialog, so the caller blocks until the work finishes. ExecuteActionAsync stores
 * the delegate in static fields, starts the worker, then calls ShowDialog on the shared form. The
 * completion handler records the result or exception and closes that form, which lets
 * ExecuteActionAsync return the value or rethrow the exception.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Core.UI
{
    public class BusyIndicatorForm : Form
    {
        /// <summary>
        /// Holds either the delegate's return value or the exception it threw.
        /// </summary>
        private static object _executionResult;
        private static object _executionParam;
        private static OperationDeletage _executionMethod;
        /// <summary>
        /// One instance is reused by every call; closing a form shown with ShowDialog hides it
        /// without disposing it, so it can be shown again.
        /// </summary>
        private static BusyIndicatorForm _frmBusyIndicator = new BusyIndicatorForm();

        private IContainer components;
        private PictureBox pbBusyIndicator;

        public static object ExecuteActionAsync(OperationDeletage methodToExecute, object param)
        {
            _executionParam = param;
            _executionMethod = methodToExecute;
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += backgroundWorker_DoWork;
            bw.RunWorkerCompleted += backgroundWorker_RunWorkerCompleted;
            bw.RunWorkerAsync(param);
            // ShowDialog keeps pumping messages, so RunWorkerCompleted can run on this thread and
            // close the dialog.
            _frmBusyIndicator.ShowDialog();
            if (_executionResult is Exception)
            {
                throw (Exception)_executionResult;
            }

            return _executionResult;
        }

        public BusyIndicatorForm()
        {
            InitializeComponent();
        }

        private static void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (_executionMethod != null)
            {
                // If no delegate is set, Result stays null and the call returns null.
                e.Result = _executionMethod(e.Argument);
            }
        }

        private static void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                _executionResult = e.Error;
            }
            else
            {
                _executionResult = e.Result;
            }
            _frmBusyIndicator.Close();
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(BusyIndicatorForm));
            this.pbBusyIndicator = new PictureBox();
            ((ISupportInitialize)(this.pbBusyIndicator)).BeginInit();
            this.SuspendLayout();
            // 
            // pbBusyIndicator
            // 
            this.pbBusyIndicator.BorderStyle = BorderStyle.FixedSingle;
            this.pbBusyIndicator.Dock = DockStyle.Fill;
            this.pbBusyIndicator.Image = Core.Properties.Resources.AnimatedImage;
            this.pbBusyIndicator.InitialImage = Core.Properties.Resources.AnimatedImage;
            this.pbBusyIndicator.Location = new Point(0, 0);
            this.pbBusyIndicator.Name = "pbBusyIndicator";
            this.pbBusyIndicator.Size = new Size(224, 159);
            this.pbBusyIndicator.SizeMode = PictureBoxSizeMode.CenterImage;
            this.pbBusyIndicator.TabIndex = 0;
            this.pbBusyIndicator.TabStop = false;
            // 
            // BusyIndicatorForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(224, 159);
            this.Controls.Add(this.pbBusyIndicator);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "BusyIndicatorForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "BusyIndicatorForm";
            ((ISupportInitialize)(this.pbBusyIndicator)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
