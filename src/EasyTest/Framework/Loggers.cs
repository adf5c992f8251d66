/*
 * Records test outcomes and routes log text to pluggable sinks. A run calls StartTest to add a
 * LogTest to one list shared by every logger, EndTest to mark it, and UpdateTestStatus to fold a
 * rerun's result back into the first entry. Flush on the instance then makes each registered sink
 * write its own view of that list, to the console or to an XML file. Trace output reaches the same
 * sinks through the trace listener at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DevExpress.EasyTest.Framework.Loggers {
    public class LogTest {
        public string Name { get; set; }
        public string TestFileName { get; set; }
        public string ApplicationName { get; set; }
        public string Result { get; set; }
        public string Error { get; set; }
    }
    /// <summary>
    /// Logger.Instance passes each message on to the registered loggers and keeps the tests of
    /// the process, which every logger reports.
    /// </summary>
    public class Logger {
        public static readonly Logger Instance = new Logger();
        /// <summary>
        /// Static, so a FileLogger or ConsoleLogger reads the very list the Instance fills, even
        /// though each object keeps its own child loggers.
        /// </summary>
        protected static readonly List<LogTest> Tests = new List<LogTest>();
        readonly List<Logger> loggers = new List<Logger>();
        /// <summary>
        /// Zero until Init runs; while it is zero no thread prefix is added.
        /// </summary>
        int mainThreadId;
        public void AddLogger(Logger logger) {
            loggers.Add(logger);
        }
        public virtual void AddMessage(string message) {
            if(mainThreadId != 0 && Environment.CurrentManagedThreadId != mainThreadId) {
                // After Init, text from any other thread gets its id in front, e.g. "[Thread 7]
                // text" when thread 7 logs.
                message = string.Format("[Thread {0}] {1}", Environment.CurrentManagedThreadId, message);
            }
            foreach(Logger logger in loggers) {
                logger.AddMessage(message);
            }
        }
        public void Exception(Exception exception) {
            AddMessage(exception.Message + Environment.NewLine + exception.StackTrace);
        }
        public void Init(int threadId) {
            mainThreadId = threadId;
            foreach(Logger logger in loggers) {
                logger.Init(threadId);
            }
        }
        public void StartTest(LogTest test) {
            Tests.Add(test);
        }
        public void EndTest(LogTest test, string error) {
            // Any non-null error, even an empty one, marks the test Failed.
            test.Result = error == null ? "Passed" : "Failed";
            test.Error = error;
        }
        public List<LogTest> GetFailedTestsName() {
            // Tests that have not ended still have a null Result and are left out.
            return Tests.Where(test => test.Result == "Failed").ToList();
        }
        public void UpdateTestStatus(LogTest test) {
            // A rerun adds a fresh LogTest for the same file and application, so the last matching
            // entry is the newest run; Last throws if nothing matches.
            LogTest newest = Tests.Last(item => item.TestFileName == test.TestFileName && item.ApplicationName == test.ApplicationName);
            // Example: fail.ets on Win fails, is rerun and passes; the original entry takes Passed
            // and the rerun's entry is removed, so the list keeps one entry per test.
            if(newest != test) {
                test.Result = newest.Result;
                test.Error = newest.Error;
                Tests.Remove(newest);
            }
        }
        public virtual void Flush() {
            foreach(Logger logger in loggers) {
                logger.Flush();
            }
            Trace.Flush();
        }
    }
    public class ConsoleLogger : Logger {
        public override void AddMessage(string message) {
            Console.WriteLine(message);
        }
        public void WriteCurrentTestsResult() {
            foreach(LogTest test in Tests) {
                AddMessage(string.Format("{0} ({1}): {2} {3}", test.Name, test.ApplicationName, test.Result, test.Error));
            }
            // A test whose Result is still null counts in the total but neither as passed nor as
            // failed.
            AddMessage(string.Format("Tests: {0}, passed: {1}, failed: {2}", Tests.Count, Tests.Count(test => test.Result == "Passed"), Tests.Count(test => test.Result == "Failed")));
        }
    }
    public class FileLogger : Logger {
        public FileLogger(string directory) : this(directory, "TestsLog.xml") { }
        public FileLogger(string directory, string fileName) {
            // The path is fixed when the logger is built, so a relative directory is resolved
            // against the working directory at that moment.
            LogFullFileName = Path.GetFullPath(Path.Combine(directory, fileName));
        }
        public string LogFullFileName { get; private set; }
        protected virtual XElement CreateLog() {
            // A test without an error gets no Error element; otherwise its text goes in
            // Error/Message.
            return new XElement("Tests", Tests.Select(test => new XElement("Test", new XAttribute("Name", test.Name), new XAttribute("ApplicationName", test.ApplicationName), new XAttribute("Result", test.Result),
                test.Error == null ? null : new XElement("Error", new XElement("Message", test.Error)))));
        }
        public override void Flush() {
            // When the folder does not exist the log is skipped without an error; otherwise the
            // file is rewritten from the whole list on each flush. Unlike the base, this does not
            // flush child loggers or Trace.
            if(Directory.Exists(Path.GetDirectoryName(LogFullFileName))) {
                CreateLog().Save(LogFullFileName);
            }
        }
    }
    public class SummaryResultFileLogger : FileLogger {
        readonly string scriptsPath;
        public SummaryResultFileLogger(string directory, string fileName, string scriptsPath) : base(directory, fileName) {
            this.scriptsPath = scriptsPath;
        }
        protected override XElement CreateLog() {
            // TestResult is Passed only when all tests passed, which includes the case of no
            // tests; ErrorMessage is always written, empty for a test without an error.
            return new XElement("SummaryResult", new XElement("TestName", scriptsPath), new XElement("TestResult", Tests.All(test => test.Result == "Passed") ? "Passed" : "Failed"),
                new XElement("InnerTests", Tests.Select(test => new XElement("InnerTest", new XElement("TestName", test.Name), new XElement("TestResult", test.Result), new XElement("ErrorMessage", test.Error)))));
        }
    }
    public class EasyTestLogTraceListener : TraceListener {
        public override void Write(string message) {
            // Write and WriteLine both hand over the text unchanged, so each call becomes its own
            // message.
            Logger.Instance.AddMessage(message);
        }
        public override void WriteLine(string message) {
            Logger.Instance.AddMessage(message);
        }
    }
}
