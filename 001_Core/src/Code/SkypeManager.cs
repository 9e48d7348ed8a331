/*
 * Finds Skype profile databases on this machine and manages timestamped copies of them kept beside
 * the original. GetSkypeAccounts scans the classic roaming Skype folder and two state folders of
 * the packaged app, and makes one SkypeAccount for each subfolder that holds main.db. A backup is
 * named from the database's base name, a '-', a yyyyMMdd-HHmmss stamp and the .backup extension.
 * ExistBackup and GetSkypeBackups find backups by that pattern, and getDateTimeFromFileName reads
 * the stamp back. TryToCloseSkype uses a rename test to see whether the database is in use, and it
 * asks the user to close Skype until the file is free or the user gives up.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Globalization;
using Core.DataObjects;
using Core.UI;

namespace Core.Code
{
    public static class SkypeManager
    {
        //constants

        private const string DEF_SKYPE_FOLDER_NAME = "Skype";
        private const string DEF_SKYPE_WIN8_FOLDER_NAME = "Microsoft.SkypeApp_kzf8qxf38zg5c";
        private const string DEF_DB_FILE_NAME = "main.db";
        private const string DEF_TIMESTAMP_FORMAT = "yyyyMMdd-HHmmss";
        private const char DEF_TIMESTAMP_SEPARATOR = '-';
        private const string DEF_BACKUP_FILE_EXTENSION = ".backup";

        //methods

        public static List<SkypeAccount> GetSkypeAccounts()
        {
            List<SkypeAccount> skypeAccounts = new List<SkypeAccount>();
            
            string baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            baseFolder = Path.Combine(baseFolder, DEF_SKYPE_FOLDER_NAME);

            // The classic folder is scanned first, then LocalState and then RoamingState, so
            // accounts come back in that order; a profile found in several places appears once per
            // place.
            scanFolderForSkypeDb(skypeAccounts, baseFolder, false);

            baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            baseFolder = Path.Combine(baseFolder, "Packages");
            baseFolder = Path.Combine(baseFolder, DEF_SKYPE_WIN8_FOLDER_NAME);
            
            string currentFolder = Path.Combine(baseFolder, "LocalState");
            scanFolderForSkypeDb(skypeAccounts, currentFolder, true);

            currentFolder = Path.Combine(baseFolder, "RoamingState");
            scanFolderForSkypeDb(skypeAccounts, currentFolder, true);

            return skypeAccounts;
        }

        /// <summary>
        /// Reports a lock by renaming main.db, in the folder of pathToSkypeDb, to a temporary name
        /// and back again; an IOException from either move returns true.
        /// </summary>
        public static bool CheckIfSkypeDbIsLocked(string pathToSkypeDb)
        {
            bool result = false;
            try
            {
                //rename source file
                string tempPath = Path.GetDirectoryName(pathToSkypeDb)
                    + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(pathToSkypeDb)
                    + DEF_TIMESTAMP_SEPARATOR + DateTime.Now.ToString(DEF_TIMESTAMP_FORMAT)
                    + "_temp" + DEF_BACKUP_FILE_EXTENSION;

                // The path is built from DEF_DB_FILE_NAME, not from the file name that was passed
                // in.
                string filePath = Path.GetDirectoryName(pathToSkypeDb) + Path.DirectorySeparatorChar
                    + DEF_DB_FILE_NAME;

                // A missing main.db throws FileNotFoundException, which is an IOException, so it
                // also counts as locked; other exceptions, such as access denial, propagate.
                File.Move(filePath, tempPath);
                File.Move(tempPath, filePath);
                if(File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (IOException)
            {
                result = true;
            }

            return result;
        }

        public static BackupInfo BackupSkypeDb(string pathToSkypeDb, string pathToBackup = null, string filenameOfBackup = null)
        {
            BackupInfo result = new BackupInfo();
            if (File.Exists(pathToSkypeDb))
            {
                string destinationPath = string.Empty;
                // Without pathToBackup, the copy goes next to the database; a separator is
                // appended if it is missing, before the file name is added.
                destinationPath = string.IsNullOrEmpty(pathToBackup) ? Path.GetDirectoryName(pathToSkypeDb) : pathToBackup;
                if(!destinationPath.EndsWith(string.Empty + Path.DirectorySeparatorChar))
                {
                    destinationPath += Path.DirectorySeparatorChar;
                }
                // With the default name, main.db becomes main-yyyyMMdd-HHmmss.backup at the
                // current local time. The stamp has one-second resolution, so a second backup in
                // the same second collides and throws.
                destinationPath += string.IsNullOrEmpty(filenameOfBackup) ? Path.GetFileNameWithoutExtension(pathToSkypeDb)
                    + DEF_TIMESTAMP_SEPARATOR + DateTime.Now.ToString(DEF_TIMESTAMP_FORMAT) + DEF_BACKUP_FILE_EXTENSION : filenameOfBackup;
                if (File.Exists(destinationPath))
                {
                    throw new IOException(string.Format("The destination file exists ({0}). The backup cannot be created", destinationPath));
                }
                File.Copy(pathToSkypeDb, destinationPath, false);

                string filename = Path.GetFileNameWithoutExtension(destinationPath);
                // A custom filenameOfBackup without a parseable stamp is still copied, but the
                // returned BackupInfo stays empty, just as it does when the source file is
                // missing.
                DateTime? date = getDateTimeFromFileName(filename);
                if(date.HasValue)
                {
                    result = new BackupInfo { FilePath = destinationPath, CreationDate = date.Value };
                }
            }

            return result;
        }

        public static void RestoreSkypeDbFromBackup(string pathToSkypeDb, string pathToBackupDb)
        {
            if (File.Exists(pathToBackupDb))
            {
                // Overwrites the live database in place; if the target is locked, File.Copy
                // throws.
                File.Copy(pathToBackupDb, pathToSkypeDb, true);
            }
            else
            {
                throw new IOException(string.Format("The source file doesn't exist ({0}). The backup cannot be restored", pathToBackupDb));
            }
        }

        public static bool ExistBackup(string pathToSkypeDb)
        {
            // Counts every file that matches the pattern, including ones whose stamp doesn't parse
            // and which GetSkypeBackups therefore skips.
            string[] files = Directory.GetFiles(Path.GetDirectoryName(pathToSkypeDb),
                Path.GetFileNameWithoutExtension(pathToSkypeDb) + DEF_TIMESTAMP_SEPARATOR + "*" + DEF_BACKUP_FILE_EXTENSION,
                SearchOption.TopDirectoryOnly);

            return files.Length > 0;
        }

        public static bool ExistBackup(SkypeAccount skypeAccount)
        {
            if (skypeAccount == null)
                throw new ArgumentNullException("skypeAccount");

            return ExistBackup(skypeAccount.PhysicalPath);
        }

        public static IList<BackupInfo> GetSkypeBackups(string pathToSkypeDb)
        {
            IList<BackupInfo> result = new List<BackupInfo>();

            string[] files = Directory.GetFiles(Path.GetDirectoryName(pathToSkypeDb),
                Path.GetFileNameWithoutExtension(pathToSkypeDb) + DEF_TIMESTAMP_SEPARATOR + "*" + DEF_BACKUP_FILE_EXTENSION,
                SearchOption.TopDirectoryOnly);

            foreach (string file in files)
            {
                string filename = Path.GetFileNameWithoutExtension(file);
                // A file is left out unless its name after the first '-' is exactly a
                // yyyyMMdd-HHmmss stamp.
                DateTime? date = getDateTimeFromFileName(filename);
                if(date.HasValue)
                {
                    result.Add(new BackupInfo { FilePath = file, CreationDate = date.Value });
                }
            }
            return result;
        }

        public static IList<BackupInfo> GetSkypeBackups(SkypeAccount skypeAccount)
        {
            if (skypeAccount == null)
                throw new ArgumentNullException("skypeAccount");

            return GetSkypeBackups(skypeAccount.PhysicalPath);
        }

        public static bool TryToCloseSkype(SkypeAccount account, string formCaption, Icon icon)
        {
            bool result = true;
            // The method is recursive: each OK in the dialog checks the lock again, so the dialog
            // keeps coming back while the file stays locked; any other result returns false.
            if ( CheckIfSkypeDbIsLocked(account.PhysicalPath) )
            {
                System.Windows.Forms.DialogResult dialogResult;
                using (CloseSkypeForm closeSkypeForm = new CloseSkypeForm(formCaption, icon, account))
                {
                    dialogResult = closeSkypeForm.ShowDialog();
                }
                if(dialogResult == System.Windows.Forms.DialogResult.OK)
                {
                    result = TryToCloseSkype(account, formCaption, icon);
                }
                else
                {
                    result = false;
                }
            }

            return result;
        }

        public static void DeleteSkypeAccount(SkypeAccount account)
        {
            // Deletes the whole profile folder that holds main.db, recursively, not just the
            // database file.
            string accountFolder = Path.GetDirectoryName(account.PhysicalPath);
            Directory.Delete(accountFolder, true);
        }

        //private methods

        private static void scanFolderForSkypeDb(List<SkypeAccount> skypeAccounts, string folder, bool isWin8App)
        {
            if (Directory.Exists(folder))
            {
                DirectoryInfo dirInfo = new DirectoryInfo(folder);
                DirectoryInfo[] dirs = dirInfo.GetDirectories();
                foreach (DirectoryInfo dir in dirs)
                {
                    FileInfo[] files = dir.GetFiles();
                    // The file name match ignores case, and only the immediate subfolders are
                    // searched.
                    FileInfo skypeFile = files.FirstOrDefault(a => a.Name.ToUpper() == DEF_DB_FILE_NAME.ToUpper());
                    if (skypeFile != null)
                    {
                        skypeAccounts.Add(new SkypeAccount(skypeFile.Directory.Name, skypeFile.FullName, isWin8App));
                    }
                }
            }
        }

        private static DateTime? getDateTimeFromFileName(string filename)
        {
            DateTime? result = null;
            DateTime buff;
            // The index must be above 0, so a name that starts with '-' is rejected. The text
            // after the first '-' must match the format exactly, so a base name that itself
            // contains '-' never parses.
            if(filename.IndexOf(DEF_TIMESTAMP_SEPARATOR) > 0 &&
                DateTime.TryParseExact(filename.Substring(filename.IndexOf(DEF_TIMESTAMP_SEPARATOR)+1), DEF_TIMESTAMP_FORMAT,
                    null, DateTimeStyles.None, out buff))
            {
                result = buff;
            }

            return result;
        }
    }
}
