using System.Reflection;

namespace TblCopy
{
    internal static class AssemblyVersionHelper
    {
        /// <summary>
        /// Program name and version, e.g. "TblCopy v1.0.0.0".
        /// </summary>
        public static string GetVersionBanner()
        {
            AssemblyName name = typeof(AssemblyVersionHelper).Assembly.GetName();
            return name.Name + " v" + name.Version;
        }
    }
}
