/*
 * Drives the upload workflow through a single APIConnector session. GetBPIDs fills BPIDList,
 * GetAllowedActivities builds the category, activity and operation tree for a BPID and stores a
 * batch id, and ProcessOperationInChunks sends an operation, splitting any table into chunked
 * requests. Each request blocks in MakeRequest, whose loop calls the matching Process callback on
 * the caller's thread. Operation responses are only queued there; a background task drains the
 * queue, rebuilds the output table and hands it to the ITableDataProcessor. GetAllowedActivities
 * must run before any operation, because the batch id it stores goes into every operation request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Bloomberglp.Blpapi;
using NLog;

using Bloomberg.Util.ServiceAdapters;

namespace EvsaRex.EMRSBulkUpload {

    /*
    Current assumptions:

    1. Omission of certain scenarios where error responses might show up on the request in flight.
    2. No partial responses are expected from the service.!!!
    3. Not supporting multiple sessions.
    4. Category, Activity and Operation Ids need to b unique in context of their respective parent. They wont generally be an issue since all the
    collections are dynamic. However if there are scenarios where the keys are generated at the hard-coded side,
    it's key uniqueness needs to be enforced.

    */

    /// <summary>
    /// This is the intermediary component that talks to the API on behalf of the UI.
    /// </summary>
    public class EMRSBASConnector : IDisposable {
        /// <summary>
        /// Replaced by CreateTransientCategories, then cleared and refilled by each
        /// allowed-activities answer.
        /// </summary>
        public List<Category> CategoryList { get; private set; }
        /// <summary>
        /// Appended to by each successful BPID answer. Its first entry is the default BPID for
        /// GetAllowedActivities.
        /// </summary>
        public List<string> BPIDList { get; private set; }
        /// <summary>
        /// Empty until the first operation response, then a new prefix-plus-GUID name for each
        /// processing run.
        /// </summary>
        public string ActiveTable { get; private set; }

        public string TableIdPrefix { get; private set; }

        /// <summary>
        /// Set by the first operation response and cleared when the consumer task finishes. While
        /// it is set, further responses are only queued and the operation counts as in flight.
        /// </summary>
        bool _is_processing_table;

        /// <summary>
        /// Stays true after the last request returns, for as long as the background task is still
        /// draining queued responses.
        /// </summary>
        public bool IsRequestInFlight {
            get {
                return _api_connector.IsRequestInFlight || _is_processing_table;
            }
        }
        #region Private Fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created with the object. The constructor's Init call starts its session.
        /// </summary>
        private APIConnector _api_connector = new APIConnector();

        /// <summary>
        /// Parallel queue of events which become available for processing on separate thread.
        /// BlockingCollecton is guranteed to be thread-safe
        /// </summary>
        private BlockingCollection<Event> _event_collection = new BlockingCollection<Event>();

        /// <summary>
        /// 2D jagged list into which response table rows 
        /// from the service are loaded into
        /// </summary>
        private List<List<string>> _response_table = new List<List<string>>();
        
        /// <summary>
        /// BPID List service request string
        /// </summary>
        private string _bpids_req = "GetBPIDsList";

        /// <summary>
        /// Category, Activity and Operation List service request string
        /// </summary>
        private string _acts_for_bpid_req = "GetActivitiesAllowedForBpid";
        private string _acts_for_bpid_response = "GetActivitiesAllowedForBpidResponse";

        /// <summary>
        /// Operation initiation request string
        /// </summary>
        private string _process_op = "ProcessOperationWithCategory";

        /// <summary>
        /// Expected response element strings
        /// </summary>
        private string _bpids_response = "GetBPIDsListResponse";
        

        private string _act_response = "GetActivitiesAllowedResponse";
        private string _op_response = "ProcessOperationResponse";
        /// <summary>
        /// Checked for in both the allowed-activities and the operation responses as the error
        /// answer.
        /// </summary>
        private string _err_response = "AppReturnResponse";

        /// <summary>
        /// Zero until an allowed-activities answer sets it. It is copied into every operation
        /// request.
        /// </summary>
        private int _batch_id;

        /// <summary>
        /// Receives the rebuilt table, the filter restore call and any error message, all from the
        /// background task.
        /// </summary>
        private ITableDataProcessor _table_processor;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Connects to API and initializes connector to the service
        /// </summary>
        public EMRSBASConnector(ITableDataProcessor table_processor) {
            // Init starts the session and opens the service. Throwing here means no instance
            // exists without an open service.
            if (!_api_connector.Init())
                throw new Exception("Unable to initialize API communication");

            ActiveTable = string.Empty;
            TableIdPrefix = "OFC_EMRS_";

            BPIDList = new System.Collections.Generic.List<string>();

            CategoryList = new System.Collections.Generic.List<Category>();

            _table_processor = table_processor;
        }

        /// <summary>
        /// DisposeMe stops the session only when passed false, so finalization leaves it running
        /// and only Dispose stops it.
        /// </summary>
        ~EMRSBASConnector() {
            DisposeMe(true);
        }

        /// <summary>
        /// Builds two placeholder branches, one for loading and one for an error, each a single
        /// category, activity and operation. Because it replaces CategoryList, lookups see the
        /// placeholders until an allowed-activities answer clears them.
        /// </summary>
        public List<Category> CreateTransientCategories() {
            // The same two ids are reused at all three levels of the tree.
            var loading_id = (int)TransientCatIndices.LOADING;
            var err_loading_id = (int)TransientCatIndices.ERR_LOADING;
            
            var op_list = new List<Operation>() {
                    new Operation(loading_id, "Loading..."),
                    new Operation(err_loading_id, "Error Loading Operations...")
            };

            var act_list = new List<Activity>() {
                    new Activity(loading_id, "Loading..."),
                    new Activity(err_loading_id, "Error Loading Activities...")
                };

            // Index 0 is paired with the loading branch and index 1 with the error branch at every
            // level.
            act_list[0].OperationList.Add(op_list[0]);
            act_list[1].OperationList.Add(op_list[1]);

            var cat_list = new List<Category>() {
                    new Category(loading_id, "Loading..."),
                    new Category(err_loading_id, "Error Loading Operations...")
                };

            cat_list[0].ActivityList.Add(act_list[0]);
            cat_list[1].ActivityList.Add(act_list[1]);

            CategoryList = cat_list;

            return cat_list;
        }
        #endregion Public Constructors


        #region Public Methods
        /// <summary>
        /// Returns a Category object with the given id
        /// </summary>
        /// <param name="id">Category id</param>
        public Category GetCategoryById(int id) {
            // Find returns null when no category has the id.
            return CategoryList.Find((cat) => (cat.CategoryId == id));
        }

        /// <summary>
        /// Gets the list of BPIDs from the service
        /// </summary>
        public bool GetBPIDs() {
            Request req;

            bool success = false;

            // Failure statuses that MakeRequest turns into exceptions are logged here and yield
            // false. True needs the callback to see a BPID answer.
            try {
                req = _api_connector.GetRequest(_bpids_req);
                success = _api_connector.MakeRequest(req, ProcessBPIDsListResponse);
            } catch (Exception e) {
                _logger.Error(e.GetBaseException());
            }

            return success;
        }

        /// <summary>
        /// Gets the Categories, Activities and Operations allowed for a given BPID from the service
        /// </summary>
        public bool GetAllowedActivities(string file_name, string bpid = null) {
            Request req;

            bool success = false;

            // With no explicit BPID and none loaded, returns false without contacting the service.
            if (string.IsNullOrEmpty(bpid) && BPIDList.Count < 1)
                return success;

            try {
                req = _api_connector.GetRequest(_acts_for_bpid_req);
                var r = req.GetElement(_acts_for_bpid_req);

                r.SetElement("FileName", file_name);

                // Falls back to the first BPID loaded by GetBPIDs.
                r.SetElement("bpid", bpid ?? BPIDList[0]);

                success = _api_connector.MakeRequest(req, ProcessGetAllowedActivitiesResponse);
            } catch (Exception e) {
                _logger.Error(e.GetBaseException());
            }

            return success;
        }

        /// <summary>
        /// Builds a fresh request each time, carrying the same six fields. The top element is
        /// returned with the request so that callers can add an InputTable to it.
        /// </summary>
        private Tuple<Request, Element> MakeProcOpRequest(ProcOpRequestParams args) {
            Request req;
            Element r;

            req = _api_connector.GetRequest(_process_op);
            r = req.GetElement(_process_op);

            r.SetElement("CategoryID", args.CategoryID);
            r.SetElement("InputActivityID", args.ActivityID);
            r.SetElement("InputOperationID", args.OperationID);
            r.SetElement("BPID", args.BPID);
            r.SetElement("InputFileName", args.FileName);
            r.SetElement("InputBatchID", args.BatchID);

            return Tuple.Create(req, r);
        }

        /// <summary>
        /// td[0] is expected to be a 2D object array and td[1] filter data. The first table row is
        /// treated as a header and repeated at the start of every later chunk. True means every
        /// request was sent without an exception. Results arrive later through the background task.
        /// </summary>
        public bool ProcessOperationInChunks(
                                                string file_name,
                                                int category_id,
                                                int activity_id,
                                                int operation_id,
                                                string bpid,
                                                object[] td,
                                                int threshold) {
             _logger.Info("Using chunk size of {0} rows per batch", threshold);

            var proc_op_response = new ProcessEventResponse(Process_ProcessOperationResponse);

            var proc_op_args = new ProcOpRequestParams() {
                FileName = file_name,
                CategoryID = category_id,
                ActivityID = activity_id,
                OperationID = operation_id,
                BPID = bpid,
                BatchID = _batch_id
            };

            bool success = false;

            try {
                // Used as-is only when no table is given. The table path builds a new request for
                // every chunk.
                var proc_op_req = MakeProcOpRequest(proc_op_args);

                var op_ctx = new ProcOpContext();

                if (td != null) {
                    // If td[0] is not a 2D object array, the cast gives null and the next line
                    // throws. The catch below then returns false.
                    var table_data = td[0] as object[,];

                    // Bounds are read rather than assumed, so 1-based arrays such as worksheet
                    // ranges work.
                    var r_start_idx = table_data.GetLowerBound(0);
                    var c_start_idx = table_data.GetLowerBound(1);

                    var r_end_idx = table_data.GetUpperBound(0);
                    var c_end_idx = table_data.GetUpperBound(1);

                    var cols = c_end_idx - c_start_idx + 1;

                    var rows_total = r_end_idx - r_start_idx + 1;

                    _logger.Info("Total number of rows: {0}", rows_total);

                    // With 10 rows and a threshold of 10 this is false, and the single request
                    // goes out with MultiPart false.
                    var will_chunk = rows_total > threshold;

                    // Adds one row element holding a Columns list. Convert.ToString turns a null
                    // cell into an empty string.
                    System.Action<Element, int> row_appender = (e, r) => {
                        var col = e.AppendElement().GetElement("Columns");

                        for (int c = c_start_idx; c <= c_end_idx; c++)
                            col.AppendElement().SetElement("Value", Convert.ToString(table_data[r, c]));
                    };

                    // Chunks start where (row - first row) % threshold is 0. Rows 1 to 7 with a
                    // threshold of 3 give chunks 1-3, 4-6 and 7.
                    var rbc = new BoundsChecker(threshold, r_start_idx, r_end_idx);

                    Element el_table = null;
                    Element el_rows = null;

                    // el_table and el_rows are reassigned per chunk, so the activity callback
                    // always appends to the current chunk's request.
                    rbc.RegisterOnStartChunkNotification((r, is_first_chunk) => {
                        proc_op_req = MakeProcOpRequest(proc_op_args);

                        el_table = proc_op_req.Item2.GetElement("InputTable");
                        el_rows = el_table.GetElement("Rows");

                        el_table.SetElement("numCols", cols);

                        op_ctx.IsFirstChunk = is_first_chunk;
                        // Later chunks begin with a copy of the header row, taken from the first
                        // row of the table.
                        if (!is_first_chunk)
                            row_appender(el_rows, r_start_idx);

                        _logger.Info("Request: Chunk start row# = " +  r + "; IsFirstChunk = " + is_first_chunk);
                    });

                    rbc.RegisterOnEndChunkNotification((r, is_last_chunk) => {
                        // For the last chunk of rows 1 to 7 with a threshold of 3, ending at row
                        // 7, this gives 1, plus 1 for the header, so 2.
                        var r_cnt = rbc.RowsInChunk(r);
                        // The first chunk already contains its header. Later chunks add one for
                        // the repeated header. For example, threshold 3 and an end row of 6 from
                        // row 1 give 3 + 1 = 4 rows.
                        var n_rows = (r - r_start_idx < threshold) ? r_cnt : r_cnt + 1;

                        el_table.SetElement("numRows", n_rows);

                        // Every chunk carries the filter data. The consumer uses the context of
                        // the last message it reads.
                        op_ctx.FilterData = td[1];
                        op_ctx.IsLastChunk = is_last_chunk;
                        proc_op_req.Item2.SetElement("MultiPart", will_chunk);

                        _logger.Info("Request: Chunk End row# = " + r + "; IsLastChunk = " + is_last_chunk);

                        _logger.Info("Dispatched request...");
                        // Blocks until this chunk's response arrives, so chunks go out strictly in
                        // sequence. Passing the struct as an object boxes a copy, so each request
                        // keeps the flags set at send time. The return value is ignored. Failures
                        // reach the catch as exceptions thrown through DoBoundedActivity.
                        _api_connector.MakeRequest(proc_op_req.Item1, proc_op_response, op_ctx);
                    });

                    rbc.RegisterActivity(r => {
                        row_appender(el_rows, r);
                    });

                    rbc.DoBoundedActivity();
                } else {// No table data was provided, but still need to advise the service
                    // With no table, a single request is both the first and the last chunk, so the
                    // consumer ends after its response.
                    op_ctx.IsFirstChunk = op_ctx.IsLastChunk = true;
                    op_ctx.FilterData = null;

                    _logger.Info("Dispatched request with NO table...");
                    _api_connector.MakeRequest(proc_op_req.Item1, proc_op_response, op_ctx);
                }

                success = true;
            } catch (Exception e) {
                _logger.Error(e.GetBaseException());
            }

            return success;
        }
        #endregion Public Methods


        #region IDisposable

        /// <summary>
        /// Passes false, the value that makes DisposeMe stop the session.
        /// </summary>
        public void Dispose() {
            DisposeMe(false);
        }

        public void DisposeMe(bool disposing) {
            if (!disposing)
                _api_connector.DeInit();
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Stops at the first message holding the BPID answer, skipping any later messages and the
        /// error log. Otherwise it logs the text of the last unmatched message or of the exception.
        /// </summary>
        private void ProcessBPIDsListResponse(Event e, bool is_final, out bool success_response) {
            success_response = false;
            var s = string.Empty;

            try {
                foreach (Message m in e.GetMessages()) {
                    _logger.Debug(m);

                    if (m.HasElement(_bpids_response)) {
                        var b = m.GetElement(_bpids_response).GetElement("Success").GetElement("BPIDS");

                        for (int i = 0; i < b.NumValues; i++)
                            BPIDList.Add(b.GetValueAsString(i));

                        success_response = true;
                        return;
                    } else
                        s = m.ToString();
                }
            } catch (Exception ex) {
                s = ex.GetBaseException().ToString();
            }

            _logger.Error("ProcessBPIDsListResponse Error: " + s);
        }

        /// <summary>
        /// Starts true. Only an error element or an exception sets it false, so an event with
        /// neither counts as success.
        /// </summary>
        private void ProcessGetAllowedActivitiesResponse(Event e, bool is_final, out bool success_response) {
            success_response = true;

            try {
                foreach (Message m in e.GetMessages()) {
                    _logger.Debug(m);

                    if (m.HasElement(_acts_for_bpid_response)) {
                        // Cleared before parsing an answer, so an error answer leaves the
                        // placeholders in place. A failure partway through leaves only the
                        // categories read so far.
                        CategoryList.Clear();

                        var s = m.GetElement(_acts_for_bpid_response).GetElement("Success");

                        // Stored for every later operation request.
                        _batch_id = s.GetElementAsInt32("BatchID");

                        var cl = s.GetElement("CategoryList").GetElement("categories");

                        for (int i = 0; i < cl.NumValues; i++) {
                            var cat = cl.GetValueAsElement(i);

                            var category = new Category(
                                cat.GetElementAsInt32("id"),
                                cat.GetElementAsString("name"));

                            var alist = cat.GetElement("activities");

                            for (int j = 0; j < alist.NumValues; j++) {
                                var act = alist.GetValueAsElement(j);

                                var activity = new Activity(
                                    act.GetElementAsInt32("ActivityID"),
                                    act.GetElementAsString("Name"));

                                var oplist = act.GetElement("Operations");

                                for (int k = 0; k < oplist.NumValues; k++) {
                                    var operation = oplist.GetValueAsElement(k);

                                    // A missing element throws, and the catch below marks the
                                    // whole answer as failed.
                                    var operation_object = new Operation(
                                        operation.GetElementAsInt32("OperationID"),
                                        operation.GetElementAsString("Name")) {

                                        MaxRowsAllowed = operation.GetElementAsInt32("MaxRowsAllowed"),

                                        WarnBeforeOverwrite = operation.GetElementAsBool("WarnBeforeOverwrite"),

                                        RequiresTableInput = operation.GetElementAsBool("RequiresTableInput")
                                    };

                                    activity.OperationList.Add(operation_object);
                                }

                                category.ActivityList.Add(activity);
                            }
                            
                            CategoryList.Add(category);
                        }
                    } else if (m.HasElement(_err_response)) {
                        success_response = false;
                        _logger.Error("GetAllowedActivitiesForBPID: " + m);
                    }
                }
            } catch (Exception ex) {
                success_response = false;
                _logger.Error("ProcessGetAllowedActivitiesForBPIDResponse: " + ex.GetBaseException()?.ToString());
            }
        }

        /// <summary>
        /// Logs only when debug logging is enabled. The count covers the whole table accumulated so
        /// far, not just the latest chunk.
        /// </summary>
        private void DumpResponse() {
            if (_logger.IsEnabled(LogLevel.Debug)) {
                _logger.Debug("Rows in this chunk: " + _response_table.Count);

                foreach (var row in _response_table.AsEnumerable()) {
                    var sb = new StringBuilder();
                    foreach (var cell in row.AsEnumerable()) {
                        sb.Append(cell);
                        sb.Append("\t");
                    }
                    sb.AppendLine();

                    _logger.Debug(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Runs on the requesting thread inside MakeRequest and always reports success. The first
        /// response starts the consumer and names the table. Every event, the first included, is
        /// then queued.
        /// </summary>
        private void Process_ProcessOperationResponse(Event e, bool is_final, out bool success_response) {
            success_response = true;

            if (!_is_processing_table) {
                // Produce table name for this processing instance
                ActiveTable = TableIdPrefix + Guid.NewGuid().ToString();
                _is_processing_table = true;

                // Starts at most one consumer per run, because the flag stays set until its
                // finally block clears it.
                Task.Factory.StartNew(() => {
                    HandleProcessOperationResponse();
                });
            }

            // Event objects are referenced everywhere, hence no dispose!!
            _event_collection.Add(e);
        }
        
        /// <summary>
        /// Copies the rows from index from onward, reading each Columns cell's Value as a string.
        /// </summary>
        private static void AppendRow(List<List<string>> response_table, Element e, int from) {
            for (int i = from; i < e.NumValues; i++) {
                var col = e.GetValueAsElement(i).GetElement("Columns");

                var alist = new List<string>();

                for (int j = 0; j < col.NumValues; j++) {
                        var cell = col.GetValueAsElement(j);

                        alist.Add(cell.GetElementAsString("Value"));
                    }

                    response_table.Add(alist);
            }
        }

        /// <summary>
        /// Consumes queued events until it meets the null it queues itself after the last chunk.
        /// Each message's correlation object restores the chunk's context. Clean-up runs in
        /// finally, whatever the outcome.
        /// </summary>
        private void HandleProcessOperationResponse() {
            var err_msg = string.Empty;

            try {
                var batch_status = string.Empty;
                var op_ctx = new ProcOpContext();

                foreach (Event e in _event_collection.GetConsumingEnumerable()) {
                    // If null, indicates end of collection produced by producer
                    if (e == null)
                        break;

                    foreach (Message m in e.GetMessages()) {
                        _logger.Debug(m);

                        // The object is the boxed ProcOpContext passed with the request, so the
                        // flags describe the chunk this message answers.
                        if (m.CorrelationID.IsObject)
                            op_ctx = (ProcOpContext)m.CorrelationID.Object;

                        if (m.HasElement(_op_response)) {
                            var s = m.GetElement(_op_response).GetElement("Success");

                            var otable = s.GetElement("OutputTable").GetElement("Rows");
                            var op_table_cols = otable.GetValueAsElement(0).GetElement("Columns");

                            _logger.Info("Response: IsFirstChunk = " + op_ctx.IsFirstChunk + "; IsLastChunk = " + op_ctx.IsLastChunk + "; Rows in this chunk = " + otable.NumValues);

                            /* Skip the output table schema coming from the service 
                             * when parsing the chunked responses. 
                             * Schema always comes with the first chunk
                             */
                            int from = !op_ctx.IsFirstChunk ? 1 : 0;
                            AppendRow(_response_table, otable, from);

                            if (op_ctx.IsLastChunk) {
                                // Ends the enumeration on the next take. No more responses follow
                                // the last chunk.
                                _event_collection.Add(null);
                                batch_status = s.GetElementAsString("BatchStatus");
                            }

                            DumpResponse();
                        } else if (m.HasElement(_err_response)) {
                            err_msg = m.GetElement(_err_response).GetElementAsString("Message");
                            _logger.Error("ProcessOperation returned error response: " + m);

                            // Leaves the loop early. The finally block still clears the queue and
                            // the table, reports the message and resets the flag.
                            return;
                        }
                    }
                }

                // If there are cached filters then restore them
                if (op_ctx.FilterData != null) {
                    // Uses the filter data of the last message read, and runs before ProcessTable.
                    _table_processor.RestoreFilters(ActiveTable, op_ctx.FilterData);
                }

                // Throws when no rows were gathered. Rows shorter than the widest one are padded
                // with null.
                var t_2d = TransfomerUtils.TransformTo2D(_response_table);

                _table_processor.ProcessTable(t_2d, ActiveTable, batch_status);
            } catch (Exception e) {
                _logger.Error(e.GetBaseException());
            } finally {
                // Removes any events left over so that the next run starts with an empty queue and
                // table.
                _event_collection.Empty();
                _response_table.Clear();

                if (!string.IsNullOrEmpty(err_msg))
                    _table_processor.ReportError(err_msg);

                // Reset last, so IsRequestInFlight stays true until all clean-up and error
                // reporting are done.
                _is_processing_table = false;
            }
        }
        #endregion Private Methods
    }
}
