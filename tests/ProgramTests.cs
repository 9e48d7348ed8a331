/*
 * Drives the application from the top: Program.Main run through reflection, the error report, the
 * backup and restore wizard and the licence order form. All of it runs on the lasting UI thread of
 * Ui.Run and is operated through Ui.WhenShown, Ui.Click and Ui.Find. Most tests start with
 * Sandbox.New, so profiles, transfer files, backups, the usage log and any serial file land in a
 * fresh folder. The checks made after Ui.Run read what the forms left there. The usage log is
 * shared between tests, so several clear CurrentLogEntry first. They then check the two-character
 * event code left behind: 01 after a backup, 02 after a restore and 04 after opening the order
 * form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Core.Code;
using Core.UI;
using TransferSkypeHistory;
using TransferSkypeHistory.BusinessObjects;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        /// <summary>Runs Program.Main on the UI thread, then detaches the handlers it attached.</summary>
        private static void RunMain()
        {
            // The entry point comes from the assembly that defines WizardForm. Its declaring type
            // is the program class whose private static handlers are looked up below.
            MethodInfo main = typeof(WizardForm).Assembly.EntryPoint;
            try
            {
                // Main runs its message loop here and returns when the wizard closes or when the
                // error report ends the program.
                main.Invoke(null, null);
            }
            finally
            {
                // A delegate made anew for the same static method compares equal to the one Main
                // subscribed, so -= removes it. This runs in finally, so it happens even when Main
                // throws. Otherwise the handlers would stay on these static events and catch
                // errors from later tests in this process.
                Application.ThreadException -= (ThreadExceptionEventHandler)Delegate.CreateDelegate(typeof(ThreadExceptionEventHandler),
                    main.DeclaringType.GetMethod("Application_ThreadException", BindingFlags.NonPublic | BindingFlags.Static));
                AppDomain.CurrentDomain.UnhandledException -= (UnhandledExceptionEventHandler)Delegate.CreateDelegate(typeof(UnhandledExceptionEventHandler),
                    main.DeclaringType.GetMethod("CurrentDomain_UnhandledException", BindingFlags.NonPublic | BindingFlags.Static));
            }
        }

        [Fact]
        public void MainOpensTheWizardAndKeepsTheUsageLog()
        {
            Sandbox.New();
            UsageLogWriter.Instance.UsageLogEnabled = true;
            UsageLogWriter.Instance.CurrentLogEntry = string.Empty;
            Icon icon = null;
            string logAtStart = null;
            Ui.Run(() =>
            {
                Ui.WhenShown<WizardForm>(f =>
                {
                    // This is read while the wizard is open: Main has already written a fresh
                    // entry, so the line ends in 00.
                    logAtStart = Sandbox.UsageLogLine();
                    icon = f.Icon;
                    // The event is registered after startup, yet it must be in the file once Main
                    // has returned.
                    UsageLogWriter.Instance.RegisterEvent(UsageLogWriter.EventTypes.BackupHistory);
                    f.Close();
                });
                RunMain();
            });
            // The wizard must come up with an icon.
            Assert.NotNull(icon);
            Assert.Equal("00001.00", logAtStart);
            Assert.Equal("00001.01", Sandbox.UsageLogLine());
        }

        [Fact]
        public void AnUnhandledErrorShowsTheReportAndEndsTheProgram()
        {
            Sandbox.New();
            string shown = null;
            Ui.Run(() =>
            {
                // A failure in a handler that the message loop calls, as a click's would be.
                PaintEventHandler fail = null;
                // The handler unhooks itself before throwing, so only the first paint fails. The
                // throw comes from inside the message loop, where Main's thread-exception handler
                // receives it.
                fail = (s, e) => { ((Form)s).Paint -= fail; throw new InvalidOperationException("boom"); };
                Ui.WhenShown<WizardForm>(f => { f.Paint += fail; f.Invalidate(); });
                // The report must show the error message. Closing it must end the program, so no
                // wizard is left open once Main returns.
                Ui.WhenShown<ErrorReportForm>(f =>
                {
                    shown = Ui.Find<TextBox>(f, "txtError").Text;
                    Ui.Click(Ui.Find<Button>(f, "btnClose"));
                });
                RunMain();
            });
            Assert.Contains("boom", shown);
            Assert.Empty(Application.OpenForms.OfType<WizardForm>());
        }
    }

    public class ErrorReportFormTests
    {
        [Fact]
        public void ShowsTheErrorOrSaysItIsUnknownAndCloses()
        {
            Ui.Run(() =>
            {
                // With a null exception the text box reads Unknown error, and the Close button
                // hides the form.
                using (ErrorReportForm form = new ErrorReportForm(null, false, "http://site.example/senderror.php",
                    "http://site.example/", UsageLogWriter.Instance, "caption", null))
                {
                    Assert.Equal("Unknown error", Ui.Find<TextBox>(form, "txtError").Text);
                    form.Show();
                    Ui.Click(Ui.Find<Button>(form, "btnClose"));
                    Assert.False(form.Visible);
                }
                using (ErrorReportForm form = new ErrorReportForm(new IOException("disk full"), false, "u", "h", UsageLogWriter.Instance, "caption", null))
                {
                    // With an exception, the text begins with its type and message, as
                    // Exception.ToString gives it.
                    Assert.StartsWith("System.IO.IOException: disk full", Ui.Find<TextBox>(form, "txtError").Text);
                }
            });
        }
    }

    public class WizardFormTests
    {
        private static string _text(WizardForm form, string name)
        {
            return Ui.Find<Control>(form, name).Text;
        }

        /// <summary>Chooses the operation and goes on to the profile page.</summary>
        private static WizardForm _start(bool backup)
        {
            WizardForm form = new WizardForm();
            form.Show();
            // The radio button chosen before Next decides whether the wizard goes on to backup or
            // to restore.
            Ui.Find<RadioButton>(form, backup ? "rbBackup" : "rbRestore").Checked = true;
            Ui.Click(Ui.Find<Button>(form, "btnNext"));
            return form;
        }

        /// <summary>Chooses the profile at index (or none) and the file, then clicks Next.</summary>
        private static void _run(WizardForm form, int index, string filePath)
        {
            // Index -1 clears the selection; the missing-profile test uses this.
            Ui.Find<ListBox>(form, "lstAccounts").SelectedIndex = index;
            Ui.Find<TextBox>(form, "txtFilePath").Text = filePath;
            Ui.Click(Ui.Find<Button>(form, "btnNext"));
        }

        [Fact]
        public void ListsProfilesOrSaysNoneWasFound()
        {
            Sandbox.New();
            Ui.Run(() =>
            {
                using (WizardForm form = _start(true))
                {
                    // With no profile, the wizard shows this message and disables Back.
                    Assert.Equal("No Skype profile was found on this computer.", _text(form, "lblError"));
                    Assert.False(Ui.Find<Button>(form, "btnBack").Enabled);
                }
                // After a profile is added, a new wizard lists it by login and enables Back.
                Sandbox.Profile("alice", "a");
                using (WizardForm form = _start(true))
                {
                    Assert.Equal(new[] { "alice" }, Ui.Find<ListBox>(form, "lstAccounts").Items.Cast<object>().Select(a => a.ToString()));
                    Assert.True(Ui.Find<Button>(form, "btnBack").Enabled);
                }
            });
        }

        [Fact]
        public void BacksAProfileUpToATransferFile()
        {
            string root = Sandbox.New();
            Sandbox.Profile("alice", "alice history");
            string transfer = Path.Combine(root, "alice.transfer");
            // The entry is cleared so that the code read at the end comes from this run only.
            UsageLogWriter.Instance.CurrentLogEntry = string.Empty;
            Ui.Run(() =>
            {
                using (WizardForm form = _start(true))
                {
                    // The result text must name the transfer file. Unpacking it afterwards with
                    // ZipHelper must give back the profile's main.db.
                    _run(form, 0, transfer);
                    Assert.Contains(transfer, _text(form, "lblResultText"));
                }
            });
            ZipHelper.RetreiveFromZipArchive(transfer, Path.Combine(root, "out"));
            Assert.Equal("alice history", File.ReadAllText(Path.Combine(root, "out", "main.db")));
            Assert.Equal("01", UsageLogWriter.Instance.CurrentLogEntry);
        }

        [Fact]
        public void RestoresATransferFileAndKeepsTheOldDatabase()
        {
            string root = Sandbox.New();
            string db = Sandbox.Profile("bob", "bob history");
            string source = Path.Combine(root, "main.db");
            File.WriteAllText(source, "alice history");
            string transfer = Path.Combine(root, "alice.transfer");
            ZipHelper.AddToZipArchive(transfer, new List<string> { source });
            UsageLogWriter.Instance.CurrentLogEntry = string.Empty;
            string result = null;
            Ui.Run(() =>
            {
                using (WizardForm form = _start(false))
                {
                    _run(form, 0, transfer);
                    result = _text(form, "lblResultText");
                }
            });
            // Restoring replaces bob's database with the main.db from the archive. The replaced
            // database is kept as the profile's only backup, and the result text gives that
            // backup's path.
            Assert.Equal("alice history", File.ReadAllText(db));
            string kept = SkypeManager.GetSkypeBackups(db).Single().FilePath;
            Assert.Equal("bob history", File.ReadAllText(kept));
            Assert.Contains(kept, result);
            Assert.Equal("02", UsageLogWriter.Instance.CurrentLogEntry);
        }

        [Fact]
        public void RestoreRefusesABrokenFileOrOneWithoutHistory()
        {
            string root = Sandbox.New();
            string db = Sandbox.Profile("bob", "bob history");
            string broken = Path.Combine(root, "broken.transfer");
            // The broken file is plain text rather than an archive. The other file is a valid
            // archive, but it holds no main.db.
            File.WriteAllText(broken, "not a transfer file");
            string other = Path.Combine(root, "notes.txt");
            File.WriteAllText(other, "notes");
            string noHistory = Path.Combine(root, "notes.transfer");
            ZipHelper.AddToZipArchive(noHistory, new List<string> { other });
            Ui.Run(() =>
            {
                using (WizardForm form = _start(false))
                {
                    _run(form, 0, broken);
                    Assert.Contains("damaged or is not a transfer file", _text(form, "lblResultText"));
                    // Back returns to the profile page, so the same wizard can try the second
                    // file.
                    Ui.Click(Ui.Find<Button>(form, "btnBack"));
                    _run(form, 0, noHistory);
                    Assert.Contains("holds no Skype history", _text(form, "lblResultText"));
                }
            });
            // Neither failure may touch bob's database or leave a backup.
            Assert.Equal("bob history", File.ReadAllText(db));
            Assert.False(SkypeManager.ExistBackup(db));
        }

        [Fact]
        public void HarmlessMistakesGiveAMessageAndDoNothing()
        {
            string root = Sandbox.New();
            Sandbox.Profile("alice", "a");
            Ui.Run(() =>
            {
                using (WizardForm form = _start(true))
                {
                    _run(form, -1, Path.Combine(root, "x.transfer"));
                    Assert.Equal("Please choose a Skype profile.", _text(form, "lblError"));
                    // A path of only spaces counts as no file chosen.
                    _run(form, 0, "  ");
                    Assert.Equal("Please choose the transfer file.", _text(form, "lblError"));
                }
                using (WizardForm form = _start(false))
                {
                    // When restoring, a transfer file that doesn't exist is caught before any work
                    // starts, and the result text stays empty.
                    _run(form, 0, Path.Combine(root, "missing.transfer"));
                    Assert.Equal("The transfer file doesn't exist.", _text(form, "lblError"));
                    Assert.Equal(string.Empty, _text(form, "lblResultText"));
                }
            });
            // Only the sandbox's top-level files are listed, and config and data are folders. An
            // empty list means none of these attempts created a transfer file.
            Assert.Empty(Directory.GetFiles(root));
        }

        [Fact]
        public void SiteLinksCarryTheUsageLog()
        {
            Sandbox.New();
            UsageLogWriter.Instance.UsageLogEnabled = true;
            Ui.Run(() =>
            {
                using (WizardForm form = new WizardForm())
                {
                    // Each link keeps its target URL in Tag, and the four tags must equal the
                    // WebSiteHelper constants in this order.
                    string[] urls = new[] { "lnkHome", "lnkContact", "lnkRequestFeature", "lnkLeaveFeedback" }
                        .Select(name => (string)Ui.Find<LinkLabel>(form, name).Tag).ToArray();
                    Assert.Equal(new[] { WebSiteHelper.DEF_HOME_URL, WebSiteHelper.DEF_CONTACT_URL,
                        WebSiteHelper.DEF_REQUEST_FEATURE_URL, WebSiteHelper.DEF_LEAVE_FEEDBACK_URL }, urls);
                    // The contact URL has no query yet, so the log goes in after ? as the t
                    // parameter.
                    Assert.Contains("?t=00001.", WebHelper.Instance.TryAddUsageLogParam(urls[1], UsageLogWriter.Instance));
                }
            });
        }
    }

    public class OrderLicenseFormTests
    {
        [Fact]
        public void OpeningRegistersTheEventAndBadSerialsAreRefused()
        {
            string root = Sandbox.New();
            UsageLogWriter.Instance.CurrentLogEntry = string.Empty;
            Ui.Run(() =>
            {
                using (OrderLicenseForm form = new OrderLicenseForm())
                {
                    // Showing the form registers its event, which is seen as 04 in the current
                    // entry at the end.
                    form.Show();
                    Assert.Equal("This copy is not registered.", Ui.Find<Label>(form, "lblLicenseState").Text);
                    // Activating with an empty box only asks for the serial number.
                    Ui.Click(Ui.Find<Button>(form, "btnActivate"));
                    Assert.Equal("Please enter the serial number.", Ui.Find<Label>(form, "lblMessage").Text);
                    // A serial in the wrong form is refused with a message, and no SerialNumber
                    // file is written.
                    Ui.Find<TextBox>(form, "txtSerialNumber").Text = "AAAA-BBBB-CCCC";
                    Ui.Click(Ui.Find<Button>(form, "btnActivate"));
                    Assert.Equal("The serial number is not valid.", Ui.Find<Label>(form, "lblMessage").Text);
                }
            });
            Assert.Equal("04", UsageLogWriter.Instance.CurrentLogEntry);
            Assert.False(File.Exists(Path.Combine(root, "config", "TransferSkypeHistory", "SerialNumber")));
        }
    }
}
