/*
 * Keeps a one-line usage log in a file under application data, and a marker file switches logging
 * on. The line is the derived class's header, a '.' separator and a body of fixed-width entries,
 * each DEF_ENTRY_LENGTH characters long. CurrentLogEntry holds the entry being built.
 * AppendNewLogEntry adds it as a new slot, while GetActualUsageLog and UpdateUsageLog replace the
 * last slot with it. While logging is off, log reads and writes do nothing or return empty text.
 */
using System;
using System.IO;

namespace Core.Code
{
    public abstract class UsageLogWriterBase
    {
        /// <summary>
        /// The header is recomputed on every read and write, so the stored header always reflects
        /// its current value.
        /// </summary>
        protected abstract string logHeader();

        /// <summary>
        /// This is read on every file access, so a derived class must set it before logging.
        /// </summary>
        protected string DEF_FOLDER_NAME = string.Empty;
        
        //constants
        private const string DEF_LOG_FILE_NAME = "diagnostics.log";
        private const string DEF_USAGELOG_ENABLED_FILE_NAME = "UsageLogEnabled";
        protected char DEF_HEADER_SEPARATOR = '.';
        protected char DEF_BLANC_CHAR = '0';
        protected int DEF_HEADER_LENGTH = 4;
        protected int DEF_ENTRY_LENGTH = 2;

        //fields
        private string _currentLogEntry = string.Empty;
        public string CurrentLogEntry
        {
            get { return _currentLogEntry; }
            set 
            {
                // Compares the stored, padded value with the raw one, so setting "3" again after
                // it became "03" pads it again; the result is the same either way.
                if (string.IsNullOrEmpty(_currentLogEntry) || _currentLogEntry != value)
                {
                    // With the default width of 2, "3" becomes "03", "123" becomes "12" and null
                    // becomes "00".
                    _currentLogEntry = fillStringLength(value, DEF_BLANC_CHAR, DEF_ENTRY_LENGTH);
                }
            }
        }
        private bool? _usageLogEnabled = null;
        public bool UsageLogEnabled
        {
            get 
            {
                if (!_usageLogEnabled.HasValue)
                {
                    // The value is cached after the first read, so a marker created or removed
                    // later is not seen unless the setter runs.
                    _usageLogEnabled = doesUsageLogEnabledFileExist();
                }
                return (bool)_usageLogEnabled; 
            }
            set
            {
                // Turning logging off also deletes the log file.
                createUsageLogEnabledFile(value);
                _usageLogEnabled = value;
            }
        }

        //methods

        public string GetActualUsageLog()
        {
            string result = string.Empty;
            if (UsageLogEnabled)
            {
                string oldLog = readRawStream();
                string oldLogBody = string.Empty;
                // LastIndexOf > 0 requires a non-empty header; otherwise the stored body is
                // dropped.
                if (!string.IsNullOrEmpty(oldLog) && oldLog.LastIndexOf(DEF_HEADER_SEPARATOR) > 0)
                {
                    oldLogBody = oldLog.Substring(oldLog.LastIndexOf(DEF_HEADER_SEPARATOR)+1);
                    if (oldLogBody.Length >= DEF_ENTRY_LENGTH)
                        oldLogBody = oldLogBody.Substring(0, oldLogBody.Length - DEF_ENTRY_LENGTH);
                }
                result = logHeader() + DEF_HEADER_SEPARATOR + oldLogBody + CurrentLogEntry;
            }

            return result;
        }

        public void AppendNewLogEntry()
        {
            if (UsageLogEnabled)
            {
                string oldLog = readRawStream();
                string oldLogBody = string.Empty;
                if (!string.IsNullOrEmpty(oldLog) && oldLog.LastIndexOf(DEF_HEADER_SEPARATOR) > 0)
                {
                    oldLogBody = oldLog.Substring(oldLog.LastIndexOf(DEF_HEADER_SEPARATOR)+1);
                }
                // Keeps the whole body and adds a slot: a stored "H.0102" with a current "07"
                // gives "H.010207".
                writeRawStream(logHeader() + DEF_HEADER_SEPARATOR + oldLogBody + CurrentLogEntry);
            }
        }

        public void UpdateUsageLog()
        {
            if (UsageLogEnabled)
            {
                writeRawStream(GetActualUsageLog());
            }
        }

        public void ClearUsageLog()
        {
            if (UsageLogEnabled)
            {
                // writeRawStream turns this empty text into just the header and the separator.
                writeRawStream(string.Empty);
            }
        }

        protected string readRawStream()
        {
            string result = string.Empty;
            if (UsageLogEnabled)
            {
                string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DEF_FOLDER_NAME);
                logFile = Path.Combine(logFile, DEF_LOG_FILE_NAME);

                if (File.Exists(logFile))
                {
                    using (StreamReader sr = new StreamReader(logFile))
                    {
                        if (!sr.EndOfStream)
                            result = sr.ReadLine();
                    }
                }
                if (string.IsNullOrEmpty(result))
                {
                    // A missing or empty file reads as an empty body.
                    result = logHeader() + DEF_HEADER_SEPARATOR;
                }
            }
            return result;
        }

        protected void writeRawStream(string stream)
        {
            if (UsageLogEnabled)
            {
                if (string.IsNullOrEmpty(stream))
                {
                    stream = logHeader() + DEF_HEADER_SEPARATOR;
                }
                string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DEF_FOLDER_NAME);
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                folderPath = Path.Combine(folderPath, DEF_LOG_FILE_NAME);
                // Passing false rewrites the whole file each time.
                using (StreamWriter sw = new StreamWriter(folderPath, false))
                {
                    sw.WriteLine(stream);
                    sw.Flush();
                }
            }
        }

        protected bool doesUsageLogEnabledFileExist()
        {
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DEF_FOLDER_NAME);
            folderPath = Path.Combine(folderPath, DEF_USAGELOG_ENABLED_FILE_NAME);

            bool usageLogEnabled = File.Exists(folderPath);
            return usageLogEnabled;
        }

        protected void createUsageLogEnabledFile(bool create)
        {
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DEF_FOLDER_NAME);
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            folderPath = Path.Combine(folderPath, DEF_USAGELOG_ENABLED_FILE_NAME);
            if (create)
            {
                if (!File.Exists(folderPath))
                {
                    // Close releases the handle so that the marker can be deleted later.
                    File.Create(folderPath).Close();
                }
            }
            else
            {
                if (File.Exists(folderPath))
                {
                    File.Delete(folderPath);
                }
                folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DEF_FOLDER_NAME);
                folderPath = Path.Combine(folderPath, DEF_LOG_FILE_NAME);

                if (File.Exists(folderPath))
                {
                    File.Delete(folderPath);
                }
            }
        }

        protected string fillStringLength(string code, char fillChar, int length)
        {
            string result;
            if (string.IsNullOrEmpty(code))
            {
                result = new string(fillChar, length); //blanc string
            }
            else if (code.Length >= length)
            {
                // Keeps the leading characters and drops the rest.
                result = code.Substring(0, length); //cut
            }
            else
            {
                result = new string(fillChar, length - code.Length) + code; //fill with blanc
            }

            return result;
        }
    }
}
