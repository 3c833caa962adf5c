using System.IO;
using System.Reflection;

namespace BelveTia
{
    /// <summary>
    /// Resolves files shipped in the add-in folder's Resources directory, as AssemblyManager and
    /// ZipcodeMapper build the path.
    /// </summary>
    public static class PathHelper
    {
        public static string GetNorvazaResourcePath(string name)
        {
            string addinDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return Path.Combine(addinDirectory, "Resources", name);
        }
    }
}
