/*
 * Names the two operation kinds and the possible outcomes of a restore.
 */
namespace TransferSkypeHistory.Enums
{
  public enum OperationType { Backup, Restore};

  public enum RestoreResult { Success, CorruptedZipFile, NotValidBackup }
}
