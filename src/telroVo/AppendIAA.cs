namespace telroVo
{
    /// <summary>
    /// Přidat k odesílané xml zprávě prvky UIDkey, TimeStamp, AppInfo
    /// </summary>
    public enum AppendIAA
    {
        NONE = 0,
        EXTENDED = 1
    }
}
