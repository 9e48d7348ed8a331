/*
 * Starts the desktop application: it routes both UI-thread and unhandled app-domain exceptions to
 * one handler, appends a usage log entry, and runs the main form until it closes, then updates the
 * usage log. Any exception that reaches the handler shows a modal error report dialog and then
 * exits the application.
 */
using System;
using System.Windows.Forms;
using Core.UI;
using TransferSkypeHistory.BusinessObjects;
using TransferSkypeHistory.Properties;

namespace TransferSkypeHistory
{
  static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
      // Both handlers are attached before any form is created, so failures during startup also
      // reach the report dialog.
      Application.ThreadException += Application_ThreadException;
      AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

      UsageLogWriter.Instance.AppendNewLogEntry();

      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new WizardForm());

      UsageLogWriter.Instance.UpdateUsageLog();
    }

    static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      // ExceptionObject is typed as object, so the cast yields null when a non-Exception is
      // thrown.
      _handleException(e.ExceptionObject as Exception);
    }

    static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
    {
      _handleException(e.Exception);
    }

    private static void _handleException(Exception e)
    {
      ErrorReportForm f = new ErrorReportForm(e, ActivationManager.Instance.IsLicensed(),
        "http://app-home.example/senderror.php", "http://app-home.example/",
        UsageLogWriter.Instance, "Transfer Skype History", Resources.MainIcon);
      f.ShowDialog();
      Application.Exit();
    }
  }
}
