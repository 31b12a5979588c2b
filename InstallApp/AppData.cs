/*
 * Reads the local machine's uninstall registry key and turns each subkey into an AppData record
 * holding a name, version, install date and publisher. GetUninstallList is the only way to get
 * instances, because the constructor is private. It opens every key read-only, closes each app key
 * after reading it, and returns the records in the order the subkey names are enumerated.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace InstallApp
{
    /// <summary>
    /// List of app data
    /// </summary>
    class AppData
    {
        public string Name { get; protected set; }
        public string Version { get; protected set; }
        /// <summary>
        /// Holds the registry value as text exactly as it is stored, with no date parsing.
        /// </summary>
        public string InstallDate { get; protected set; }
        public string Publisher { get; protected set; }

        /// <summary>
        /// Dummy private constructor to prevent from instantiating
        /// </summary>
        private AppData() { }

        /// <summary>
        /// Get app list in the uninstall tab of windows control panel
        /// </summary>
        public static AppData[] GetUninstallList()
        {
            List<AppData> dataList = new List<AppData>();

            string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            // If this key is absent, the method returns an empty array rather than failing.
            var root = Registry.LocalMachine.OpenSubKey(uninstallKey, false);

            if (root != null)
            {
                foreach (string appKeyName in root.GetSubKeyNames())
                {
                    var appKey = Registry.LocalMachine.OpenSubKey(uninstallKey + "\\" + appKeyName, false);
                    AppData data = new AppData();

                    // An entry without a DisplayName falls back to its subkey name, so every
                    // record still has a name.
                    if (appKey.GetValue("DisplayName") != null)
                        data.Name = appKey.GetValue("DisplayName").ToString();
                    else
                        data.Name = appKeyName;

                    // A missing optional value becomes the literal "Unknown" rather than null.
                    if (appKey.GetValue("DisplayVersion") != null)
                        data.Version = appKey.GetValue("DisplayVersion").ToString();
                    else
                        data.Version = "Unknown";

                    if (appKey.GetValue("InstallDate") != null)
                        data.InstallDate = appKey.GetValue("InstallDate").ToString();
                    else
                        data.InstallDate = "Unknown";

                    if (appKey.GetValue("Publisher") != null)
                        data.Publisher = appKey.GetValue("Publisher").ToString();
                    else
                        data.Publisher = "Unknown";

                    appKey.Close();
                    dataList.Add(data);
                }
                root.Close();
            }

            return dataList.ToArray();
        }
    }
}
