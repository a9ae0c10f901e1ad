/*
 * Wraps the IOfficeHost given at construction, refusing null, and forwards each macro name and its
 * arguments to RunMacro, returning whatever that call returns.
 */
using System;
using System.Windows;

using NLog;

using Bloomberg.Util.ServiceAdapters;

namespace EvsaRex.EMRSBulkUpload {
    public class AutomationHelper {
        private IOfficeHost _office_host;

        public AutomationHelper(IOfficeHost office_host) {
            if (office_host == null)
                throw new ArgumentNullException("office_host");

            _office_host = office_host;
        }

        public object DoExecuteMacro(string macro, params object[] parameters) {
            return _office_host.RunMacro(macro, parameters);
        }
    }
}
