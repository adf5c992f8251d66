// Stand-in for the tested desktop application and its adapter, which drive a window that does not
// exist here: the application is an empty form held in memory, filled and checked by the commands.
using System;
using System.Collections.Generic;
using DevExpress.EasyTest.Framework;

namespace StandInAdapter {
    public class StandInApplicationAdapter : IApplicationAdapter {
        Dictionary<string, string> form;
        public void RunApplication(TestApplication application) {
            form = new Dictionary<string, string>();
        }
        public void ExecuteCommand(Command command) {
            if(command.Name != "FillForm" && command.Name != "CheckFieldValues") {
                throw new NotSupportedException(string.Format("The stand-in adapter does not support the '{0}' command", command.Name));
            }
            foreach(KeyValuePair<string, string> parameter in command.Parameters) {
                string value;
                form.TryGetValue(parameter.Key, out value);
                if(command.Name == "FillForm") {
                    form[parameter.Key] = parameter.Value;
                }
                else if(value != parameter.Value) {
                    throw new InvalidOperationException(string.Format("The '{0}' field's value is '{1}', expected '{2}'", parameter.Key, value, parameter.Value));
                }
            }
        }
        public void KillApplication(TestApplication application) {
            form = null;
        }
    }
}
