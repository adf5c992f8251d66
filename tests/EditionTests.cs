/*
 * Checks both built editions of the program from outside: each theory runs the same case for the
 * executable hosted by mono and for the library hosted by dotnet. Folder writes a config and
 * scripts, Run starts an edition with given arguments and standard input and returns its exit code
 * and console output, and Test reads one test's entry back from the XML log. Two facts call
 * OptionsLoader in-process or run the dotnet edition alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DevExpress.EasyTest.Framework;
using Xunit;

namespace TestExecutor.Tests {
    // Each job runs the built edition as a process on scripts written into a temporary folder.
    public class EditionTests {
        /// <summary>
        /// Paths are relative to the repository root; Run starts mono for the .exe and dotnet
        /// otherwise.
        /// </summary>
        const string Mono = "bin/net48/TestExecutor.v24.1.exe", Net = "bin/net10.0/TestExecutor.v25.1.dll";
        const string Config = "<Options><Applications><Application Name=\"Win\" AdapterFileName=\"StandInAdapter.dll\" /><Application Name=\"Web\" AdapterFileName=\"StandInAdapter.dll\" /></Applications>"
            + "<Aliases><Alias Name=\"V\" Value=\"one\" /><Alias Name=\"V\" ProfileName=\"P\" Value=\"two\" /></Aliases></Options>";
        const string Pass = "#Application Win\n*FillForm\n  A = [V]\n*CheckFieldValues\n  A = one\n";
        const string Fail = "#Application Win\n*FillForm\n  A = x\n*CheckFieldValues\n  A = y\n";
        static readonly string Root = FindRoot();

        static string FindRoot() {
            string directory = AppContext.BaseDirectory;
            // Walks up from the test binaries to the folder holding the solution file, which the
            // edition paths are relative to.
            while(!File.Exists(Path.Combine(directory, "TestExecutor.slnx"))) {
                directory = Path.GetDirectoryName(directory);
            }
            return directory;
        }
        static string Folder(params string[] namesAndTexts) {
            string directory = Directory.CreateTempSubdirectory().FullName;
            // Arguments come in pairs of file name then content; with none the folder stays empty,
            // which serves as a working directory holding no config.
            for(int i = 0; i < namesAndTexts.Length; i += 2) {
                File.WriteAllText(Path.Combine(directory, namesAndTexts[i]), namesAndTexts[i + 1]);
            }
            return directory;
        }
        static (int Code, string Output) Run(string edition, string workingDirectory, string input, params string[] args) {
            string program = Path.Combine(Root, edition);
            ProcessStartInfo info = new ProcessStartInfo(program.EndsWith(".exe") ? "mono" : "dotnet") { WorkingDirectory = workingDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
            // Mono binds kernel32.dll to its own runtime, so the stand-in is preloaded, as the README starts it.
            info.Environment["LD_PRELOAD"] = Path.Combine(Root, "bin/net48/kernel32.dll");
            foreach(string arg in new[] { program }.Concat(args)) {
                info.ArgumentList.Add(arg);
            }
            using(Process process = Process.Start(info)) {
                process.StandardInput.Write(input);
                // Closing input after writing means a prompt that wants more lines than given
                // reads end of input instead of waiting.
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit so a full pipe cannot stall the
                // child while this waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
        static XElement Test(string logFile, string name) {
            // Single throws unless exactly one entry has that name, so a rerun left in the log
            // would also fail the check.
            return XElement.Load(logFile).Elements("Test").Single(test => (string)test.Attribute("Name") == name);
        }

        [Theory, InlineData(Mono), InlineData(Net)]
        public void FolderRunsEachScript(string edition) {
            string folder = Folder("Config.xml", Config, "pass.ets", Pass, "fail.ets", Fail);
            // The folder is both the working directory and the scripts path; exit code 0 is
            // expected even though fail.ets fails.
            var run = Run(edition, folder, "", folder);
            Assert.Equal(0, run.Code);
            Assert.Contains("pass (Win): Passed", run.Output);
            Assert.Contains("fail (Win): Failed " + Path.Combine(folder, "fail.ets") + "(4): The 'A' field's value is 'x', expected 'y'", run.Output);
            string log = Path.Combine(folder, "TestsLog.xml");
            Assert.Equal("Passed", (string)Test(log, "pass").Attribute("Result"));
            Assert.EndsWith("fail.ets(4): The 'A' field's value is 'x', expected 'y'", (string)Test(log, "fail").Element("Error").Element("Message"));
        }
        [Theory, InlineData(Mono), InlineData(Net)]
        public void LogFileNameIsWrittenBesideScript(string edition) {
            string folder = Folder("Config.xml", Config, "pass.ets", Pass);
            // The working directory is a separate empty folder, yet the log named by -l appears
            // next to the script.
            Assert.Equal(0, Run(edition, Folder(), "", Path.Combine(folder, "pass.ets"), "-l:My.xml").Code);
            Assert.Equal("Passed", (string)Test(Path.Combine(folder, "My.xml"), "pass").Attribute("Result"));
        }
        [Theory, InlineData(Mono), InlineData(Net)]
        public void ConfigFileProfileAndOverrides(string edition) {
            string folder = Folder("Other.xml", Config, "pass.ets", Pass);
            string log = Path.Combine(folder, "TestsLog.xml");
            // Profile P sets V to two, so Pass's check against one fails with the value two.
            Run(edition, folder, "", folder, "-c:Other.xml", "-p:P");
            Assert.Contains("value is 'two'", (string)Test(log, "pass").Element("Error").Element("Message"));
            // The override V=one beats the profile alias, so the same script passes; the log file
            // is rewritten on each run.
            Run(edition, folder, "", folder, "-c:Other.xml", "-p:P", "-o:V=one");
            Assert.Equal("Passed", (string)Test(log, "pass").Attribute("Result"));
            // An override without '=' ends the run with exit code 255 and an error naming the
            // config file.
            var run = Run(edition, folder, "", folder, "-c:Other.xml", "-o:a");
            Assert.Equal(255, run.Code);
            Assert.Contains("While loading the '" + Path.Combine(folder, "Other.xml") + "' file an error occurred", run.Output);
        }
        [Theory, InlineData(Mono), InlineData(Net)]
        public void ScriptsPathComesFromConfig(string edition) {
            string folder = Folder("Config.xml", Config.Replace("<Options>", "<Options ScriptsPath=\"[ConfigPath]\">"), "pass.ets", Pass);
            // No arguments are given: the scripts folder comes from ScriptsPath, where
            // [ConfigPath] expands to the config's own folder.
            var run = Run(edition, folder, "");
            Assert.Equal(0, run.Code);
            Assert.Contains("pass (Win): Passed", run.Output);
        }
        [Theory, InlineData(Mono), InlineData(Net)]
        public void WrongPathOrSwitchEndsWithError(string edition) {
            string folder = Folder("Config.xml", Config);
            var run = Run(edition, folder, "", Path.Combine(folder, "none"));
            // A missing path and an unknown switch both end with exit code 255.
            Assert.Equal(255, run.Code);
            Assert.Contains("Incorrect config parameter", run.Output);
            run = Run(edition, folder, "", folder, "-x");
            Assert.Equal(255, run.Code);
            Assert.Contains("-x", run.Output);
        }
        [Theory, InlineData(Mono), InlineData(Net)]
        public void ApplicationNamesReplaceScriptApplications(string edition) {
            string folder = Folder("Config.xml", Config, "pass.ets", Pass);
            Run(edition, folder, "", folder, "-a:Web");
            // Pass names only Win, so finding it under Web shows the list given by -a replaced the
            // script's own.
            Assert.Equal("Web", (string)Test(Path.Combine(folder, "TestsLog.xml"), "pass").Attribute("ApplicationName"));
        }
        [Theory, InlineData(Mono), InlineData(Net)]
        public void SummaryResultFileMatchesTests(string edition) {
            string folder = Folder("Config.xml", Config, "pass.ets", Pass, "fail.ets", Fail);
            Run(edition, folder, "", folder, "-s:Summary.xml");
            XElement summary = XElement.Load(Path.Combine(folder, "Summary.xml"));
            // TestName holds the scripts path as given, and one failing inner test makes the whole
            // summary Failed.
            Assert.Equal(folder, (string)summary.Element("TestName"));
            Assert.Equal("Failed", (string)summary.Element("TestResult"));
            var results = summary.Element("InnerTests").Elements("InnerTest").ToDictionary(test => (string)test.Element("TestName"), test => (string)test.Element("TestResult"));
            Assert.Equal(new Dictionary<string, string> { { "pass", "Passed" }, { "fail", "Failed" } }, results);
        }
        [Theory, InlineData(Mono), InlineData(Net)]
        public void FailedTestsAreRerunWithinLimit(string edition) {
            string folder = Folder("Config.xml", Config, "pass.ets", Pass, "fail.ets", Fail);
            var run = Run(edition, folder, "", folder, "-r:1");
            Assert.Contains("Rerun failed test : fail", run.Output);
            // With a limit of one, fail.ets runs again, yet the log holds two entries because the
            // rerun's result is folded into the first one.
            Assert.Equal(2, XElement.Load(Path.Combine(folder, "TestsLog.xml")).Elements("Test").Count());
            Assert.Contains("Tests: 2, passed: 1, failed: 1", run.Output);
            // A limit of zero only reports the failed count and reruns nothing.
            run = Run(edition, folder, "", folder, "-r:0");
            Assert.Contains("Failed tests count : 1", run.Output);
            Assert.DoesNotContain("Rerun", run.Output);
        }
        [Theory, InlineData(Mono), InlineData(Net)]
        public void DebugPausesFromStartLineOfRootScript(string edition) {
            string folder = Folder("Config.xml", Config, "debug.ets", "#Application Win\n*FillForm\n  A = x\n#IncludeFile part.inc\n", "part.inc", "*CheckFieldValues\n  A = x\n");
            // The two newlines answer the start prompt and the single pause before the command.
            var run = Run(edition, folder, "\n\n", Path.Combine(folder, "debug.ets"), "-d:4");
            Assert.Equal(0, run.Code);
            // Carriage returns are removed so the check holds with either line-ending convention.
            Assert.StartsWith("Press <Enter> to start test\n*CheckFieldValues\n  A = x\nPress <Enter> to process command\ndebug (Win): Passed", run.Output.Replace("\r", ""));
        }
        [Fact]
        public void TraceFileHoldsExecutedCommands() {
            // Uses a private copy of the dotnet edition so its config file can be changed without
            // touching the build output.
            string folder = Folder("Config.xml", Config, "fail.ets", Fail), edition = Path.Combine(folder, "edition");
            Directory.CreateDirectory(edition);
            foreach(string file in Directory.GetFiles(Path.Combine(Root, "bin/net10.0"))) {
                File.Copy(file, Path.Combine(edition, Path.GetFileName(file)));
            }
            string config = Path.Combine(edition, "TestExecutor.v25.1.dll.config");
            // Puts Trace.log in place of the empty value; being relative, the file lands in the
            // run's working folder.
            File.WriteAllText(config, File.ReadAllText(config).Replace("value=\"\"", "value=\"Trace.log\""));
            // Path.Combine returns an absolute second path unchanged, so Run starts this copy
            // rather than one under the root.
            Run(Path.Combine(edition, "TestExecutor.v25.1.dll"), folder, "", folder);
            // The trace holds each executed command's lines as written in the script, parameters
            // included.
            Assert.Contains("*FillForm\n  A = x\n*CheckFieldValues", File.ReadAllText(Path.Combine(folder, "Trace.log")).Replace("\r", ""));
        }
        [Fact]
        public void AliasesResolveThroughProfileOverridesAndEnvironment() {
            string folder = Folder("Config.xml", "<Options ScriptsPath=\"[ConfigPath]/[N]/%TEST_EXECUTOR_VAR%/[O]/[None]\"><Aliases><Alias Name=\"N\" Value=\"[V]\" />"
                + "<Alias Name=\"V\" Value=\"one\" /><Alias Name=\"V\" ProfileName=\"P\" Value=\"two\" /></Aliases></Options>");
            // Set in this process, because here OptionsLoader runs in-process.
            Environment.SetEnvironmentVariable("TEST_EXECUTOR_VAR", "env");
            string config = Path.Combine(folder, "Config.xml");
            Options options = new OptionsLoader().Load(config, "P", new Dictionary<string, string> { { "O", "over" } });
            // ConfigPath gives the folder, N goes through V to the profile value two, the variable
            // gives env, override O gives over, and the unknown [None] stays as written.
            Assert.Equal(folder + "/two/env/over/[None]", options.ScriptsPath);
            // Profile Q has no aliases, which Load rejects.
            Assert.Throws<ArgumentException>(() => new OptionsLoader().Load(config, "Q", new Dictionary<string, string>()));
        }
        [Fact]
        public void ScriptErrorsFailTheirTest() {
            string folder = Folder("Config.xml", Config, "include.ets", "#Application Win\n*FillForm\n  A = x\n#IncludeFile part.inc\n", "part.inc", "; check\n*CheckFieldValues\n  A = y\n",
                "line.ets", "#Application Win\nFillForm\n", "directive.ets", "#Application Win\n#Other\n", "application.ets", "#Application None\n*FillForm\n");
            // Only the dotnet edition runs here.
            Run(Net, folder, "", folder);
            string log = Path.Combine(folder, "TestsLog.xml");
            Func<string, string> error = name => (string)Test(log, name).Element("Error").Element("Message");
            Assert.Equal(Path.Combine(folder, "part.inc") + "(2): The 'A' field's value is 'x', expected 'y'", error("include"));
            Assert.Equal(Path.Combine(folder, "line.ets") + "(2): Unknown line 'FillForm'", error("line"));
            Assert.Equal(Path.Combine(folder, "directive.ets") + "(2): Unknown line '#Other'", error("directive"));
            // The application is missing from the config, so the run fails before any command and
            // its message carries no position.
            Assert.Contains("'None' application", error("application"));
        }
    }
}
