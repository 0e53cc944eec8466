using System.Reflection;

namespace Belrabex.Utilities
{
    /// <summary>
    /// Version information of this library, as SharedAssemblyInfo.cs declares it.
    /// </summary>
    public static class AgentInfo
    {
        public static string FileVersion
        {
            get { return typeof(AgentInfo).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version; }
        }
    }
}
