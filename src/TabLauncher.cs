using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace TAB.Client.Tasks
{
    /// <summary>
    /// Starts the browsers with the settings that the tests need, and puts those settings back.
    /// </summary>
    public static class TabLauncher
    {
        /// <summary>The browsers that can be launched.</summary>
        public enum BrowserType { IE, FireFox, Chrome, PhantomJS }

        /// <summary>Asks the server's page for an unattended run.</summary>
        public static bool UnattendedMode;
        /// <summary>The alias that an unattended run reports as.</summary>
        public static String Alias;

        private const String ZonesKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\";
        // IE's "display mixed content" setting; 0 allows it.
        private const String MixedContentValue = "1609";

        // The IE zones changed in this run, with the value each had (null: none).
        private static readonly Dictionary<String, Object> changedZones = new Dictionary<String, Object>();
        // Holds this run's Firefox profiles and PhantomJS script.
        private static readonly String tempFolder = Path.Combine(Path.GetTempPath(), "TabService-" + Process.GetCurrentProcess().Id);

        /// <summary>
        /// Starts the browser, at url unless it is null, and returns its process.
        /// </summary>
        public static Process Launch(BrowserType browser, String url)
        {
            String arguments = "";
            switch (browser)
            {
                case BrowserType.Chrome:
                    if (ClientTestOrchestration.AllowInsecureContent)
                        arguments = "--allow-running-insecure-content ";
                    break;
                case BrowserType.FireFox:
                    arguments = "-no-remote -profile " + Quote(NewFirefoxProfile()) + " ";
                    break;
                case BrowserType.IE:
                    if (ClientTestOrchestration.AllowInsecureContent)
                    {
                        AllowMixedContent("1");
                        AllowMixedContent("3");
                    }
                    break;
                case BrowserType.PhantomJS:
                    Directory.CreateDirectory(tempFolder);
                    String script = Path.Combine(tempFolder, "open.js");
                    File.WriteAllText(script, "require('webpage').create().open(require('system').args[1]);\n");
                    arguments = Quote(script) + " ";
                    break;
            }
            if (url != null)
                arguments += Quote(url);

            ProcessStartInfo startInfo = new ProcessStartInfo(FindProgram(browser), arguments.TrimEnd());
            startInfo.UseShellExecute = false;
            if (!String.IsNullOrEmpty(ClientTestOrchestration.UserName))
            {
                startInfo.UserName = ClientTestOrchestration.UserName;
                startInfo.Domain = ClientTestOrchestration.Domain;
                startInfo.Password = new SecureString();
                foreach (char c in ClientTestOrchestration.Password ?? "")
                    startInfo.Password.AppendChar(c);
            }
            return Process.Start(startInfo);
        }

        /// <summary>
        /// Puts back the IE zone values that were changed and deletes the run's temporary folder.
        /// </summary>
        public static void ResetBrowserSettings()
        {
            foreach (KeyValuePair<String, Object> zone in changedZones)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ZonesKey + zone.Key))
                {
                    if (zone.Value == null)
                        key.DeleteValue(MixedContentValue, false);
                    else
                        key.SetValue(MixedContentValue, zone.Value);
                }
            }
            changedZones.Clear();
            if (Directory.Exists(tempFolder))
                Directory.Delete(tempFolder, true);
        }

        /// <summary>
        /// The browser's program: from App Paths where registered, else its name, found on PATH.
        /// </summary>
        private static String FindProgram(BrowserType browser)
        {
            if (browser == BrowserType.IE && ClientTestOrchestration.Flavor == "x86")
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Internet Explorer\iexplore.exe");
            if (browser == BrowserType.IE && ClientTestOrchestration.Flavor == "x64")
                return Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432"), @"Internet Explorer\iexplore.exe");

            String name = browser == BrowserType.IE ? "iexplore.exe" : browser.ToString().ToLowerInvariant() + ".exe";
            String registered = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name, "", null) as String;
            return String.IsNullOrEmpty(registered) ? name : registered;
        }

        /// <summary>
        /// A new Firefox profile that trusts the server for NTLM and, where asked, allows mixed
        /// content.
        /// </summary>
        private static String NewFirefoxProfile()
        {
            String profile = Path.Combine(tempFolder, "firefox-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(profile);
            String prefs = "";
            if (!String.IsNullOrEmpty(ClientTestOrchestration.ServerUrl))
                prefs += "user_pref(\"network.automatic-ntlm-auth.trusted-uris\", \"" + ClientTestOrchestration.ServerUrl + "\");\n";
            if (ClientTestOrchestration.AllowInsecureContent)
                prefs += "user_pref(\"security.mixed_content.block_active_content\", false);\n";
            File.WriteAllText(Path.Combine(profile, "user.js"), prefs);
            return profile;
        }

        /// <summary>
        /// Lets IE show mixed content in the given zone, keeping the old value for the reset.
        /// </summary>
        private static void AllowMixedContent(String zone)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ZonesKey + zone))
            {
                if (!changedZones.ContainsKey(zone))
                    changedZones[zone] = key.GetValue(MixedContentValue);
                key.SetValue(MixedContentValue, 0, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Quotes one argument, which may hold spaces.
        /// </summary>
        private static String Quote(String argument)
        {
            return "\"" + argument + "\"";
        }
    }
}
