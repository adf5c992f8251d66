/*
 * Runs script-based tests from the console and returns an exit code. MainBody parses the command
 * line, loads options from a config file, and adds console, optional summary and file loggers to
 * the shared Logger. It then runs either one script file or every .ets file in a directory through
 * the framework's test executor. In debug mode, the executor's before-command event pauses each
 * command at or after a chosen root-script line until Enter is pressed. Failed tests can be rerun
 * once afterwards if their number stays within a limit.
 */
using DevExpress.EasyTest.Framework;
using DevExpress.EasyTest.Framework.Loggers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DevExpress.EasyTest.TestExecutor {
    class ConsoleMain {
        /// <summary>
        /// Relative name, so it is looked for first in the working directory; MainBody replaces it
        /// with the command-line value before CreateOptions reads it.
        /// </summary>
        static string ConfigFileName = "Config.xml";
        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern bool SetForegroundWindow(HandleRef hWnd);
        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();
        /// <summary>
        /// Returns an already loaded assembly whose full name matches exactly. Failing that, it
        /// loads a DLL named after the simple assembly name from a fixed IDE public-assemblies
        /// folder. Load errors are swallowed, and returning null lets normal resolution fail.
        /// </summary>
        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args) {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            string assemblyName = args.Name;
            foreach(Assembly assembly in assemblies) {
                if(assembly.FullName == assemblyName) {
                    return assembly;
                }
            }
            try {
                string path = Path.Combine(@"C:\Program Files\Microsoft Visual Studio\2022\Enterprise\Common7\IDE\PublicAssemblies", string.Format("{0}.dll", new AssemblyName(assemblyName).Name));
                if(File.Exists(path)) {
                    return Assembly.LoadFrom(path);
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Only logs the exception text; it does not keep the process from terminating.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            Logger.Instance.AddMessage("UnhandledExceptionEventArgs: " + e.ExceptionObject.ToString());
        }
        /// <summary>
        /// First root-script line at which debug pauses begin; at 0 every command pauses.
        /// </summary>
        static int startDebugLine = 0;
        static IntPtr consoleHandle;
        /// <summary>
        /// The sender must be a Command. Its line is measured in the outermost script, so commands
        /// inside included scripts pause by the line that included them. The console window is
        /// brought to the front before ReadLine blocks.
        /// </summary>
        private static void DoBeforeExecuteCommand(object sender, ExecuteCommandEventArgs e) {
            Command command = (Command)sender;
            if(GetLineNumberInRootScript(command.StartPosition) >= startDebugLine) {
                Console.WriteLine(command.Text);
                Console.WriteLine("Press <Enter> to process command"); 
                SetForegroundWindow(new HandleRef(null, consoleHandle));
                Console.ReadLine();
            }
        }
        private static int GetLineNumberInRootScript(PositionInScript position) {
            if(position.PositionInParentScript == null) {
                return position.LineNumber;
            }
            else {
                return GetLineNumberInRootScript(position.PositionInParentScript);
            }
        }
        private static void SubscribeAppDomainEvents() {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }
        /// <summary>
        /// Any loading failure, including a malformed overrides string, is rethrown as an
        /// InvalidOperationException that names the config path and keeps the original as its inner
        /// exception.
        /// </summary>
        private static Options CreateOptions(string scriptsPath, string profileName, string overrides) {
            string configFileFullPath = GetConfigFileFullPath(scriptsPath);
            try {
                IDictionary<string, string> overridesDictionary = GetAliasOverrides(overrides);
                return new OptionsLoader().Load(configFileFullPath, profileName, overridesDictionary);
            } catch(Exception ex) {
                throw new InvalidOperationException(string.Format("While loading the '{0}' file an error occurred: {1}", configFileFullPath, ex.Message), ex);
            }
        }
        /// <summary>
        /// Lookup order: a file in the working directory, then inside scriptsPath if it is a
        /// directory, otherwise next to scriptsPath treated as a file path.
        /// </summary>
        private static string GetConfigFileFullPath(string scriptsPath) {
            if(File.Exists(ConfigFileName)) { return Path.GetFullPath(ConfigFileName); }
            if(Directory.Exists(scriptsPath)) {
                return Path.Combine(scriptsPath, ConfigFileName);
            }
            return Path.Combine(Path.GetDirectoryName(scriptsPath), ConfigFileName);
        }
        /// <summary>
        /// Expects "key=value;key=value"; "A=1;B=2" gives A→1 and B→2. A pair without '='
        /// (including the empty pair after a trailing ';') throws IndexOutOfRangeException, and a
        /// repeated key throws ArgumentException. With "A=1=2", only "1" is kept.
        /// </summary>
        private static Dictionary<string, string> GetAliasOverrides(string overrides) {
            Dictionary<string, string> result = new Dictionary<string, string>();
            if(overrides != null) {
                string[] pairs = overrides.Split(';');
                foreach(string pair in pairs) {
                    string[] keyValue = pair.Split('=');
                    result.Add(keyValue[0], keyValue[1]);
                }
            }
            return result;
        }
        /// <summary>
        /// Logs sit beside a script file or inside a scripts directory. A bare file name has an
        /// empty directory name, which becomes "." for the current directory.
        /// </summary>
        private static FileLogger CreateFileLogger(string scriptsPath, string logFileName) {
            string directoryName = File.Exists(scriptsPath) ? Path.GetDirectoryName(scriptsPath) : scriptsPath;
            directoryName = directoryName == "" ? "." : directoryName;
            if(!String.IsNullOrEmpty(logFileName)) {
                return new FileLogger(directoryName, logFileName);
            }
            return new FileLogger(directoryName);
        }
        /// <summary>
        /// Takes the first entry under scriptsPath that matches the logged file name. No match, or
        /// a scriptsPath that is a file, throws. The exception is logged, so the remaining reruns
        /// still go ahead.
        /// </summary>
        private static void ReRunFailedTest(Framework.TestExecutor testExecutor, string scriptsPath, LogTest logTest) {
            try {
                string fullName = Directory.GetFileSystemEntries(scriptsPath, logTest.TestFileName)[0];
                testExecutor.RunTest(fullName, logTest.ApplicationName);
            }
            catch(Exception ex) {
                Logger.Instance.Exception(ex);
            }
        }
        /// <summary>
        /// A file runs as a single test with no application name; a directory runs its top-level
        /// *.ets entries as one batch. Exceptions are logged rather than rethrown, so MainBody
        /// still prints the results.
        /// </summary>
        private static void RunTests(Framework.TestExecutor testExecutor, string scriptsPath) {
            try {
                if(File.Exists(scriptsPath)) {
                    testExecutor.RunTest(scriptsPath, null);
                }
                else {
                    string[] files = Directory.GetFileSystemEntries(scriptsPath, "*.ets");
                    testExecutor.RunBatch(files);
                }
            }
            catch(Exception ex) {
                Logger.Instance.Exception(ex);
            }
        }
        [STAThread]
        static int Main(string[] args) {
            return MainBody(args);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int MainBody(string[] args) {
            try {
                SubscribeAppDomainEvents();
                ConsoleLogger consoleLogger = new ConsoleLogger();
                Logger.Instance.AddLogger(consoleLogger);
                CommandLineParser commandParser = new CommandLineParser(args);
                // Must happen before CreateOptions, which reads ConfigFileName when locating the
                // config file.
                if(!string.IsNullOrEmpty(commandParser.ConfigFileName)) {
                    ConfigFileName = commandParser.ConfigFileName;
                }
                // Blocks until Enter before any options are loaded or tests start.
                if(commandParser.IsDebugExecutor) {
                    Console.WriteLine("Press <Enter> to start test");
                    Console.ReadLine();
                }
                Options options = CreateOptions(commandParser.ScriptsPath, commandParser.ProfileName, commandParser.Overrides);
                options.ApplicationNamesOverride = commandParser.ApplicationNames;
                // A scripts path given on the command line wins over the one from the config.
                string path = commandParser.ScriptsPath ?? options.ScriptsPath;
                if(commandParser.MSSummaryResultLogFileName != null) {
                    // The summary log is written in the current directory, not beside the scripts.
                    SummaryResultFileLogger summaryResultFileLogger = new SummaryResultFileLogger(Environment.CurrentDirectory, commandParser.MSSummaryResultLogFileName, path);
                    Logger.Instance.AddLogger(summaryResultFileLogger);
                }
                FileLogger fileLogger = CreateFileLogger(path, commandParser.LogFileName);
                Logger.Instance.AddLogger(fileLogger);
                // Called only after all loggers are attached, with the current managed thread id.
                Logger.Instance.Init(Environment.CurrentManagedThreadId);
                if(File.Exists(path) || Directory.Exists(path)) {
                    Framework.TestExecutor testExecutor = new Framework.TestExecutor(options);
                    // The handler must be attached before RunTests so that it sees every command.
                    if(commandParser.IsDebug) {
                        startDebugLine = commandParser.StartDebugLine;
                        testExecutor.IsDebugging = true;
                        consoleHandle = GetConsoleWindow();
                        testExecutor.BeforeExecuteCommand += new EventHandler<ExecuteCommandEventArgs>(DoBeforeExecuteCommand);
                    }
                    RunTests(testExecutor, path);
                    // Reruns happen only if the failure count is at most MaxFailedTestsCount; with
                    // a limit of 3 and 4 failures, none are rerun. After each rerun,
                    // UpdateTestStatus refreshes that test's logged status.
                    if(commandParser.ShouldRestartFailedTests) {
                        IEnumerable<LogTest> failedTests = Logger.Instance.GetFailedTestsName();
                        int failedTestsCount = failedTests.Count();
                        Logger.Instance.AddMessage(string.Format("Failed tests count : {0}", failedTestsCount));
                        if(failedTestsCount <= commandParser.MaxFailedTestsCount) {
                            foreach(LogTest logTest in failedTests) {
                                Logger.Instance.AddMessage(string.Format("Rerun failed test : {0}", logTest.Name));
                                ReRunFailedTest(testExecutor, path, logTest);
                                Logger.Instance.UpdateTestStatus(logTest);
                            }
                        }
                    }
                    consoleLogger.WriteCurrentTestsResult();
                    consoleLogger.AddMessage(string.Format("See details in the log file:" + Environment.NewLine + fileLogger.LogFullFileName));
                }
                else {
                    // A path that is neither a file nor a directory ends the run with -1 before
                    // any test executes.
                    Logger.Instance.AddMessage("Incorrect config parameter: ScriptsPath not references to a file/directory");
                    return -1;
                }
            } catch(Exception e) {
                // Any exception escaping the steps above is logged with its stack trace and yields
                // -1. The finally block flushes the loggers on every exit path, including both
                // returns.
                Logger.Instance.AddMessage(e.Message + Environment.NewLine + Environment.NewLine + " --StackTrace : " + e.StackTrace);
                return -1;
            } finally {
                Logger.Instance.Flush();
            }
            return 0;
        }
    }
}
