namespace Core.UI
{
    /// <summary>
    /// Work run by BusyIndicatorForm off the UI thread: takes the call's argument and returns its
    /// result.
    /// </summary>
    public delegate object OperationDeletage(object param);
}
