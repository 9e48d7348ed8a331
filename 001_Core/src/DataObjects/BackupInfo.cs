/*
 * Holds one backup file's path and the time parsed from its name; ToString shows only that time.
 */
using System;

namespace Core.DataObjects
{
    public class BackupInfo
    {
        public string FilePath { get; set; }
        public DateTime CreationDate { get; set; }

        public override string ToString()
        {
            return string.Format("Backup file. Creation date: {0}", CreationDate);
        }
    }
}
