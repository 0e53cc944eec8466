using System.Runtime.InteropServices;

namespace Belrabex.Utilities
{
    public static class OSInfo
    {
        /// <summary>
        /// Returns a text naming the operating system and its version, as the runtime describes it.
        /// </summary>
        public static string GetOsInfo()
        {
            return RuntimeInformation.OSDescription;
        }
    }
}
