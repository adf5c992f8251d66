/*
 * Runs test scripts against applications through adapters loaded at run time. A script is parsed
 * once into a flat list of commands, with included files spliced in place, plus the application
 * names its directives list. The script is then run once per application: each run loads a fresh
 * adapter, starts the application, executes the commands in order and kills the application. Every
 * run is recorded with Logger.Instance, and an exception in parsing or running is caught and
 * recorded as that run's failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using DevExpress.EasyTest.Framework.Loggers;

namespace DevExpress.EasyTest.Framework {
    public interface IApplicationAdapter {
        void RunApplication(TestApplication application);
        void ExecuteCommand(Command command);
        void KillApplication(TestApplication application);
    }
    public class ExecuteCommandEventArgs : EventArgs { }
    /// <summary>
    /// Where a command starts; for a line in an included file, PositionInParentScript is the
    /// include line of the including file, while ToString prints only this level, e.g.
    /// "part.inc(2)".
    /// </summary>
    public class PositionInScript {
        public string FileName { get; set; }
        public int LineNumber { get; set; }
        public PositionInScript PositionInParentScript { get; set; }
        public override string ToString() {
            return string.Format("{0}({1})", FileName, LineNumber);
        }
    }
    public class Command {
        public string Name { get; set; }
        public string PrimaryParameter { get; set; }
        public List<KeyValuePair<string, string>> Parameters { get; } = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// The script lines as written, before alias replacement, with each parameter line appended
        /// after a newline.
        /// </summary>
        public string Text { get; set; }
        public PositionInScript StartPosition { get; set; }
    }
    public class TestExecutor {
        readonly Options options;
        public TestExecutor(Options options) {
            this.options = options;
        }
        public bool IsDebugging { get; set; }
        public event EventHandler<ExecuteCommandEventArgs> BeforeExecuteCommand;
        public void RunBatch(string[] fileNames) {
            foreach(string fileName in fileNames) {
                RunTest(fileName, null);
            }
        }
        public void RunTest(string fileName, string applicationName) {
            List<Command> commands = new List<Command>();
            List<string> applications = new List<string>();
            // A parse error is kept rather than thrown, so each application's run still records a
            // failed test; if parsing stops before any #Application line and no override is set,
            // no test is recorded.
            Exception scriptError = null;
            try {
                ReadScript(fileName, null, commands, applications);
            }
            catch(Exception e) {
                scriptError = e;
            }
            // An override list replaces the script's applications entirely, so a script naming
            // only Win runs under Web when the override is Web; a non-null applicationName then
            // keeps just that one.
            foreach(string name in (options.ApplicationNamesOverride ?? applications.ToArray()).Where(name => applicationName == null || name == applicationName)) {
                RunTest(fileName, name, commands, scriptError);
            }
        }
        void RunTest(string fileName, string applicationName, List<Command> commands, Exception scriptError) {
            LogTest logTest = new LogTest { Name = Path.GetFileNameWithoutExtension(fileName), TestFileName = Path.GetFileName(fileName), ApplicationName = applicationName };
            Logger.Instance.StartTest(logTest);
            TestApplication application = null;
            IApplicationAdapter adapter = null;
            Command current = null;
            try {
                if(scriptError != null) {
                    // Rethrown here so a parse error is recorded through the same catch as a run
                    // failure.
                    throw scriptError;
                }
                if(!options.Applications.TryGetValue(applicationName, out application)) {
                    throw new InvalidOperationException(string.Format("The '{0}' application is not declared in the config file", applicationName));
                }
                Assembly assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, application.AdapterFileName));
                // The first exported type that implements the interface is created with its
                // parameterless constructor; the assembly path is relative to the program's
                // folder, not to the script's.
                adapter = (IApplicationAdapter)Activator.CreateInstance(assembly.GetExportedTypes().First(type => typeof(IApplicationAdapter).IsAssignableFrom(type)));
                adapter.RunApplication(application);
                foreach(Command command in commands) {
                    current = command;
                    Trace.WriteLine(command.Text);
                    // Fires only while debugging, with the command as sender; handlers run
                    // synchronously, so the command waits until they return.
                    if(IsDebugging && BeforeExecuteCommand != null) {
                        BeforeExecuteCommand(command, new ExecuteCommandEventArgs());
                    }
                    adapter.ExecuteCommand(command);
                }
                Logger.Instance.EndTest(logTest, null);
            }
            catch(Exception e) {
                // Once a command has started, the message is prefixed with its position, e.g.
                // "fail.ets(4): The 'A' field's value is 'x', expected 'y'"; earlier errors, such
                // as an undeclared application, stay unprefixed.
                Logger.Instance.EndTest(logTest, current == null ? e.Message : current.StartPosition + ": " + e.Message);
            }
            finally {
                // The application is killed whenever an adapter exists, even if RunApplication or
                // a command threw.
                if(adapter != null) {
                    adapter.KillApplication(application);
                }
            }
        }
        /// <summary>
        /// A line with no leading white space is a command (*Name) or a directive (#Name); the
        /// indented "Name = Value" lines after a command are its parameters.
        /// </summary>
        void ReadScript(string fileName, PositionInScript parent, List<Command> commands, List<string> applications) {
            string[] lines = File.ReadAllLines(fileName);
            Command command = null;
            for(int i = 0; i < lines.Length; i++) {
                // Aliases are replaced before the line is classified, so an alias value can supply
                // a command or a directive.
                string line = options.ReplaceAliases(lines[i]);
                if(line.Trim().Length == 0 || line.StartsWith(";")) {
                    continue;
                }
                int separator = line.IndexOf('=');
                // A parameter line must be indented, follow a command and have '=' after its first
                // character; the value keeps any later '=', so "A = b=c" gives key A and value
                // "b=c".
                if(char.IsWhiteSpace(line[0]) && command != null && separator > 0) {
                    command.Parameters.Add(new KeyValuePair<string, string>(line.Substring(0, separator).Trim(), line.Substring(separator + 1).Trim()));
                    command.Text += Environment.NewLine + lines[i];
                    continue;
                }
                // Line numbers are 1-based, and the include chain is kept through the parent
                // position.
                PositionInScript position = new PositionInScript { FileName = fileName, LineNumber = i + 1, PositionInParentScript = parent };
                string[] parts = line.Split(new[] { ' ', '\t' }, 2);
                string argument = parts.Length > 1 ? parts[1].Trim() : null;
                // Clearing the command means indented lines after a directive are not taken as
                // parameters; they fail below as unknown lines.
                command = null;
                if(line.StartsWith("*")) {
                    command = new Command { Name = parts[0].Substring(1), PrimaryParameter = argument, Text = lines[i], StartPosition = position };
                    commands.Add(command);
                }
                else if(parts[0] == "#Application") {
                    applications.Add(argument);
                }
                else if(parts[0] == "#IncludeFile") {
                    // The included path is relative to the including file's folder, and its
                    // commands join the list at this point.
                    ReadScript(Path.Combine(Path.GetDirectoryName(fileName), argument), position, commands, applications);
                }
                else {
                    // The message quotes the raw line, before alias replacement.
                    throw new FormatException(string.Format("{0}: Unknown line '{1}'", position, lines[i]));
                }
            }
        }
    }
}
