// Stand-in for the bulk-upload service //blp/emrsbulksvc, a server that can't be had here. The
// session (Blpapi.cs) hands it each request in-process; it answers from a catalogue data file
// (emrsbulksvc.xml) that lists the BPIDs and the categories, activities and operations each is
// allowed. Any failure is answered with AppReturnResponse/Message.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Bloomberglp.Blpapi {
    internal class EmrsBulkService {
        internal const string ServiceName = "//blp/emrsbulksvc";

        /// <summary>
        /// Environment variable naming the catalogue file; else it is read beside this assembly
        /// </summary>
        internal const string CatalogueSetting = "EMRSBULKSVC_CATALOGUE";

        private readonly XElement _catalogue;

        private int _last_batch_id;

        internal EmrsBulkService(string catalogue_path) {
            _catalogue = XElement.Load(catalogue_path);
        }

        internal static string CataloguePath() {
            return Environment.GetEnvironmentVariable(CatalogueSetting)
                ?? Path.Combine(Path.GetDirectoryName(typeof(EmrsBulkService).Assembly.Location), "emrsbulksvc.xml");
        }

        internal Message Answer(Request request, CorrelationID correlation_id) {
            var operation = request.Root.Name;
            var args = request.GetElement(operation);

            try {
                switch (operation) {
                    case "GetBPIDsList":
                        return BPIDsList(correlation_id);
                    case "GetActivitiesAllowedForBpid":
                        return ActivitiesAllowed(args, correlation_id);
                    case "ProcessOperationWithCategory":
                        return ProcessOperation(args, correlation_id);
                    default:
                        throw new ArgumentException("Unknown request " + operation);
                }
            } catch (Exception e) {
                var m = new Message("AppReturnResponse", correlation_id);
                m.GetElement("AppReturnResponse").SetElement("Message", e.Message);
                return m;
            }
        }

        private static Element Success(Message m) {
            return m.GetElement(m.MessageType.ToString()).GetElement("Success");
        }

        private Message BPIDsList(CorrelationID correlation_id) {
            var m = new Message("GetBPIDsListResponse", correlation_id);
            var bpids = Success(m).GetElement("BPIDS");

            foreach (var b in _catalogue.Elements("bpid"))
                bpids.AppendValue((string)b.Attribute("id"));

            return m;
        }

        private XElement Bpid(string id) {
            return _catalogue.Elements("bpid").FirstOrDefault(b => (string)b.Attribute("id") == id)
                ?? throw new ArgumentException("Unknown BPID " + id);
        }

        /// <summary>
        /// Each catalogue entry becomes an element whose fields are the entry's attributes
        /// </summary>
        private static Element AppendEntry(Element array, XElement entry) {
            var e = array.AppendElement();

            foreach (var a in entry.Attributes())
                e.SetElement(a.Name.LocalName, a.Value);

            return e;
        }

        private Message ActivitiesAllowed(Element args, CorrelationID correlation_id) {
            var bpid = Bpid(args.GetElementAsString("bpid"));

            var m = new Message("GetActivitiesAllowedForBpidResponse", correlation_id);
            var s = Success(m);
            s.SetElement("BatchID", ++_last_batch_id);

            var categories = s.GetElement("CategoryList").GetElement("categories");

            foreach (var c in bpid.Elements("category")) {
                var activities = AppendEntry(categories, c).GetElement("activities");

                foreach (var a in c.Elements("activity")) {
                    var operations = AppendEntry(activities, a).GetElement("Operations");

                    foreach (var o in a.Elements("operation"))
                        AppendEntry(operations, o);
                }
            }

            return m;
        }

        /// <summary>
        /// Rows sent come back as sent; an operation without input gives its column names as a
        /// one-row table
        /// </summary>
        private Message ProcessOperation(Element args, CorrelationID correlation_id) {
            var operation = Bpid(args.GetElementAsString("BPID"))
                .Elements("category").Where(c => (string)c.Attribute("id") == args.GetElementAsString("CategoryID"))
                .Elements("activity").Where(a => (string)a.Attribute("ActivityID") == args.GetElementAsString("InputActivityID"))
                .Elements("operation").FirstOrDefault(o => (string)o.Attribute("OperationID") == args.GetElementAsString("InputOperationID"))
                ?? throw new ArgumentException("Operation not allowed for BPID " + args.GetElementAsString("BPID"));

            var m = new Message("ProcessOperationResponse", correlation_id);
            var s = Success(m);
            var rows = s.GetElement("OutputTable").GetElement("Rows");
            var received = 0;

            if (args.HasElement("InputTable")) {
                var input = args.GetElement("InputTable").GetElement("Rows");
                received = input.NumValues;

                for (int i = 0; i < received; i++) {
                    var cells = input.GetValueAsElement(i).GetElement("Columns");
                    var row = rows.AppendElement().GetElement("Columns");

                    for (int j = 0; j < cells.NumValues; j++)
                        row.AppendElement().SetElement("Value", cells.GetValueAsElement(j).GetElementAsString("Value"));
                }
            } else if ((bool)operation.Attribute("RequiresTableInput")) {
                throw new ArgumentException((string)operation.Attribute("Name") + " requires an input table");
            } else {
                var row = rows.AppendElement().GetElement("Columns");

                foreach (var column in operation.Elements("column"))
                    row.AppendElement().SetElement("Value", column.Value);
            }

            s.SetElement("BatchStatus", "Batch " + args.GetElementAsString("InputBatchID") + ": " + received + " rows received");

            return m;
        }
    }
}
