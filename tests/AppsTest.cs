/*
 * Checks that the uninstall-list reader returns one entry per subkey of the machine's Uninstall
 * key, with "Unknown" for each value a key lacks. It points Mono's file-backed registry at a new
 * temporary folder, so the two keys it creates are the only entries present. It deletes that
 * folder afterwards.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class AppsTest
    {
        [Fact]
        public void ListsEntriesWithUnknownForMissingValues()
        {
            // Mono's file-backed registry, in a folder of the test's own.
            String folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", folder);
            String uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(uninstallKey + "Editor"))
            {
                key.SetValue("DisplayName", "Text Editor");
                key.SetValue("DisplayVersion", "2.1");
                key.SetValue("InstallDate", "20260101");
                key.SetValue("Publisher", "Example Ltd");
            }
            // A subkey with no values at all is closed at once; it exercises the fallback for
            // every field.
            Registry.LocalMachine.CreateSubKey(uninstallKey + "Bare").Close();

            try
            {
                InstallApp.AppData[] apps = InstallApp.AppData.GetUninstallList();

                // The count is exactly two only because the registry folder started empty.
                Assert.Equal(2, apps.Length);
                InstallApp.AppData full = Array.Find(apps, app => app.Name == "Text Editor");
                Assert.Equal(new[] { "2.1", "20260101", "Example Ltd" }, new[] { full.Version, full.InstallDate, full.Publisher });
                // With two entries, the one that is not the full entry is the bare one.
                InstallApp.AppData bare = Array.Find(apps, app => app != full);
                // Mono keeps key names lower-cased.
                Assert.Equal(new[] { "bare", "Unknown", "Unknown", "Unknown" }, new[] { bare.Name, bare.Version, bare.InstallDate, bare.Publisher });
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
