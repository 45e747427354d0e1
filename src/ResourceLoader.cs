using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MobileTechnician
{
    public static class ResourceLoader
    {
        internal static string[] Names { get; set; }
        internal static Assembly Assembly { get; set; }
        /// <summary>
        /// Resolves an embedded resource by a case-insensitive suffix of its manifest name and
        /// returns null if none matches. The first match wins when several names share the suffix.
        /// </summary>
        public static Stream GetObject(string resourceName)
        {
            // The assembly and its resource names are read once and cached for later calls; Names
            // is set last, so a caller that sees it also sees Assembly.
            if (Names == null)
            {
                Assembly = typeof(ResourceLoader).GetTypeInfo().Assembly;
                Names = Assembly.GetManifestResourceNames();
            }
            try
            {
                var manifestName = Names.First(x => x.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));
                return Assembly.GetManifestResourceStream(manifestName);
            }
            catch
            {
                return null;
            }
        }


    }
}
