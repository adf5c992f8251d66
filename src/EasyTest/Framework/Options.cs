/*
 * Reads the XML config into an Options object: a table of text aliases and the applications that
 * scripts can target. Load fills the alias table first, because every value read afterwards, such
 * as ScriptsPath and each application's attributes, goes through environment expansion and then
 * ReplaceAliases. Alias lookup happens when text is expanded rather than when aliases are stored,
 * so an alias may name one defined after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DevExpress.EasyTest.Framework {
    public class TestApplication {
        public string Name { get; set; }
        public string AdapterFileName { get; set; }
    }
    public class Options {
        public string ScriptsPath { get; set; }
        public string[] ApplicationNamesOverride { get; set; }
        public Dictionary<string, TestApplication> Applications { get; } = new Dictionary<string, TestApplication>();
        public Dictionary<string, string> Aliases { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Replaces each [Name] with that alias's value, itself expanded. Text in brackets that
        /// names no alias stays as it is.
        /// </summary>
        public string ReplaceAliases(string text) {
            // Example: with N = "[V]" and V = "two", "[N]/[None]" becomes "two/[None]", since N
            // expands to [V], which is expanded again.
            return Regex.Replace(text, @"\[([^\[\]]+)\]", match => {
                string value;
                return Aliases.TryGetValue(match.Groups[1].Value, out value) ? ReplaceAliases(value) : match.Value;
            });
        }
    }
    public class OptionsLoader {
        public Options Load(string configFileFullPath, string profileName, IDictionary<string, string> overrides) {
            XElement root = XDocument.Load(configFileFullPath).Root;
            Options options = new Options();
            // Written first, so a config alias or an override named ConfigPath replaces it.
            options.Aliases["ConfigPath"] = Path.GetDirectoryName(configFileFullPath);
            List<XElement> aliases = root.Elements("Aliases").Elements("Alias").ToList();
            // Without a profile nothing counts as a profile alias, so every alias that carries a
            // ProfileName is ignored.
            List<XElement> profileAliases = aliases.Where(alias => profileName != null && (string)alias.Attribute("ProfileName") == profileName).ToList();
            if(profileName != null && profileAliases.Count == 0) {
                throw new ArgumentException(string.Format("No alias belongs to the '{0}' profile", profileName));
            }
            // Profile aliases come after the defaults, so they replace those of the same name.
            foreach(XElement alias in aliases.Where(alias => alias.Attribute("ProfileName") == null).Concat(profileAliases)) {
                // Environment variables are expanded here, but aliases inside the value are left
                // for ReplaceAliases, which is what lets an alias refer to one declared later in
                // the file.
                options.Aliases[(string)alias.Attribute("Name")] = Environment.ExpandEnvironmentVariables((string)alias.Attribute("Value"));
            }
            foreach(KeyValuePair<string, string> pair in overrides) {
                // Overrides come last and win over both default and profile aliases; their values
                // are not environment-expanded.
                options.Aliases[pair.Key] = pair.Value;
            }
            // A missing attribute gives null. Example: ScriptsPath "[ConfigPath]/%VAR%" with VAR
            // set to env becomes the config's folder followed by "/env".
            Func<XElement, string, string> getValue = (element, name) => element.Attribute(name) == null ? null : options.ReplaceAliases(Environment.ExpandEnvironmentVariables(element.Attribute(name).Value));
            options.ScriptsPath = getValue(root, "ScriptsPath");
            foreach(XElement element in root.Elements("Applications").Elements("Application")) {
                TestApplication application = new TestApplication { Name = getValue(element, "Name"), AdapterFileName = getValue(element, "AdapterFileName") };
                // A later Application element with the same name replaces the earlier one.
                options.Applications[application.Name] = application;
            }
            return options;
        }
    }
}
