/*
 * Reads the app configuration and the command line, copies the checked values into static
 * properties of ClientTestOrchestration, then runs setup if needed, launches browsers, runs the
 * tests and turns the outcome into the process exit code. Main drives it all in order:
 * ParseCmdLine chooses the mode and may swap the settings collection, ValidateInput applies
 * settings first and command-line values second, then the optional timeout timer starts before any
 * browser work. The static mode field is shared state that ValidateInput and SetBrowsers read, so
 * ParseCmdLine must run before them. Exit codes are -1 for bad input, 0 after setup, the timeout
 * code when the timer fired, and otherwise the failed test count.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using TAB.Client.Tasks;
using TAB.Client.Utils;
using Microsoft.Win32;
using System.IO;
using System.Timers;

namespace TABService
{
    /// <summary>
    /// Every member is static, so one process holds one mode, one timeout flag and one set of
    /// orchestration settings.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Chosen from the first argument: "tablauncher", "tabclient" and "setup" pick their modes,
        /// and anything else, or no argument at all, means Normal, where each argument is read as a
        /// key=value pair.
        /// </summary>
        private enum Mode { TabLauncher, TabClient, Normal, Setup }
        /// <summary>
        /// Main sets this to Normal and ParseCmdLine overwrites it, so it is only meaningful after
        /// parsing; ValidateInput and SetBrowsers branch on it.
        /// </summary>
        static Mode mode;
        /// <summary>
        /// Returned by Main in place of the failed test count whenever the timeout timer has fired
        /// during the run.
        /// </summary>
        private const int timedoutReturnCode = 8888;
        /// <summary>
        /// Written by OnTimedEvent on the timer's thread and read by Main once Start has returned.
        /// </summary>
        private static bool s_TabServiceTimedout = false;

        /// <summary>
        /// Returns -1 when parsing or validation fails, 0 after a setup run, the timeout code if
        /// the timer fired, and otherwise ClientTestOrchestration.FailedTests.
        /// </summary>
        public static int Main(string[] args)
        {
            // Set before parsing because ParseCmdLine leaves the mode untouched when there are no
            // arguments.
            mode = Mode.Normal;

            // Resets the orchestration values that the rest of Main and ValidateInput rely on, so
            // that a missing key leaves a known value; FailedTests starts at 0 because it becomes
            // the exit code.
            ClientTestOrchestration.FirstLaunchURL = null;
            ClientTestOrchestration.ExitWhenDone = false;
            ClientTestOrchestration.ParseLogs = false;
            ClientTestOrchestration.Flavor = "";
            ClientTestOrchestration.FailedTests = 0;


            //  get the appConfig settings
            KeyValueConfigurationCollection settings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings;
            // settings is passed by ref because a config file named on the command line replaces
            // the whole collection. In the TabLauncher and TabClient modes the result is always
            // null, and that is accepted here, so validation then works from settings alone.
            KeyValueConfigurationCollection cmdLineParams = ParseCmdLine(args, ref settings);
            // In Normal mode null means an unknown key, which is bad input like a bad value.
            if (cmdLineParams == null && mode == Mode.Normal)
                return -1;
            // On success the orchestration properties hold the merged config and command-line
            // values; on a false result some properties may already have been set before the bad
            // value was found.
            if (!ValidateInput(cmdLineParams, settings))
                return -1;

            // Started here, so the limit counts from after validation and covers the setup child,
            // browser launch and the test run.
            setTabServiceTimeout(cmdLineParams);

            // A log is created only when none exists yet; LogToConsole, set during validation,
            // decides whether it writes to the console.
            if (ClientTestOrchestration.Log == null)
            {
                ClientTestOrchestration.Log = new Log(ClientTestOrchestration.LogToConsole ? Console.Out : null);
            }

            // Setup mode is reached both when a user passes "setup" and when this program starts
            // itself elevated in the block below.
            if (mode == Mode.Setup)
            {
                ClientTestOrchestration.Setup();
                return 0;
            }

            // When setup has not been done, the program starts a second copy of itself with "setup
            // <port>" and the "runas" verb, which asks Windows to elevate it. Passing the port
            // lets the child's ParseCmdLine and ValidateInput set the same Port. WaitForExit keeps
            // the browsers from starting until that child has finished.
            if (!ClientTestOrchestration.CheckSetup())
            {
                ClientTestOrchestration.Log.Trace("Running setup");
                Process p = new Process();
                p.StartInfo.FileName = "TabService.exe";
                p.StartInfo.Arguments = "setup " + ClientTestOrchestration.Port;
                p.StartInfo.Verb = "runas";
                p.Start();
                p.WaitForExit();
            }

            // In Normal mode this is the firsturl value or null; TabLauncher mode replaces it with
            // the URL returned by LaunchModeSetup.
            String CallingUrl = ClientTestOrchestration.FirstLaunchURL;
            if (mode == Mode.TabLauncher) //used by TAB.Launcher Only
                CallingUrl = ClientTestOrchestration.LaunchModeSetup();

            // Browsers are launched first and the orchestration is started after them, with the
            // same URL chosen above.
            ClientTestOrchestration.LaunchBrowsers(CallingUrl);
            ClientTestOrchestration.Start();

            // Runs on both the normal and the timed-out path, before the exit code is picked.
            TabLauncher.ResetBrowserSettings();
            // The flag wins over the failed test count: a run that timed out returns the timeout
            // code even when tests had failed.
            if (s_TabServiceTimedout)
            {
                return timedoutReturnCode;
            }
            //run tabs
            return ClientTestOrchestration.FailedTests;
        }

        /// <summary>
        /// Starts a one-shot timer when "timeoutinminutes" was given. With no value, the run has no
        /// time limit. A value that is not a positive integer prints usage but does not stop the run.
        /// </summary>
        private static void setTabServiceTimeout(KeyValueConfigurationCollection cmdLineParams)
        {
            // cmdLineParams is null in the TabLauncher and TabClient modes, so those runs never
            // get a time limit from here.
            if (cmdLineParams != null)
            {
                if (cmdLineParams["timeoutinminutes"] != null)
                {
                    int timeoutMinutes;
                    // The timer takes no interval of zero or less.
                    if (!int.TryParse(cmdLineParams["timeoutinminutes"].Value, out timeoutMinutes) || timeoutMinutes <= 0)
                    {
                        // Only usage is printed; Main carries on without a timer.
                        PrintUsage("Invalid value for 'timeoutinminutes' specified: " + cmdLineParams["timeoutinminutes"].Value + ". Must be a positive integer.");
                        return;
                    }

                    System.Timers.Timer timeout = new System.Timers.Timer();
                    // Minutes become milliseconds, e.g. 30 gives 30 * 60 * 1000 = 1,800,000. The
                    // product is computed in int, which holds it for values up to 35,791 minutes.
                    timeout.Interval = timeoutMinutes * 60 * 1000;
                    // OnTimedEvent is raised on a thread-pool thread, since no synchronizing
                    // object is set.
                    timeout.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                    // With AutoReset off the timer fires at most once.
                    timeout.AutoReset = false;
                    timeout.Enabled = true;

                }
            }
        }

        /// <summary>
        /// Sets the flag before calling ForceAbort so that, by the time the aborted run returns to
        /// Main, the flag already reads true and Main returns the timeout code.
        /// </summary>
        private static void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            ClientTestOrchestration.Log.Trace("timeout, exit Tab service and kill browsers");
            s_TabServiceTimedout = true;
            ClientTestOrchestration.ForceAbort();
        }

        /// <summary>
        /// Returns the recognised Normal-mode parameters under bare lower-case keys, the port for
        /// Setup mode, or null. Null comes back for an unknown key and for every TabLauncher or
        /// TabClient call. A config file named on the command line replaces settings through the
        /// ref parameter.
        /// </summary>
        private static KeyValueConfigurationCollection ParseCmdLine(string[] args, ref KeyValueConfigurationCollection settings)
        {
            KeyValueConfigurationCollection cmdLine = new KeyValueConfigurationCollection();

            // With no arguments the mode stays as Main set it, the loop below does nothing and an
            // empty collection is returned.
            if (args.Length >= 1)
            {
                // The default branch does not consume the first argument, so in Normal mode it is
                // parsed again by the loop below; "config=x.config" as the first argument is
                // Normal mode with a config file.
                switch (args[0].ToLowerInvariant())
                {
                    case "tablauncher": mode = Mode.TabLauncher; break;
                    case "tabclient": mode = Mode.TabClient; break;
                    case "setup": mode = Mode.Setup; break;
                    default: mode = Mode.Normal; break;
                }
            }
            // These modes take exactly one extra argument, the config file path. With only the
            // mode word the default branch prints usage, and because Main accepts null here the
            // run goes on with the exe's own config.
            if (mode == Mode.TabLauncher || mode == Mode.TabClient)
            {
                switch (args.Length)
                {
                    case 2:
                        // A second argument that starts with '-' is treated as the old parameter
                        // style and is rejected.
                        if (args[1].StartsWith("-"))
                        {
                            Console.Error.WriteLine("Command line parameters are no longer valid; use config file instead.");
                            PrintUsage("Example: TabService.exe " + args[0]);
                            return null;
                        }
                        // The file is checked first, since opening a mapped configuration for a
                        // missing file gives no settings to use.
                        if (!File.Exists(args[1]))
                        {
                            PrintUsage("Configuration file does not exist: " + args[1]);
                            return null;
                        }
                        ExeConfigurationFileMap filemap = new ExeConfigurationFileMap();
                        filemap.ExeConfigFilename = args[1];
                        var configuration = ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);
                        settings = configuration.AppSettings.Settings;
                        break;
                    default:
                        PrintUsage("Too many parameters for Modal Usage pattern");
                        break;
                }
                // Null is returned even after a config file loads; Main accepts it in these modes
                // and ValidateInput then reads only settings.
                return null;
            }
            else if (mode == Mode.Setup)
            {
                // "setup 8080" stores port=8080; anything after the second argument is ignored.
                if (args.Length > 1)
                    cmdLine.Add(new KeyValueConfigurationElement("port", args[1]));
                return cmdLine;
            }

            //Normal Pattern
            foreach (string keyValue in args)
            {
                string[] pair = keyValue.Split(new char[] { '=' }, 2);
                // Keys are case-insensitive and accepted bare or with a '-' or '/' prefix; each is
                // stored under one bare lower-case name so ValidateInput looks it up by that name
                // alone.
                switch (pair[0].ToLower())
                {
                    // The mapped file replaces the whole settings collection rather than merging
                    // with the exe's own config; if config appears twice, the last file wins.
                    case "config":
                    case "-config":
                    case "/config":
                        ExeConfigurationFileMap filemap = new ExeConfigurationFileMap();
                        filemap.ExeConfigFilename = pair[1];
                        var configuration = ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);
                        settings = configuration.AppSettings.Settings;
                        break;
                    case "psproductname":
                    case "-psproductname":
                    case "/psproductname":
                        cmdLine.Add(new KeyValueConfigurationElement("psproductname", pair[1]));
                        break;
                    case "pstreepath":
                    case "-pstreepath":
                    case "/pstreepath":
                        cmdLine.Add(new KeyValueConfigurationElement("pstreepath", pair[1]));
                        break;
                    case "cachebugdata":
                    case "-cachebugdata":
                    case "/cachebugdata":
                        cmdLine.Add(new KeyValueConfigurationElement("cachebugdata", pair[1]));
                        break;
                    case "domain":
                    case "-domain":
                    case "/domain":
                        cmdLine.Add(new KeyValueConfigurationElement("domain", pair[1]));
                        break;
                    case "idomain":
                    case "-idomain":
                    case "/idomain":
                        cmdLine.Add(new KeyValueConfigurationElement("idomain", pair[1]));
                        break;
                    case "username":
                    case "-username":
                    case "/username":
                        cmdLine.Add(new KeyValueConfigurationElement("username", pair[1]));
                        break;
                    case "password":
                    case "-password":
                    case "/password":
                        cmdLine.Add(new KeyValueConfigurationElement("password", pair[1]));
                        break;
                    case "browser":
                    case "-browser":
                    case "/browser":
                        cmdLine.Add(new KeyValueConfigurationElement("browser", pair[1]));
                        break;
                    case "closeonexit":
                    case "-closeonexit":
                    case "/closeonexit":
                        cmdLine.Add(new KeyValueConfigurationElement("closeonexit", pair[1]));
                        break;
                    case "access":
                    case "-access":
                    case "/access":
                        cmdLine.Add(new KeyValueConfigurationElement("access", pair[1]));
                        break;
                    case "flavor":
                    case "-flavor":
                    case "/flavor":
                        cmdLine.Add(new KeyValueConfigurationElement("flavor", pair[1]));
                        break;
                    case "firsturl":
                    case "-firsturl":
                    case "/firsturl":
                    // "url" is another name for firsturl and is stored under the same key.
                    case "url":
                    case "-url":
                    case "/url":
                        cmdLine.Add(new KeyValueConfigurationElement("firsturl", pair[1]));
                        break;
                    case "subsequenturl":
                    case "-subsequenturl":
                    case "/subsequenturl":
                        cmdLine.Add(new KeyValueConfigurationElement("subsequenturl", pair[1]));
                        break;
                    case "securitydialog":
                    case "-securitydialog":
                    case "/securitydialog":
                        cmdLine.Add(new KeyValueConfigurationElement("securitydialog", pair[1]));
                        break;
                    case "timeoutinminutes":
                    case "-timeoutinminutes":
                    case "/timeoutinminutes":
                        cmdLine.Add(new KeyValueConfigurationElement("timeoutinminutes", pair[1]));
                        break;
                    case "allowinsecurecontent":
                    case "-allowinsecurecontent":
                    case "/allowinsecurecontent":
                        cmdLine.Add(new KeyValueConfigurationElement("allowinsecurecontent", pair[1]));
                        break;
                    case "servername":
                    case "-servername":
                    case "/servername":
                        cmdLine.Add(new KeyValueConfigurationElement("servername", pair[1]));
                        break;
                    case "addtargetdir":
                    case "-addtargetdir":
                    case "/addtargetdir":
                        cmdLine.Add(new KeyValueConfigurationElement("addtargetdir", pair[1]));
                        break;
                    case "port":
                    case "-port":
                    case "/port":
                        cmdLine.Add(new KeyValueConfigurationElement("port", pair[1]));
                        break;
                    case "verbose":
                    case "-verbose":
                    case "/verbose":
                        cmdLine.Add(new KeyValueConfigurationElement("verbose", pair[1]));
                        break;
                    // Help prints usage but does not stop parsing or the run.
                    case "help": case "-help": case "--help": case "/help": case "/?": case "-?": // Print Usage
                        PrintUsage(null);
                        break;
                    case "!": case "-!": case "/!":  // Launch the debugger
                        // Debugger.Launch asks to attach a debugger; the check avoids asking again
                        // when one is already attached.
                        if (!Debugger.IsAttached)
                        {
                            Debugger.Launch();
                        }
                        break;
                    default:
                        // An unknown key stops parsing, and the null result makes Main exit with -1.
                        PrintUsage("Unknown command line parameter: " + pair[0]);
                        return null;
                }
            }
            return cmdLine;
        }

        /// <summary>
        /// Applies settings first and command-line values afterwards, so a key given in both places
        /// ends with the command-line value, except browsers, which are added to one list. It
        /// returns false at the first value that fails to parse, and properties set before that
        /// point keep their new values.
        /// </summary>
        private static bool ValidateInput(KeyValueConfigurationCollection cmdLineParams, KeyValueConfigurationCollection settings)
        {
            // Config keys read here use the names written in the config file, unlike the
            // lower-case command-line keys.
            if (mode == Mode.TabLauncher)
            {
                if ((settings["ServerName"] == null) || string.IsNullOrEmpty(settings["ServerName"].Value))
                {
                    PrintUsage("Must supply ServerName when executing in TabLauncher mode");
                    return false;
                }

                // Unattended is parsed before the Tests check because unattended mode drops the
                // need for Tests and requires Alias instead.
                if (settings["Unattended"] != null)
                {
                    bool unattendedMode = false;
                    if (!bool.TryParse(settings["Unattended"].Value, out unattendedMode))
                    {
                        PrintUsage("Invalid value for 'Unattended' specified: " + settings["Unattended"].Value + ". Must be either true or false.");
                        return false;
                    }
                    TabLauncher.UnattendedMode = unattendedMode;
                }

                if (!TabLauncher.UnattendedMode && (settings["Tests"] == null || string.IsNullOrEmpty(settings["Tests"].Value)))
                {
                    PrintUsage("Must supply at least on test when executing in TabLauncher mode");
                    return false;
                }

                if (TabLauncher.UnattendedMode)
                {
                    if (settings["Alias"] == null || string.IsNullOrEmpty(settings["Alias"].Value))
                    {
                        PrintUsage("Must supply Alias when executing in Unattended mode");
                        return false;
                    }
                    TabLauncher.Alias = settings["Alias"].Value;
                }

                ClientTestOrchestration.ServerUrl = settings["ServerName"].Value;
                // Tests is split on ';' with empty entries dropped, so "a;;b;" gives ["a", "b"];
                // without Tests, TabTests keeps its earlier value.
                if (settings["Tests"] != null)
                    ClientTestOrchestration.TabTests = settings["Tests"].Value.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

                // In this mode SetBrowsers also fills in IE, FireFox and Chrome when the config
                // names no browser.
                if (!SetBrowsers(settings["Browser"]))
                    return false;


                if (settings["Debug"] != null)
                {
                    bool debugMode = false;
                    if (!bool.TryParse(settings["Debug"].Value, out debugMode))
                    {
                        PrintUsage("Invalid value for 'Debug' specified: " + settings["Debug"].Value + ". Must be either true or false.");
                        return false;
                    }
                    ClientTestOrchestration.DebugMode = debugMode;
                }

                if (settings["Verbose"] != null)
                {
                    bool verbose = false;
                    if (!bool.TryParse(settings["Verbose"].Value, out verbose))
                    {
                        PrintUsage("Invalid value for 'Verbose' specified: " + settings["Verbose"].Value + ". Must be either true or false.");
                        return false;
                    }
                    ClientTestOrchestration.VerboseReport = verbose;
                }

                if (settings["UserName"] != null)
                {
                    ClientTestOrchestration.UserName = settings["UserName"].Value;
                }
                if (settings["Password"] != null)
                {
                    ClientTestOrchestration.Password = settings["Password"].Value;
                }
            }

            // Target paths are built in every mode, from the config list plus any addtargetdir.
            ClientTestOrchestration.TargetPaths = GetTargetPaths(cmdLineParams, settings);

            // These settings apply in every mode; a key that is absent leaves the matching
            // property as it was.
            if (settings["RunAsAnywhereService"] != null)
            {
                bool runanywhere = false;
                if (!bool.TryParse(settings["RunAsAnywhereService"].Value, out runanywhere))
                {
                    PrintUsage("Invalid value for 'RunAsAnywhereService' specified: " + settings["RunAsAnywhereService"].Value + ". Must be either true or false.");
                    return false;
                }
                ClientTestOrchestration.RunAsAnywhere = runanywhere;
            }

            if (settings["CreateCertificates"] != null)
            {
                bool create = false;
                if (!bool.TryParse(settings["CreateCertificates"].Value, out create))
                {
                    PrintUsage("Invalid value for 'CreateCertificates' specified: " + settings["CreateCertificates"].Value + ". Must be either true or false.");
                    return false;
                }
                ClientTestOrchestration.CreateCertificates = create;
            }

            if (settings["LogToConsole"] != null)
            {
                bool doLogToConsole = false;
                if (!bool.TryParse(settings["LogToConsole"].Value, out doLogToConsole))
                {
                    PrintUsage("Invalid value for 'LogToConsole' specified: " + settings["LogToConsole"].Value + ". Must be either true or false.");
                    return false;
                }
                ClientTestOrchestration.LogToConsole = doLogToConsole;
            }

            if (settings["DisableHttps"] != null)
            {
                bool disableHttps = false;
                if (!bool.TryParse(settings["DisableHttps"].Value, out disableHttps))
                {
                    PrintUsage("Invalid value for 'DisableHttps' specified: " + settings["DisableHttps"].Value + ". Must be either true or false.");
                    return false;
                }
                // The setting is inverted: DisableHttps=true sets UseHttps to false.
                ClientTestOrchestration.UseHttps = !disableHttps;
            }

            if (settings["AADClientID"] != null)
            {
                ClientTestOrchestration.AADClientID = settings["AADClientID"].Value;
            }

            if (settings["AADClientSecret"] != null)
            {
                ClientTestOrchestration.AADClientSecret = settings["AADClientSecret"].Value;
            }

            // All of the above can now be specified on cmdLine.
            if (cmdLineParams != null)
            {
                // Runs only in Normal and Setup modes, the two in which ParseCmdLine returns a
                // collection.
                Console.WriteLine("Looking at cmdline params.");
                // These are good to do as settings, since we want to run tabs with the given one, and probably not over all the domains in the three cert stores
                if (cmdLineParams["domain"] != null)
                {
                    Console.WriteLine("Found domain: " + cmdLineParams["domain"].Value);
                    ClientTestOrchestration.Domain = cmdLineParams["domain"].Value;
                }
                if (cmdLineParams["psproductname"] != null)
                {
                    Console.WriteLine("Found psproductname: " + cmdLineParams["psproductname"].Value);
                    ClientTestOrchestration.PSProductName = cmdLineParams["psproductname"].Value;
                }
                if (cmdLineParams["pstreepath"] != null)
                {
                    Console.WriteLine("Found pstreepath: " + cmdLineParams["pstreepath"].Value);
                    ClientTestOrchestration.PSTreePath = cmdLineParams["pstreepath"].Value;
                }
                if (cmdLineParams["cachebugdata"] != null)
                {
                    Console.WriteLine("Found cachebugdata: " + cmdLineParams["cachebugdata"].Value);
                    bool cachebugdata;
                    if (!bool.TryParse(cmdLineParams["cachebugdata"].Value, out cachebugdata))
                    {
                        PrintUsage("Invalid value for 'cachebugdata' specified: " + cmdLineParams["cachebugdata"].Value + ". Must be either true or false.");
                        return false;
                    }
                    ClientTestOrchestration.CacheBugData = cachebugdata;
                }
                if (cmdLineParams["idomain"] != null)
                {
                    Console.WriteLine("Found idomain: " + cmdLineParams["idomain"].Value);
                    ClientTestOrchestration.iDomain = cmdLineParams["idomain"].Value;
                }
                if (cmdLineParams["username"] != null)
                {
                    Console.WriteLine("Found username: " + cmdLineParams["username"].Value);
                    ClientTestOrchestration.UserName = cmdLineParams["username"].Value;
                }
                if (cmdLineParams["password"] != null)
                {
                    // Only the presence of a password is written to the console, not its value.
                    Console.WriteLine("Found password.");
                    ClientTestOrchestration.Password = cmdLineParams["password"].Value;
                }
                // An empty servername keeps any ServerUrl set earlier.
                if (cmdLineParams["servername"] != null)
                {
                    if (!String.IsNullOrEmpty(cmdLineParams["servername"].Value))
                        ClientTestOrchestration.ServerUrl = cmdLineParams["servername"].Value;
                }
                if (cmdLineParams["closeonexit"] != null)
                {
                    bool closeonexit;
                    if (!bool.TryParse(cmdLineParams["closeonexit"].Value, out closeonexit))
                    {
                        PrintUsage("Invalid value for 'closeonexit' specified: " + cmdLineParams["closeonexit"].Value + ". Must be either true or false.");
                        return false;
                    }
                    ClientTestOrchestration.ExitWhenDone = closeonexit;
                }
                // Values are compared case-insensitively; an unknown flavor prints usage but does
                // not fail validation, so Flavor stays at the empty string set in Main.
                if (cmdLineParams["flavor"] != null)
                {
                    if (!String.IsNullOrEmpty(cmdLineParams["flavor"].Value))
                    {
                        if (cmdLineParams["flavor"].Value.ToLower() == "x86")
                            ClientTestOrchestration.Flavor = "x86";
                        else if (cmdLineParams["flavor"].Value.ToLower() == "x64")
                            ClientTestOrchestration.Flavor = "x64";
                        else
                        {
                            PrintUsage("Invalid value for 'flavor' specified: " + cmdLineParams["flavor"].Value + ". Must be either 'x86' or 'x64'.");
                        }
                    }
                }
                // Only "grant" does anything here. GrantAccess uses iDomain, UserName, Password
                // and Domain, which are set by the blocks above, so this block must stay after
                // them. After the request those three values are cleared.
                if (cmdLineParams["access"] != null)
                {
                    if (!String.IsNullOrEmpty(cmdLineParams["access"].Value))
                    {
                        if (cmdLineParams["access"].Value.ToLower() == "grant")
                        {
                            GrantAccess("http://" + ClientTestOrchestration.iDomain, "corp\\" + ClientTestOrchestration.UserName,
                            ClientTestOrchestration.UserName + "@corp.example");
                            ClientTestOrchestration.UserName = null;
                            ClientTestOrchestration.iDomain = null;
                            ClientTestOrchestration.Password = null;
                        }
                    }
                }

                // SetBrowsers with a null element adds nothing in Normal mode, since its default
                // list applies only in TabLauncher mode.
                if (!SetBrowsers(cmdLineParams["browser"]))
                    return false;

                if (cmdLineParams["firsturl"] != null)
                {
                    if (!String.IsNullOrEmpty(cmdLineParams["firsturl"].Value))
                        ClientTestOrchestration.FirstLaunchURL = cmdLineParams["firsturl"].Value;
                }
                // Without subsequenturl the later browsers get the first URL, which may be null;
                // an empty subsequenturl leaves the property unchanged. This depends on the
                // firsturl block running first.
                if (cmdLineParams["subsequenturl"] != null)
                {
                    if (!String.IsNullOrEmpty(cmdLineParams["subsequenturl"].Value))
                        ClientTestOrchestration.SubsequentLaunchURL = cmdLineParams["subsequenturl"].Value;
                }
                else
                {
                    ClientTestOrchestration.SubsequentLaunchURL = ClientTestOrchestration.FirstLaunchURL;
                }
                if (cmdLineParams["securitydialog"] != null)
                {
                    bool securitydialog;
                    if (!bool.TryParse(cmdLineParams["securitydialog"].Value, out securitydialog))
                    {
                        PrintUsage("Invalid value for 'securitydialog' specified: " + cmdLineParams["securitydialog"].Value + ". Must be either true or false.");
                        return false;
                    }
                    ClientTestOrchestration.SecurityDialog = securitydialog;
                }
                if (cmdLineParams["allowinsecurecontent"] != null)
                {
                    bool allowInsecureContent;
                    if (!bool.TryParse(cmdLineParams["allowinsecurecontent"].Value, out allowInsecureContent))
                    {
                        PrintUsage("Invalid value for 'allowinsecurecontent' specified: " + cmdLineParams["allowinsecurecontent"].Value + ". Must be either true or false.");
                        return false;
                    }
                    ClientTestOrchestration.AllowInsecureContent = allowInsecureContent;
                }
                if (cmdLineParams["port"] != null)
                {
                    int port;
                    // Any value that parses as an int is accepted.
                    if (!int.TryParse(cmdLineParams["port"].Value, out port))
                    {
                        PrintUsage("Invalid value for 'port' specified: " + cmdLineParams["port"].Value + ". Must be a number.");
                        return false;
                    }
                    ClientTestOrchestration.Port = port;
                }

                // Overrides the Verbose config value, which is only read in TabLauncher mode.
                if (cmdLineParams["verbose"] != null)
                {
                    bool verbose;
                    if (!bool.TryParse(cmdLineParams["verbose"].Value, out verbose))
                    {
                        PrintUsage("Invalid value for 'verbose' specified: " + cmdLineParams["verbose"].Value + ". Must be either true or false.");
                        return false;
                    }
                    ClientTestOrchestration.VerboseReport = verbose;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the folder's current access list, adds one rule for the account and writes the
        /// list back. This rule constructor sets no inheritance flags, so the rule applies to the
        /// folder itself.
        /// </summary>
        public static void AddDirectorySecurity(DirectoryInfo dInfo, string Account, FileSystemRights Rights, AccessControlType ControlType)
        {
            // Get a DirectorySecurity object that represents the 
            // current security settings.
            DirectorySecurity dSecurity = dInfo.GetAccessControl();

            // Add the FileSystemAccessRule to the security settings. 
            dSecurity.AddAccessRule(new FileSystemAccessRule(Account,
                                                             Rights,
                                                             ControlType));

            // Set the new access settings.
            dInfo.SetAccessControl(dSecurity);
        }

        /// <summary>
        /// Builds the list from the config value, split on ';' with empty entries dropped, then
        /// appends addtargetdir. For example, "C:\a;C:\b" plus addtargetdir=C:\c gives [C:\a, C:\b,
        /// C:\c]; with neither, the result is an empty array.
        /// </summary>
        private static String[] GetTargetPaths(KeyValueConfigurationCollection cmdLineParams, KeyValueConfigurationCollection settings)
        {
            List<String> targetPaths = new List<String>();

            //Add all existing target paths
            if (settings["PathToTarget"] != null)
            {
                targetPaths.AddRange(settings["PathToTarget"].Value.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries));
            }

            //Add new path(s) if they were provided
            if (cmdLineParams != null)
            {
                if (cmdLineParams["addtargetdir"] != null)
                {
                    Console.WriteLine("Found addtargetdir: " + cmdLineParams["addtargetdir"].Value);
                    if (!String.IsNullOrEmpty(cmdLineParams["addtargetdir"].Value))
                    {
                        targetPaths.Add(cmdLineParams["addtargetdir"].Value);
                    }
                }
            }
            return targetPaths.ToArray();
        }

        /// <summary>
        /// Runs giveaccess.exe from a temporary folder under the pkmacct account to request site
        /// access. A folder that is already there is removed first, so the folder is always set up
        /// and filled by this run. It is always deleted at the end, even when the request fails.
        /// </summary>
        private static void GrantAccess(string spserver, string alias, string email)
        {
            Process p = new Process();
            // A fixed path, so two runs on one machine use the same folder.
            string tempDir = @"c:\tab_pkmacc";
            DirectoryInfo dinfo = null;
            // A folder that is already there may have been made by another user, or left half
            // filled by a failed copy, so its files are not run.
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("Couldn't create temp directory: " + e.Message);
                return;
            }
            if (!Directory.Exists(tempDir))
            {
                try
                {
                    // The new folder's access list first gives full control to the current user,
                    // named from the USERDOMAIN and USERNAME environment variables.
                    DirectorySecurity dSecurity = new DirectorySecurity();
                    dSecurity.AddAccessRule(new FileSystemAccessRule((Environment.GetEnvironmentVariable("USERDOMAIN") + "\\" + Environment.GetEnvironmentVariable("USERNAME")),
                                                             FileSystemRights.FullControl, AccessControlType.Allow));

                    dinfo = Directory.CreateDirectory(tempDir, dSecurity);

                    // A second rule grants the pkmacct account in Domain full control, so the
                    // process started under that account can use the folder.
                    AddDirectorySecurity(dinfo, ClientTestOrchestration.Domain + "\\pkmacct", FileSystemRights.FullControl, AccessControlType.Allow);
                    Console.WriteLine("Access given to pkmacct for temp directory: " + tempDir);

                    //Now copy the necessary files to this area
                    String currentDir = Directory.GetCurrentDirectory();
                    File.Copy(currentDir + @"\giveaccess.exe", tempDir + @"\giveaccess.exe", true); // always copy because guids can change
                    // Setting the attributes to Normal clears read-only, so the recursive
                    // Directory.Delete at the end can remove the copies.
                    File.SetAttributes(tempDir + @"\giveaccess.exe", FileAttributes.Normal);
		            
                    File.Copy(currentDir + @"\microsoft.sharepoint.client.dll", tempDir + @"\microsoft.sharepoint.client.dll", true);
                    File.SetAttributes(tempDir + @"\microsoft.sharepoint.client.dll", FileAttributes.Normal);
		            
                    File.Copy(currentDir + @"\microsoft.sharepoint.client.runtime.dll", tempDir + @"\microsoft.sharepoint.client.runtime.dll", true);
                    File.SetAttributes(tempDir + @"\microsoft.sharepoint.client.runtime.dll", FileAttributes.Normal);

                    Console.WriteLine("Executable files copied to: " + tempDir);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Couldn't create temp directory: " + e.Message);
                    return;
                }
            }

            try
            {
                p.StartInfo.FileName = tempDir + @"\giveaccess.exe";
                // Each value is quoted so that spaces, quotes or backslashes in it still reach
                // giveaccess.exe as a single argument.
                String param = "-spserver=" + QuoteArgument(spserver) + " user=" + QuoteArgument(alias) + " email=" + QuoteArgument(email);
                Console.WriteLine("Access request: " + tempDir + @"\giveaccess.exe " + param);

                p.StartInfo.Arguments = param;
                // Starting a process under another account's user name and password requires
                // UseShellExecute to be false.
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.UserName = "pkmacct";
                // The password is copied into a SecureString one character at a time, because
                // ProcessStartInfo takes the password in that form; a null Password throws here
                // and is caught below.
                char[] ch = ClientTestOrchestration.Password.ToCharArray();
                p.StartInfo.Password = new System.Security.SecureString();
                for (int i = 0; i < ch.Length; i++)
                {
                    p.StartInfo.Password.AppendChar(ch[i]);
                }
                p.StartInfo.WorkingDirectory = tempDir;
                p.StartInfo.Domain = ClientTestOrchestration.Domain;
                p.Start();
                // Waiting for the child to exit keeps the finally block from deleting its files
                // while it runs.
                p.WaitForExit();
            }
            catch (Exception e)
            {
                Console.WriteLine("Unable to grant access: " + e.Message);
            }
            finally
            {
                Console.WriteLine("Access request made.");
                // Runs whether the request succeeded or threw, after the child has exited.
                Directory.Delete(tempDir, true);
                Console.WriteLine("Temp directory: " + tempDir + " deleted.");
            }
        }

        /// <summary>
        /// Quotes one argument by the usual Windows rules: backslashes are literal unless they come
        /// before a quote. Before a quote they are doubled and the quote is escaped, and trailing
        /// ones are doubled because the closing quote follows. Null becomes an empty quoted
        /// argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null)
                return "\"\"";

            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            // Backslashes are counted, not written, until the next character shows whether they
            // precede a quote. For example, a\b"c\ becomes "a\b\"c\\": the first backslash is
            // written as is, the quote gets one escaping backslash, and the trailing backslash is
            // doubled.
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    quoted.Append('\\', backslashes * 2 + 1);
                else
                    quoted.Append('\\', backslashes);
                backslashes = 0;
                quoted.Append(c);
            }
            // Doubles any backslashes left at the end so the closing quote is not escaped.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        private static string GetUserAppDataLocation(string env)
        {
            string appDataDir = Environment.GetEnvironmentVariable(env);
            int startIndex, indexLen, lastSlashIndex;
            string searchStr = "\\Users\\";

            startIndex = appDataDir.IndexOf(searchStr);
            indexLen = startIndex + searchStr.Length;
            lastSlashIndex = appDataDir.IndexOf('\\', indexLen);
            appDataDir = appDataDir.Substring(0, indexLen) + "pkmacct" + appDataDir.Substring(lastSlashIndex);

            return appDataDir;
        }

        /// <summary>
        /// Adds browsers from a comma-separated list, matched case-insensitively. Entries are not
        /// trimmed, so "ie, chrome" stops at " chrome", and an empty entry such as the one after a
        /// trailing comma also fails. Browsers added before a bad entry stay in the list, and
        /// duplicates such as "ie,all" are added twice.
        /// </summary>
        private static Boolean SetBrowsers(KeyValueConfigurationElement browser)
        {
            if (browser != null)
            {
                if (!String.IsNullOrEmpty(browser.Value))
                {

                    string[] browsers = browser.Value.Split(',');
                    foreach (string b in browsers)
                    {
                        switch (b.ToLower())
                        {
                            case "ie":
                                ClientTestOrchestration.Browsers.Add(TabLauncher.BrowserType.IE);
                                break;
                            case "ff":
                            case "firefox":
                                ClientTestOrchestration.Browsers.Add(TabLauncher.BrowserType.FireFox);
                                break;
                            case "chrome":
                                ClientTestOrchestration.Browsers.Add(TabLauncher.BrowserType.Chrome);
                                break;
                            case "phantomjs":
                                ClientTestOrchestration.Browsers.Add(TabLauncher.BrowserType.PhantomJS);
                                break;
                            // "all" adds the three desktop browsers but not PhantomJS.
                            case "all":
                                ClientTestOrchestration.Browsers.Add(TabLauncher.BrowserType.IE);
                                ClientTestOrchestration.Browsers.Add(TabLauncher.BrowserType.FireFox);
                                ClientTestOrchestration.Browsers.Add(TabLauncher.BrowserType.Chrome);
                                break;
                            default:
                                PrintUsage("Invalid value for 'Browser' specified: " + browser.Value + ". Could not handle browser with name: " + b + ".  Must be empty or all or a comma-separated list of IE, FireFox, PhantomJS, and/or Chrome.");
                                return false;
                        }
                    }
                }
            }

            // The default applies only in TabLauncher mode and only when the list is still empty.
            if ((mode == Mode.TabLauncher) && (ClientTestOrchestration.Browsers.Count == 0))
            {
                ClientTestOrchestration.Browsers.Add(TabLauncher.BrowserType.IE);
                ClientTestOrchestration.Browsers.Add(TabLauncher.BrowserType.FireFox);
                ClientTestOrchestration.Browsers.Add(TabLauncher.BrowserType.Chrome);
            }
            return true;
        }
        
        /// <summary>
        /// Writes the optional error, then the usage text, to standard error. It never ends the
        /// process; each caller decides whether to fail or carry on.
        /// </summary>
        private static void PrintUsage(String error)
        {
            if (error != null)
            {
                Console.Error.WriteLine(error);
                Console.Error.WriteLine();
            }
            Console.Error.WriteLine("Starts TAB Client Service and optionally launches browser(s) to run TAB tests.");
            Console.Error.WriteLine();
            Console.Error.WriteLine(" Modal Usage (for backwards compatibilty:");
            Console.Error.WriteLine("   TABService.exe TabClient [AppConfig file]");
            Console.Error.WriteLine("   TABService.exe TabLauncher [AppConfig file]");
            Console.Error.WriteLine();
            Console.Error.WriteLine();
            Console.Error.WriteLine(" Normal Usage:");
            Console.Error.WriteLine("   TABService.exe [params]");
            Console.Error.WriteLine();
            Console.Error.WriteLine("    params:");
            Console.Error.WriteLine("     -config=<filename> to override default config file name");
            Console.Error.WriteLine("     -domain=<network domain> for login impersonation>");
            Console.Error.WriteLine("     -username=<username> for login impersonation>");
            Console.Error.WriteLine("     -password=<pswd> password for login impersonation");
            Console.Error.WriteLine("     -browser=<all | comma-separated list of ie, chrome, firefox, phantomjs> default is ie/chrome/firefox");
            Console.Error.WriteLine("     -closeonexit=[true | false] Close browsers when finished with tests");
            Console.Error.WriteLine("     -access=[grant | logon] Grant access to the given user or logon as he");
            Console.Error.WriteLine("     -securitydialog=[true | false] Close stub security dialog when it appears");
            Console.Error.WriteLine("     -firsturl=<URL to give to the first browser opened>");
            Console.Error.WriteLine("     -subsequenturl=<URL to give to all subsequent browsers opened>");
            Console.Error.WriteLine("     -servername=<text to pass to the firefox NTLM exception list>");
            Console.Error.WriteLine("     -timeoutinminutes=<after timeoutInMinutes minutes, current running tab service will be aborted and opened browsers will be closed>");
            Console.Error.WriteLine("     -allowinsecurecontent=<do not show page of displaying insecure content warnings>");
            Console.Error.WriteLine("     -psproductname=<name of Product Studio database for bug handling>");
            Console.Error.WriteLine("     -pstreepath=<path for Product Studio bug handling>");
            Console.Error.WriteLine("     -flavor=[x86 | x64]. Forces load of the IE version given");
            Console.Error.WriteLine("     -addtargetdir=<directory> to specify additional TAB target directory");
            Console.Error.WriteLine("     -port=<port number> to override default TAB service http port, https ports will be <port>+1 and <port>+2");
            Console.Error.WriteLine("     -! launch the debugger");
            Console.Error.WriteLine("     -help shows this text");
        }
    }
}
