/*
 * Describes one Skype profile that was found: its folder name as the login, the full path to
 * main.db, and whether it came from the packaged app. The values can't be changed from outside
 * after construction.
 */
namespace Core.DataObjects
{
    public class SkypeAccount
    {
        public SkypeAccount(string loginName, string physicalPath, bool isWin8App)
        {
            LoginName = loginName;
            PhysicalPath = physicalPath;
            IsWin8App = isWin8App;
        }

        public string LoginName { get; private set; }
        public string PhysicalPath { get; private set; }
        public bool IsWin8App { get; private set; }

        public override string ToString()
        {
            return (IsWin8App ? @"Win8App: " : string.Empty) + LoginName;
        }
    }
}
