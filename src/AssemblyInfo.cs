namespace Gridhive
{
    /// <summary>
    /// Version details that a release build fills in; empty otherwise.
    /// </summary>
    internal static class AssemblyInfo
    {
        internal static readonly string VersionInfo = "";
        internal static readonly string BuildCommit = "";
    }
}
