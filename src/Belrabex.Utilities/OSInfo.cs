using System.Runtime.InteropServices;

namespace Belrabex.Utilities
{
    public static class OSInfo
    {
        /// <summary>
        /// Returns a text naming the operating system and its version, for example "Linux 6.1.0 #1 SMP".
        /// </summary>
        public static string GetOsInfo()
        {
            return RuntimeInformation.OSDescription;
        }
    }
}
