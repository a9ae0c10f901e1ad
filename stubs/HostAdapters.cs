// Stand-in for the spreadsheet host's adapter library (Bloomberg.Util.ServiceAdapters). The host
// program is not rebuilt: SmartClientHostAdapter plays the spreadsheet's part for the macros the
// panel runs, writing each call to the console and keeping the tables WriteToLO is given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Bloomberg.Util.ServiceAdapters {
    public interface IOfficeHost {
        object RunMacro(string macro, object[] parameters);
        void Deactivate(bool activate_office);
    }

    /// <summary>
    /// Callbacks the host makes on the panel
    /// </summary>
    public interface IUserInterfaceHostEventSink {
        void OnInitialize(IDictionary<string, string> args);
        void OnActivateRequested(object requestCorrelator, IDictionary<string, string> args);
        void OnDeactivateRequested(IDictionary<string, string> args);
        void OnFinalize(IDictionary<string, string> args);
        bool OnApplicationCloseRequested(object requestCorrelator, IDictionary<string, string> args);
        void OnRemoteCloseRequested(object requestCorrelator, IDictionary<string, string> args);
        void OnDisplayHelp(IDictionary<string, string> args);
    }

    public class SmartClientHostAdapter : IOfficeHost {
        /// <summary>
        /// The workbook's tables by name, newest last
        /// </summary>
        private readonly List<Tuple<string, object[,]>> _tables = new List<Tuple<string, object[,]>>();

        public SmartClientHostAdapter(object cookie, SynchronizationContext context, IUserInterfaceHostEventSink sink) {
        }

        public object RunMacro(string macro, object[] parameters) {
            Console.WriteLine(macro + "(" + string.Join(", ", parameters.Select(Describe)) + ")");

            lock (_tables) {
                if (macro.EndsWith(".WriteToLO"))
                    _tables.Add(Tuple.Create((string)parameters[1], (object[,])parameters[0]));
                else if (macro.EndsWith(".ReadFromLO"))
                    return ReadFromLO((string)parameters[0], (string)parameters[1]);
            }

            return null;
        }

        /// <summary>
        /// The named table, else the newest whose name starts with the prefix, as a spreadsheet
        /// gives it (1-based), with no filter data; null when there is none
        /// </summary>
        private object ReadFromLO(string table_name, string prefix) {
            var t = _tables.FindLast(x => x.Item1 == table_name) ?? _tables.FindLast(x => x.Item1.StartsWith(prefix));

            if (t == null)
                return null;

            var rows = t.Item2.GetLength(0);
            var cols = t.Item2.GetLength(1);
            var range = (object[,])Array.CreateInstance(typeof(object), new[] { rows, cols }, new[] { 1, 1 });

            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    range[r + 1, c + 1] = t.Item2[r, c];

            return new object[] { range, null };
        }

        private static string Describe(object value) {
            var table = value as object[,];
            return table != null ? "table of " + table.GetLength(0) + " rows" : Convert.ToString(value);
        }

        public void Deactivate(bool activate_office) {
            Console.WriteLine("Deactivate: focus goes to the spreadsheet");
        }
    }
}
