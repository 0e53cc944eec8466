namespace BELRABEX.DownloadManager.Lib
{
    /// <summary>
    /// Named by RuleChecks.IRuleViolationProvider; nothing reads a member of it yet.
    /// </summary>
    public class RuleViolation
    {
    }
}
