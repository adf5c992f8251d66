/*
 * Turns the program's argument array into typed settings in one pass in the constructor, which is
 * the only place any property is set. An argument without a leading dash names the scripts path,
 * and each dash switch is split into a key and an optional value at its first colon.
 */
using System;

namespace DevExpress.EasyTest.Framework {
    public class CommandLineParser {
        public CommandLineParser(string[] args) {
            foreach(string arg in args) {
                if(!arg.StartsWith("-")) {
                    // Only the first undashed argument counts, because ?? keeps the earlier value
                    // and later ones are dropped.
                    ScriptsPath = ScriptsPath ?? arg;
                    continue;
                }
                // Splitting at the first colon keeps any later colons in the value:
                // "-l:C:\Logs\x.xml" gives key "-l" and value "C:\Logs\x.xml".
                int separator = arg.IndexOf(':');
                string value = separator < 0 ? null : arg.Substring(separator + 1);
                switch(separator < 0 ? arg : arg.Substring(0, separator)) {
                    case "-c": ConfigFileName = value; break;
                    case "-p": ProfileName = value; break;
                    case "-o": Overrides = value; break;
                    case "-l": LogFileName = value; break;
                    case "-a": ApplicationNames = value.Split(','); break;
                    case "-s": MSSummaryResultLogFileName = value; break;
                    case "-r":
                        ShouldRestartFailedTests = true;
                        // With no value the rerun limit is int.MaxValue; a value that is not a
                        // number makes int.Parse throw FormatException out of the constructor.
                        MaxFailedTestsCount = value == null ? int.MaxValue : int.Parse(value);
                        break;
                    case "-d":
                        // -d turns on both debug flags, and StartDebugLine stays 0 when no line is
                        // given.
                        IsDebug = IsDebugExecutor = true;
                        StartDebugLine = value == null ? 0 : int.Parse(value);
                        break;
                    case "-debugexecutor": IsDebugExecutor = true; break;
                    // Matching is case-sensitive, so "-C" also lands here and stops parsing with
                    // an exception naming the whole argument.
                    default: throw new ArgumentException(string.Format("Unknown command line argument: {0}", arg));
                }
            }
        }
        public string ScriptsPath { get; private set; }
        public string ConfigFileName { get; private set; }
        public string ProfileName { get; private set; }
        public string Overrides { get; private set; }
        public string LogFileName { get; private set; }
        public string[] ApplicationNames { get; private set; }
        public string MSSummaryResultLogFileName { get; private set; }
        public bool ShouldRestartFailedTests { get; private set; }
        public int MaxFailedTestsCount { get; private set; }
        public bool IsDebug { get; private set; }
        public bool IsDebugExecutor { get; private set; }
        public int StartDebugLine { get; private set; }
    }
}
