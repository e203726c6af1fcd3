namespace pbxstart
{
    /// <summary>
    /// Hands the chosen extensions ("ext;ext") back to the account editor.
    /// </summary>
    public delegate void MyDelegate(string extAccounts);

    public delegate void ChangeExtAccountManageHandler(string extAccountManageInfo);

    /// <summary>
    /// Raised when a group or person list must be loaded again.
    /// </summary>
    public delegate void ChangeClassListHandler();

    /// <summary>
    /// Slot of a warning in EventWarning.warnMessages.
    /// </summary>
    public enum WarningType
    {
        Disk = 0,
        IPChange = 1
    }
}
