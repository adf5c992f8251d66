/*
 * Runs script-based tests from the command line, reporting through a shared Logger that fans out
 * to the console, a log file and an optional summary file. Main attaches an assembly Resolving
 * handler and then calls MainBody, which parses arguments, loads options from a config file, adds
 * loggers, runs one script or a folder of scripts, and may rerun the failed ones. In debug mode a
 * handler on the executor pauses before each command from a chosen root-script line on. The static
 * fields set in MainBody are read by that handler. The exit code is 0 after a run and -1 when the
 * scripts path is missing or an exception escapes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Runtime.CompilerServices;
using DevExpress.EasyTest.Framework;
using DevExpress.EasyTest.Framework.Loggers;
using Environment = System.Environment;

namespace DevExpress.EasyTest.TestExecutor {
    class ConsoleMain {
        static String ConfigFileName = "Config.xml";
        static int startDebugLine;
        static IntPtr consoleHandle;

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow", ExactSpelling = true, CharSet = CharSet.Auto)]
        static extern bool SetForegroundWindow(HandleRef hWnd);

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        public static Type test = typeof(SqlBulkCopy);

        /// <summary>
        /// Returns an already loaded assembly only when its full name matches exactly, then tries a
        /// DLL named after the simple name in one fixed folder. Any load error is swallowed and
        /// null is returned, so resolution then fails as it would without the handler.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args) {
            foreach (var item in AppDomain.CurrentDomain.GetAssemblies()) {
                if (item.FullName == args.Name)
                    return item;
            }

            try {
                var vsInstall = @"C:\Program Files\Microsoft Visual Studio\2022\Enterprise\Common7\IDE\PublicAssemblies";
                var path = Path.Combine(vsInstall, new AssemblyName(args.Name).Name + ".dll");
                if (File.Exists(path))
                    return Assembly.LoadFrom(path);
            }
            catch { }

            return null;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            Logger.Instance.AddMessage("UnhandledExceptionEventArgs: " + e.ExceptionObject.ToString());
        }

        /// <summary>
        /// Pauses before every command whose line in the outermost script is at or after
        /// startDebugLine, bringing the console to the front so Enter can be pressed there.
        /// </summary>
        static void DoBeforeExecuteCommand(object sender, ExecuteCommandEventArgs e) {
            var command = (Command)sender;
            if (GetLineNumberInRootScript(command.StartPosition) >= startDebugLine) {
                Console.WriteLine(command.Text);
                Console.WriteLine("Press <Enter> to process command");
                SetForegroundWindow(new HandleRef(null, consoleHandle));
                Console.ReadLine();
            }
        }

        static int GetLineNumberInRootScript(PositionInScript position) {
            if (position.PositionInParentScript == null)
                return position.LineNumber;
            return GetLineNumberInRootScript(position.PositionInParentScript);
        }

        static void SubscribeAppDomainEvents() {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        static Options CreateOptions(string scriptsPath, string profileName, string overrides) {
            string configFileFullPath = GetConfigFileFullPath(scriptsPath);
            try {
                IDictionary<string, string> aliasOverrides = GetAliasOverrides(overrides);
                return new OptionsLoader().Load(configFileFullPath, profileName, aliasOverrides);
            }
            catch (Exception exc) {
                // Wraps any load or parse failure, including bad overrides, so the message names
                // the config file that was being read.
                throw new InvalidOperationException(string.Format("While loading the '{0}' file an error occurred: {1}", configFileFullPath, exc.Message), exc);
            }
        }

        /// <summary>
        /// The working directory wins: a Config.xml there is used even when scriptsPath points
        /// elsewhere. Otherwise the file is looked for inside a scripts folder, or beside a single
        /// script file.
        /// </summary>
        static string GetConfigFileFullPath(string scriptsPath) {
            if (File.Exists(ConfigFileName))
                return Path.GetFullPath(ConfigFileName);
            else if (Directory.Exists(scriptsPath))
                return Path.Combine(scriptsPath, ConfigFileName);
            else
                return Path.Combine(Path.GetDirectoryName(scriptsPath), ConfigFileName);
        }

        /// <summary>
        /// Splits "name=value" pairs on ';' and '='; "a=1;b=2" gives a→1 and b→2, and "a=1=2" keeps
        /// only "1". A part without '=' throws IndexOutOfRangeException and a repeated name throws
        /// ArgumentException, both wrapped by CreateOptions. Null gives an empty map.
        /// </summary>
        static Dictionary<string, string> GetAliasOverrides(string overrides) {
            Dictionary<string, string> result = new Dictionary<string, string>();
            if (overrides != null) {
                string[] parameters = overrides.Split(';');
                foreach (var parameter in parameters) {
                    string[] values = parameter.Split('=');
                    result.Add(values[0], values[1]);
                }
            }
            return result;
        }

        static FileLogger CreateFileLogger(string scriptsPath, string logFileName) {
            // A relative script file such as "t.ets" has an empty directory name, which is
            // replaced by "." so the log goes to the working directory.
            string path = File.Exists(scriptsPath) ? Path.GetDirectoryName(scriptsPath) : scriptsPath;
            path = path == "" ? "." : path;
            if (!string.IsNullOrEmpty(logFileName))
                return new FileLogger(path, logFileName);
            return new FileLogger(path);
        }

        static void ReRunFailedTest(Framework.TestExecutor testExecutor, string scriptsPath, LogTest logTest) {
            try {
                // The logged test file name is used as a search pattern inside the scripts folder
                // and the first match is run; no match throws, and the exception is only logged.
                string[] scriptsFullName = Directory.GetFileSystemEntries(scriptsPath, logTest.TestFileName);
                string scriptFullName = scriptsFullName[0];
                testExecutor.RunTest(scriptFullName, logTest.ApplicationName);
            }
            catch (Exception e) {
                Logger.Instance.Exception(e);
            }
        }

        static void RunTests(Framework.TestExecutor testExecutor, string scriptsPath) {
            try {
                // A single file runs with no application name; a folder runs every top-level *.ets
                // entry as one batch, without subfolders. Errors are logged rather than thrown, so
                // the rerun and summary steps still follow.
                if (File.Exists(scriptsPath))
                    testExecutor.RunTest(scriptsPath, null);
                else {
                     string[] scriptsFullName = Directory.GetFileSystemEntries(scriptsPath, "*.ets");
                     testExecutor.RunBatch(scriptsFullName);                   
                }
            }
            catch (Exception e) {
                Logger.Instance.Exception(e);
            }
        }

        [STAThread]
        static int Main(string[] args) {
            // Looks for a missing assembly next to the entry assembly, then in the same path with
            // the NETCoreDesktop folder swapped for NETCore. It returns null if neither file
            // exists.
            AssemblyLoadContext.Default.Resolving += (context, assemblyName) => {
                Console.WriteLine("Resolving... {0}", assemblyName);
                var path = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), assemblyName.Name + ".dll");
                Console.WriteLine("Looking for... {0}", path);
                if(File.Exists(path)) {
                    Console.WriteLine("Loading... {0}", path);
                    return context.LoadFromAssemblyPath(path);
                }
                path = path.Replace(@"\NETCoreDesktop\", @"\NETCore\");
                if (File.Exists(path)) {
                    Console.WriteLine("Loading... {0}", path);
                    return context.LoadFromAssemblyPath(path);
                }
                return null;
            };
            return MainBody(args);
        }
        /// <summary>
        /// Keeps MainBody from being inlined into Main, so its code and the assemblies it needs are
        /// compiled only when it is called, after the Resolving handler is attached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int MainBody(string[] args) {
            try {
                SubscribeAppDomainEvents();
                // When this app setting is present, Trace output also goes to that file and to the
                // EasyTest trace listener.
                string logFileName = ConfigurationManager.AppSettings.Get("EasyTestLogFileName");
                if (!String.IsNullOrEmpty(logFileName)) {
                    Trace.IndentSize = 0;
                    Trace.Listeners.Add(new TextWriterTraceListener(logFileName, "Listener"));
                    Trace.Listeners.Add(new EasyTestLogTraceListener());
                }
                var consoleLogger = new ConsoleLogger();
                Logger.Instance.AddLogger(consoleLogger);

                var parser = new CommandLineParser(args);
                // Must run before CreateOptions, which reads ConfigFileName when it builds the
                // config path.
                if (!String.IsNullOrEmpty(parser.ConfigFileName))
                    ConfigFileName = parser.ConfigFileName;

                if (parser.IsDebugExecutor) {
                    Console.WriteLine("Press <Enter> to start test");
                    Console.ReadLine();
                }

                var options = CreateOptions(parser.ScriptsPath, parser.ProfileName, parser.Overrides);
                options.ApplicationNamesOverride = parser.ApplicationNames;

                // A scripts path given on the command line overrides the one from the config file.
                var scriptsPath = parser.ScriptsPath != null ? parser.ScriptsPath : options.ScriptsPath;

                if (parser.MSSummaryResultLogFileName != null) {
                    SummaryResultFileLogger summaryResultFileLogger = new SummaryResultFileLogger(Environment.CurrentDirectory,
                                                                                                  parser.MSSummaryResultLogFileName,
                                                                                                  scriptsPath);
                    Logger.Instance.AddLogger(summaryResultFileLogger);
                }
                var fileLogger = CreateFileLogger(scriptsPath, parser.LogFileName);
                Logger.Instance.AddLogger(fileLogger);

                // Called after every logger has been added.
                Logger.Instance.Init(Environment.CurrentManagedThreadId);
                if (File.Exists(scriptsPath) || Directory.Exists(scriptsPath)) {
                    var testExecutor = new Framework.TestExecutor(options);
                    if (parser.IsDebug) {
                        startDebugLine = parser.StartDebugLine;
                        testExecutor.IsDebugging = true;
                        consoleHandle = GetConsoleWindow();
                        testExecutor.BeforeExecuteCommand += DoBeforeExecuteCommand;
                    }
                    RunTests(testExecutor, scriptsPath);

                    // Reruns happen only when the failure count is within the limit: with a
                    // maximum of 5, three failures are all rerun, while six are not rerun at all.
                    // Each rerun's result then updates that test's status.
                    if (parser.ShouldRestartFailedTests) {
                        var failedTests = Logger.Instance.GetFailedTestsName();
                        var failedTestsCount = failedTests.Count();
                        Logger.Instance.AddMessage(String.Format("Failed tests count : {0}", failedTestsCount));
                        if(failedTestsCount <= parser.MaxFailedTestsCount) {
                            foreach (var failedTest in failedTests) {
                                Logger.Instance.AddMessage(String.Format("Rerun failed test : {0}", failedTest.Name));
                                ReRunFailedTest(testExecutor, scriptsPath, failedTest);
                                Logger.Instance.UpdateTestStatus(failedTest);
                            }
                        }
                    }

                    consoleLogger.WriteCurrentTestsResult();
                    consoleLogger.AddMessage(String.Format("See details in the log file:" + Environment.NewLine + fileLogger.LogFullFileName));
                }
                else 
                {
                    Logger.Instance.AddMessage("Incorrect config parameter: ScriptsPath not references to a file/directory");
                    return -1;
                }
            }
            catch (Exception e) {
                // Any escaping exception gives -1; the finally block still flushes the loggers, on
                // the -1 returns as well.
                Logger.Instance.AddMessage(e.Message + Environment.NewLine + Environment.NewLine + " --StackTrace : " + e.StackTrace);
                return -1;
            }
            finally {
                Logger.Instance.Flush();
            }
            // 0 only means the run finished; failed tests do not change the exit code.
            return 0;
        }
    }
}
