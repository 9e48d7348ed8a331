/*
 * Tests the archive helper, the Skype profile and backup manager, the close-Skype and busy
 * dialogs, the usage log, activation and the URL helper, each against a throwaway folder from
 * Sandbox.New. Sandbox.New points ApplicationData at root/config and LocalApplicationData at
 * root/data. Desktop profiles are made under ApplicationData/Skype/<login>/main.db, and Store app
 * profiles are built by hand under LocalApplicationData/Packages. Form tests run inside Ui.Run, so
 * every window lives on the one UI thread. There Ui.WhenShown answers dialogs that the code under
 * test opens modally. UsageLogWriter.Instance is shared, so the tests that read it set
 * UsageLogEnabled or CurrentLogEntry first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Core.Code;
using Core.DataObjects;
using Core.UI;
using TransferSkypeHistory.BusinessObjects;
using Xunit;

namespace Tests
{
    public class ZipHelperTests
    {
        [Fact]
        public void PacksFilesAndUnpacksThem()
        {
            string root = Sandbox.New();
            string a = Path.Combine(root, "main.db"), b = Path.Combine(root, "other.txt"), c = Path.Combine(root, "third.txt");
            // The first file holds 10000 bytes cycling through every byte value. The round trip is
            // thus checked on binary data of some size, not only on short text.
            File.WriteAllBytes(a, Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray());
            File.WriteAllText(b, "second");
            File.WriteAllText(c, "third");
            string zip = Path.Combine(root, "transfer.file");

            // The assertions find each unpacked file directly under out by its bare name, so
            // entries are stored without their source folder.
            ZipHelper.AddToZipArchive(zip, new List<string> { a, b, c });
            // The out folder doesn't exist beforehand; unpacking has to create it.
            ZipHelper.RetreiveFromZipArchive(zip, Path.Combine(root, "out"));

            Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(Path.Combine(root, "out", "main.db")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(root, "out", "other.txt")));
            Assert.Equal("third", File.ReadAllText(Path.Combine(root, "out", "third.txt")));
        }

        [Fact]
        public void PacksAndUnpacksFilesThatAreOpenForReading()
        {
            string root = Sandbox.New();
            string db = Path.Combine(root, "main.db"), zip = Path.Combine(root, "transfer.file");
            File.WriteAllText(db, "history");

            // The source file is held open for reading while it is packed, and the archive while
            // it is unpacked. The helpers must therefore read both without asking for write access
            // or exclusive use, or the calls throw an IOException.
            using (File.OpenRead(db))
            {
                ZipHelper.AddToZipArchive(zip, new List<string> { db });
            }
            using (File.OpenRead(zip))
            {
                ZipHelper.RetreiveFromZipArchive(zip, Path.Combine(root, "out"));
            }

            Assert.Equal("history", File.ReadAllText(Path.Combine(root, "out", "main.db")));
        }

        [Fact]
        public void RefusesAnEntryWhoseNameLeavesTheFolder()
        {
            string root = Sandbox.New();
            string zip = Path.Combine(root, "evil.file");
            // The test writes a GZip stream holding one entry: a four-byte name length, the UTF-8
            // name, a four-byte data length and one data byte. The name climbs out of the target
            // folder with "..".
            using (GZipStream stream = new GZipStream(File.Create(zip), CompressionMode.Compress))
            {
                byte[] name = Encoding.UTF8.GetBytes("../escaped.txt");
                stream.Write(BitConverter.GetBytes(name.Length), 0, 4);
                stream.Write(name, 0, name.Length);
                stream.Write(BitConverter.GetBytes(1), 0, 4);
                stream.WriteByte(65);
            }

            // Unpacking must throw an IOException and must write nothing where ../escaped.txt,
            // taken relative to out, would land.
            Assert.Throws<IOException>(() => ZipHelper.RetreiveFromZipArchive(zip, Path.Combine(root, "out")));
            Assert.False(File.Exists(Path.Combine(root, "escaped.txt")));
        }
    }

    public class SkypeManagerTests
    {
        [Fact]
        public void FindsDesktopAndStoreAppProfiles()
        {
            string root = Sandbox.New();
            // Of the four candidates, alice is a desktop profile and the noDb folder has no
            // main.db, so it must be skipped. bob and carol sit in the Store app package's
            // LocalState and RoamingState folders.
            Sandbox.Profile("alice", "a");
            Directory.CreateDirectory(Path.Combine(root, "config", "Skype", "noDb"));
            string store = Path.Combine(root, "data", "Packages", "Microsoft.SkypeApp_kzf8qxf38zg5c");
            Directory.CreateDirectory(Path.Combine(store, "LocalState", "bob"));
            File.WriteAllText(Path.Combine(store, "LocalState", "bob", "MAIN.DB"), "b");
            Directory.CreateDirectory(Path.Combine(store, "RoamingState", "carol"));
            File.WriteAllText(Path.Combine(store, "RoamingState", "carol", "main.db"), "c");

            List<SkypeAccount> accounts = SkypeManager.GetSkypeAccounts();

            // Desktop profiles come first, then LocalState, then RoamingState, and Store app
            // accounts carry a "Win8App: " prefix in ToString.
            Assert.Equal(new[] { "alice", "Win8App: bob", "Win8App: carol" }, accounts.Select(a => a.ToString()));
            // bob's database is named MAIN.DB, so main.db is matched regardless of case, and
            // PhysicalPath keeps the name as found on disk.
            Assert.EndsWith(Path.Combine("bob", "MAIN.DB"), accounts[1].PhysicalPath);
        }

        [Fact]
        public void MakesListsAndRestoresDatedCopies()
        {
            Sandbox.New();
            string db = Sandbox.Profile("alice", "old");
            Assert.False(SkypeManager.ExistBackup(db));
            // This file looks like a backup but its date part is no date. GetSkypeBackups below
            // still returns exactly one entry, so such files are ignored.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(db), "main-notadate.backup"), "x");

            BackupInfo backup = SkypeManager.BackupSkypeDb(db);
            File.WriteAllText(db, "new");
            // The database is overwritten after the backup, so reading "old" afterwards proves the
            // backup copy was put back.
            SkypeManager.RestoreSkypeDbFromBackup(db, backup.FilePath);

            Assert.True(SkypeManager.ExistBackup(db));
            Assert.Equal("old", File.ReadAllText(db));
            Assert.Equal(backup.FilePath, SkypeManager.GetSkypeBackups(db).Single().FilePath);
            // CreationDate must be within a minute of the moment the backup was made.
            Assert.True(DateTime.Now - backup.CreationDate < TimeSpan.FromMinutes(1));
            // Naming an existing backup as the target throws an IOException rather than
            // overwriting it. A restore from a file that doesn't exist throws one too.
            Assert.Throws<IOException>(() => SkypeManager.BackupSkypeDb(db, null, Path.GetFileName(backup.FilePath)));
            Assert.Throws<IOException>(() => SkypeManager.RestoreSkypeDbFromBackup(db, db + ".missing"));
        }

        [Fact]
        public void DeletesAProfileAndSeesAMissingDbAsLocked()
        {
            Sandbox.New();
            string db = Sandbox.Profile("alice", "a");
            // A readable main.db is not reported as locked.
            Assert.False(SkypeManager.CheckIfSkypeDbIsLocked(db));

            // Deleting the account removes its whole profile folder, not just main.db.
            SkypeManager.DeleteSkypeAccount(new SkypeAccount("alice", db, false));

            Assert.False(Directory.Exists(Path.GetDirectoryName(db)));
            // Once the file is gone the lock check returns true, and the close-dialog tests below
            // rely on this.
            Assert.True(SkypeManager.CheckIfSkypeDbIsLocked(db));
        }
    }

    public class CloseSkypeFormTests
    {
        [Fact]
        public void CancelGivesFalseAndOkAsksAgain()
        {
            Sandbox.New();
            string db = Sandbox.Profile("alice", "a");
            File.Delete(db); // a missing main.db reads as locked here
            // result starts true, so the final assertion proves that TryToCloseSkype really set it
            // to false.
            int shown = 0;
            bool result = true;
            Ui.Run(() =>
            {
                // The second handler is armed only inside the first one. It therefore waits for
                // the dialog shown again after Ok finds the database still locked, and Cancel
                // there ends the call.
                Ui.WhenShown<CloseSkypeForm>(f =>
                {
                    shown++;
                    Ui.WhenShown<CloseSkypeForm>(g => { shown++; Ui.Click(Ui.Find<Button>(g, "btnCancel")); });
                    Ui.Click(Ui.Find<Button>(f, "btnOk"));
                });
                // The call blocks in the modal dialog. The WhenShown timers fire from inside that
                // loop on the same thread.
                result = SkypeManager.TryToCloseSkype(new SkypeAccount("alice", db, false), "caption", null);
            });
            // Ok led to one more check and one more dialog, two in all, and Cancel made the call
            // return false.
            Assert.False(result);
            Assert.Equal(2, shown);
        }

        [Fact]
        public void CloseAutomaticallyWaitsThenChecksAgain()
        {
            Sandbox.New();
            string db = Sandbox.Profile("alice", "a");
            File.Delete(db);
            bool result = false;
            Ui.Run(() =>
            {
                Ui.WhenShown<CloseSkypeForm>(f =>
                {
                    File.WriteAllText(db, "a"); // the client let go of its database
                    // After the automatic close the lock is checked again and the database is now
                    // readable. The call returns true without another dialog, which no handler
                    // would answer.
                    Ui.Click(Ui.Find<Button>(f, "btnCloseAutomaticaly"));
                });
                result = SkypeManager.TryToCloseSkype(new SkypeAccount("alice", db, false), "caption", null);
            });
            Assert.True(result);
        }

        [Fact]
        public void StoreAppAccountHidesTheAutomaticButton()
        {
            Ui.Run(() =>
            {
                // The third argument true marks a Store app account. Its dialog hides the
                // automatic-close button and keeps Ok as AcceptButton, so Enter presses it.
                using (CloseSkypeForm form = new CloseSkypeForm("caption", null, new SkypeAccount("bob", "x", true)))
                {
                    Assert.False(Ui.Find<Button>(form, "btnCloseAutomaticaly").Visible);
                    Assert.Same(Ui.Find<Button>(form, "btnOk"), form.AcceptButton);
                }
            });
        }
    }

    public class BusyIndicatorFormTests
    {
        [Fact]
        public void ReturnsTheResultOrRethrowsTheError()
        {
            Ui.Run(() =>
            {
                int worker = 0;
                // The function runs on a thread other than the caller's, yet the call hands back
                // its result. Passing 1 gives 2.
                object result = BusyIndicatorForm.ExecuteActionAsync(o => { worker = Environment.CurrentManagedThreadId; return (int)o + 1; }, 1);
                Assert.Equal(2, result);
                Assert.NotEqual(Environment.CurrentManagedThreadId, worker);
                // An exception thrown in the worker comes back out of ExecuteActionAsync with its
                // type kept.
                Assert.Throws<InvalidOperationException>(() =>
                    BusyIndicatorForm.ExecuteActionAsync(o => { throw new InvalidOperationException(); }, null));
            });
        }
    }

    public class UsageLogTests
    {
        [Fact]
        public void AppendsEntriesWithEventBitsOredIn()
        {
            Sandbox.New();
            UsageLogWriter writer = UsageLogWriter.Instance;
            writer.UsageLogEnabled = true;
            writer.CurrentLogEntry = string.Empty;

            // AppendNewLogEntry starts a new two-character slot, and events are ORed into the
            // current entry: BackupHistory 01 and RestoreHistory 02 give 03. UpdateUsageLog writes
            // it after the 00001. prefix.
            writer.AppendNewLogEntry();
            writer.RegisterEvent(UsageLogWriter.EventTypes.BackupHistory);
            writer.RegisterEvent(UsageLogWriter.EventTypes.RestoreHistory);
            writer.UpdateUsageLog();
            Assert.Equal("00001.03", Sandbox.UsageLogLine());

            // A second append adds another slot holding the current entry, still 03, and reaches
            // the file without calling UpdateUsageLog.
            writer.AppendNewLogEntry();
            Assert.Equal("00001.0303", Sandbox.UsageLogLine());
            writer.CurrentLogEntry = "ABC";
            // GetActualUsageLog puts the current entry, cut to two characters, into the last slot:
            // ABC becomes AB in place of the last 03.
            Assert.Equal("00001.03AB", writer.GetActualUsageLog());

            writer.ClearUsageLog();
            // Clearing leaves only the 00001. prefix in the file.
            Assert.Equal("00001.", Sandbox.UsageLogLine());
        }

        [Fact]
        public void WritesNothingWhileDisabled()
        {
            Sandbox.New();
            UsageLogWriter.Instance.UsageLogEnabled = false;
            // While disabled, neither appending nor updating creates the file, and the log reads
            // as empty.
            UsageLogWriter.Instance.AppendNewLogEntry();
            UsageLogWriter.Instance.UpdateUsageLog();
            Assert.Equal(string.Empty, UsageLogWriter.Instance.GetActualUsageLog());
            Assert.False(File.Exists(Sandbox.UsageLogFile()));
        }
    }

    public class ActivationTests
    {
        [Fact]
        public void RefusesAnInvalidSerialAndStoresNothing()
        {
            string root = Sandbox.New();
            ActivationManager manager = new ActivationManager();

            // A malformed serial is refused and nothing is saved. The manager still reports no
            // licence, an empty number and order 0.
            Assert.False(manager.TryActivate("NOT-A-SERIAL"));

            Assert.False(File.Exists(Path.Combine(root, "config", "TransferSkypeHistory", "SerialNumber")));
            Assert.False(manager.IsLicensed());
            Assert.Equal(string.Empty, manager.GetLicenseNumber());
            Assert.Equal(0, manager.GetLicenseOrder());
        }

        [Fact]
        public void RemembersTheLicenceAcceptance()
        {
            Sandbox.New();
            ActivationManager manager = new ActivationManager();
            // A fresh sandbox has no acceptance recorded, and SetLicenseAccepted turns it on.
            Assert.False(manager.IsLicenseAccepted());
            manager.SetLicenseAccepted();
            Assert.True(manager.IsLicenseAccepted());
        }
    }

    public class WebHelperTests
    {
        [Fact]
        public void AddsParamsWithQuestionMarkThenAmpersand()
        {
            // The first parameter follows ?, later ones &. In the value, & becomes _amp; and ?
            // becomes _, so x&y?z turns into x_amp;y_z and can't split the query.
            string url = WebHelper.Instance.TryAddParam("http://site.example/page", "a", "x&y?z");
            url = WebHelper.Instance.TryAddParam(url, "b", "2");
            Assert.Equal("http://site.example/page?a=x_amp;y_z&b=2", url);
            // A parameter that would push the URL past DEF_MAX_URL_LENGTH is dropped, and the URL
            // comes back unchanged.
            Assert.Equal(url, WebHelper.Instance.TryAddParam(url, "c", new string('v', WebHelper.DEF_MAX_URL_LENGTH)));
        }

        [Fact]
        public void AddsTheUsageLogOnlyWhenEnabled()
        {
            Sandbox.New();
            UsageLogWriter.Instance.UsageLogEnabled = false;
            // While the log is disabled the URL is returned as it was. Once enabled, the log is
            // added as the t parameter.
            Assert.Equal("http://site.example/", WebHelper.Instance.TryAddUsageLogParam("http://site.example/", UsageLogWriter.Instance));
            UsageLogWriter.Instance.UsageLogEnabled = true;
            Assert.StartsWith("http://site.example/?t=00001.", WebHelper.Instance.TryAddUsageLogParam("http://site.example/", UsageLogWriter.Instance));
        }
    }
}
