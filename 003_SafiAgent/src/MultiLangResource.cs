/*
 * Looks up localized strings in file-based "Resources" resource files in the application's base
 * directory, building a new ResourceManager on every call.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Text;

namespace SafiAgent
{
    class MultiLangResource
    {
        public static string GetString(string stringID, CultureInfo cultureInfo)
        {
            string resourceName = "Resources";
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            ResourceManager resourceManager = ResourceManager.CreateFileBasedResourceManager(resourceName, baseDirectory, null);
            string str = resourceManager.GetString(stringID, cultureInfo);

            // A null result triggers a second lookup with the thread's current UI culture. Null
            // can still come back if that lookup also finds nothing.
            if (str == null)
            {
                str = resourceManager.GetString(stringID);
            }


            return str;
        }

        public static string GetString(string stringID)
        {
            return GetString(stringID, System.Threading.Thread.CurrentThread.CurrentUICulture);
        }
    }
}
