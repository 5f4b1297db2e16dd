using System;
using System.Reflection;

namespace Daltedor.Utils
{
    public static class StaticHelper
    {
        public static string GetAssemblyVersion(string assemblyName)
        {
            // Expects a full assembly name string; a name without a version part leaves Version
            // null.
            var name = new AssemblyName(assemblyName);
            return name.Version.ToString();
        }
    }
}
