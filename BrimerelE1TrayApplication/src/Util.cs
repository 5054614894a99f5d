/*
 * Formats the assembly version and appends it to the AppName resource to build the application's
 * display name.
 */
using System;
using Brimerel.E1.TrayApplication.Properties;

namespace Brimerel.E1.TrayApplication
{
    public class Util
    {
        public static string GetVersion(bool includeRevision = false, bool includeV = true)
        {
            var vers = typeof(Util).Assembly.GetName().Version;
            if (includeRevision)
            {
                return string.Format("{0}{1}", includeV ? "v" : string.Empty, vers);
            }
            else
            {
                return string.Format("{0}{1}.{2}", includeV ? "v" : string.Empty, vers.Major, vers.Minor);
            }
        }

        public static string GetAppName(bool includeVersion = true)
        {
            string app = Resources.AppName;
            if (includeVersion)
            {
                // Always uses the full four-part version with the "v" prefix.
                app += " " + GetVersion(includeRevision: true, includeV: true);
            }
            return app;
        }
    }
}
