using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Utilities;
using NLog;
using Bloomberg.Util;
using Bloomberg.Util.ServiceAdapters;

namespace EvsaRex.EMRSBulkUpload
{
    /// <summary>
    /// Callbacks the connector uses to send results back to the sheet. This view model passes
    /// itself as the implementation when it creates the connector. Each method moves focus to the
    /// spreadsheet before it runs its macro.
    /// </summary>
    public interface ITableDataProcessor
    {
        /// <summary>
        /// table_data goes to the WriteToLO macro unchanged, along with the connector's table
        /// prefix.
        /// </summary>
        void ProcessTable(object[,] table_data, string table_name, string batch_msg);
        void RestoreFilters(string table_name, object filter_data);
        void ReportError(string message);
    }

    /// <summary>
    /// An Indices object for elements in the Categories list that represents former holders of a transient value.
    /// Since this is an integer value it is also used as the CategoryId ValueHolder
    /// </summary>
    public enum TransientCatIndices { LOADING = -1, ERR_LOADING = -2 }

    /// <summary>
    /// Callback function which represents the response object to be executed when an pass/fail event is found.
    /// This is executed asynchronously when ProcessEvent for the subscription returns one of these events.
    /// </summary>
    /// <param name="e">Event sent (PARTIAL_RESPONSE for pass and RESPONSE for fail)</param>
    /// <param name="is_final">Specifies whether the event sent signifies a final API response</param>
    /// <param name="success_response">Executes response object (usually Excel VBA code) based on the event sent, and returns the is_final param function wants</param>
    public delegate void ProcessEventResponse(Bloomberglp.Blpapi.Event e, bool is_final, out bool success_response);

    /// <summary>
    /// ViewModel class representing and binding UI element states and control commands (events)
    /// for the EMRSMainWindow GUI class
    /// </summary>
    public class EMRSViewModel : INotifyPropertyChanged, ITableDataProcessor
    {
        /// <summary>
        /// Cached dictionary of all compatible category/activities supported through this plugin.
        /// Mapped to user permission for the plugin
        /// </summary>
        private EMRSBASConnector _bas_connector = null;

        /// <summary>
        /// Binding member represting Category ID  for the Category drop-down menu
        /// </summary>
        private int _vm_category_id;
        /// <summary>
        /// Binding member represting Activity ID  for the Activity drop-down menu
        /// </summary>
        private int _vm_activity_id = 0;
        /// <summary>
        /// Binding member representing Operation ID  for the Operation drop-down menu
        /// </summary>
        private int _vm_operation_id = 0;

        /// <summary>
        /// Binding member represting BPID List drop-down menu
        /// </summary>
        private string _vm_bpid;

        /// <summary>
        /// Binding member representing Busy/not-busy status of the app to show Win Cursors
        /// </summary>
        private bool _is_not_busy = false;

        /// <summary>
        /// Binding member representing query status (whether data is available to show dropdown boxes)
        /// </summary>
        private bool _waiting_for_data = false;

        /// <summary>
        /// binding member representing visibility state for error text element
        /// </summary>
        private bool _show_err_text = false;

        /// <summary>
        /// binding member representing data retrieval status (used for error format coding)
        /// </summary>
        private bool _data_retr_status = false;

        /// <summary>
        /// Binding member containing BPIDs supported by this user. Can be extended for every BAS registered BPID
        /// </summary>
        public ObservableCollection<string> VM_BPIDList { get; set; }

        /// <summary>
        /// Binding member containing category names supported by this user
        /// </summary>
        public ObservableCollection<Category> VM_CategoryList { get; set; }

        /// <summary>
        /// Binding member containing activity names supported by the currently selected category
        /// </summary>
        public ObservableCollection<Activity> VM_ActivityList { get; set; }

        /// <summary>
        /// Binding member containing names of operations supported by the currently selected activity
        /// </summary>
        public ObservableCollection<Operation> VM_OperationList { get; set; }

        /// <summary>
        /// ICommand object binding member which assigns to the Execute Click event handler
        /// </summary>
        private ICommand _exec_click_command = null;

        /// <summary>
        /// ICommand object binding member which assigns to the Cancel Click event handler
        /// </summary>
        private ICommand _cancel_click_command = null;

        /// <summary>
        /// Defers work items to a background worker
        /// </summary>
        private readonly BackgroundWorker _worker = new BackgroundWorker();

        // default error text. This will be superseded by error codes specific to conditions
        private string _err_text = string.Empty;

        /// <summary>
        /// Executing workbook container (required to get notifications from Excel instance)
        /// </summary>
        private IOfficeHost _office_host;

        /// <summary>
        /// VBA macro module adhering to the namespace convention
        /// </summary>
        private const string VbaModule = "EMRS_TableRendering.";

        /// <summary>
        /// VBA macro for displaying a message box for a concurred process operation
        /// </summary>
        /// <remarks>
        /// Parameters: (MessageText As String, Optional IsError As Boolean)
        /// </remarks>
        private const string DisplayError = VbaModule + "DisplayError";

        /// <summary>
        /// VBA macro for extracting writeback data from an existing table
        /// </summary>
        /// <remarks>
        /// Function signature: (lo As ListObject, Optional prefix As String, Optional lvl As Integer = 1) As Variant
        /// </remarks>
        private const string ReadFromLO = VbaModule + "ReadFromLO";

        /// <summary>
        /// VBA macro to inject table data and set list-object (LO) filters (if any)
        /// </summary>
        /// <remarks>
        /// Function signature: (table_data As Variant, table_name As String, batch_message As String, table_prefix As String)
        /// </remarks>
        private const string WriteToLO = VbaModule + "WriteToLO";

        /// <summary>
        /// VBA macro to restore filters on existing tables based on filter data extracted
        /// </summary>
        /// <remarks>
        /// Function signature: (lo_target As Variant, filter_data As Variant)
        /// </remarks>
        private const string RestoreFiltersOnLO = VbaModule + "RestoreFiltersOnLO";

        /// <summary>
        /// VBA macro for cloning the existing worksheet to a new one (8 rows below the current selection)
        /// </summary>
        /// <remarks>
        /// Parameter: (activity_name As String)
        /// </remarks>
        private const string CreateNewSheetIfNeeded = VbaModule + "CreateNewSheetIfNeeded";

        /// <summary>
        /// Level argument passed to the ReadFromLO macro
        /// </summary>
        private const int ReadFromLO_RetCount = 2;

        /// <summary>
        /// Disables restoring filters after writing back table data. Same value as in the .NET code
        /// </summary>
        private readonly bool _is_disabled_for_filter_restore;

        /// <summary>
        /// Instrumentation object for the class
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Threshold for the number of elements we allow when bulk uploading via EMRS. This is fetched from registry
        /// (default value = 50000). NOTE: Activity volume >= default is not guaranteed!
        /// </summary>
        private int _upload_chunk_size = 50000;

        /// <summary>
        /// Classes containing capability to EMRSViewModel a MainWindow element
        /// </summary>
        /// <param name="xl">Excel object reference to be used as a parameter for EMRS template</param>
        public EMRSViewModel(IOfficeHost xl)
        {
            // set the error text to convey reason while applicaation is busy
            ErrorText = "Error: Service Unavailable!";
            // Every macro run and every hand-back of focus goes through this host. Below, the
            // registry value replaces the 50000 field default for the chunk size. The single
            // worker runs DoBasConnection and then PostBASConnection once, when LoadData starts
            // it. A second RunWorkerAsync while it is still busy throws InvalidOperationException.
            _office_host = xl;

            // Disallow reading old filter data if config file says so
            _is_disabled_for_filter_restore = ApiRegistrySettings.IsDisabledForRestoreFilterData.Value;

            // use value specified in the registry for upload threshold (this can be guaranteed only for discrete service/value-adding activities)
            _upload_chunk_size = ApiRegistrySettings.EMRSBulkUploadThreshold.Value;

            // This is executed in one-shot when the BAS key is set
            _worker.DoWork += DoBasConnection;

            // OPTIONAL: I don't see value in defining/executing callback after completion of work - but this is a single use Bg worker - so it's fine!
            _worker.RunWorkerCompleted += PostBASConnection;
        }

        /// <summary>
        /// Call back worker owner
        /// </summary>
        /// <param name="sender">The worker Thread</param>
        /// <param name="e">Result and progress-supported params passed during work start.

        /// Specifically, result is a tuple which has indication of success or failure
        private void EndFetchActivityAsync(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result is the (success, bpid) pair stored by FetchActivityAsync. Item2 is the BPID
            // this fetch ran for. If the user picked again while it ran, a later fetch follows
            // and this result is dropped.
            var wrk_res = e.Result as Tuple<bool, string>;
            if (wrk_res.Item2 != _vm_bpid)
                return;

            if (wrk_res.Item1)
            {
                // The collection is replaced rather than edited, and the property has no notifying
                // setter, so the explicit notification below is what makes the combo box rebind.
                VM_CategoryList = new ObservableCollection<Category>(_bas_connector.CategoryList);
                NotifyPropertyChanged(nameof(VM_CategoryList));
                _logger.Info("GetActivitiesallowed for bpid: " + wrk_res.Item2 + " was successful!");
            }
            else
            {
                // The negative marker goes through the VM_CategoryId setter. That setter raises
                // the change and rebuilds the activity and operation lists from the connector's
                // entry for this id.
                VM_CategoryId = (int)TransientCatIndices.ERR_LOADING;
                NotifyPropertyChanged(nameof(VM_CategoryId));
                _logger.Error("GetActivitiesallowed for bpid: " + wrk_res.Item2 + " failed!");
            }
        }

        /// <summary>
        /// Call back while processing response event (NOTE: this is purely informational!)
        /// </summary>
        /// <param name="sender">Sender of async event response</param>
        /// <param name="e">Parameters associated with ProcessEvent callback</param>
        private void ActivityProgressReporter(object sender, ProgressChangedEventArgs e)
        {
            // The worker reports progress and has not started yet, so the ReportProgress(0) call
            // in the VM_BPID setter runs this handler directly on the caller's thread. The
            // category box therefore shows the connector's transient entries while the fetch is
            // pending.
            VM_CategoryList = new ObservableCollection<Category>(_bas_connector.CreateTransientCategories());
            NotifyPropertyChanged(nameof(VM_CategoryList));
        }

        /// <summary>
        /// Work body
        /// </summary>
        /// <param name="sender">The owning background worker thread object</param>
        /// <param name="e">Arguments to the work process</param>
        /// <remarks>
        /// This method handlles only one type of messages: getting activities supported by a particular BPID
        /// </remarks>
        private void FetchActivityAsync(object sender, DoWorkEventArgs e)
        {
            bool success = false;
            string bpid = Convert.ToString(e.Argument);

            // This runs on a pool thread. ActiveWorkbook holds whatever OnActivateRequested last
            // stored. Fetches take turns on the connector, which holds one category list.
            lock (_bas_connector)
                success = _bas_connector.GetAllowedActivities(ActiveWorkbook, bpid);

            // NOTE: this is strictly not required. We can use e.Result to 
            // convey back to the main/calling function whatever it needs to know after
            // the worker thread method completes. HOWEVER: there are some corner cases
            // where these parameters are NULL during the duration of this callback.
            // So we explicitly cache it here
            e.Result = new Tuple<bool, string>(success, bpid);

            _logger.Debug("FetchActivityAsync status: " + success.ToString());
        }

        /// <summary>
        /// When library query processing is complete, post processing
        /// </summary>
        /// <param name="sender">Worker object causing async response</param>
        /// <param name="e">parameters to URS endpoint response</param>
        private void PostBASConnection(object sender, RunWorkerCompletedEventArgs e)
        {
            // Now we are ready to load UI componetns wtih the data we have
            WaitingForData = false;

            // Upon availability of data, show the BPID drow-dowb menu
            if ((e.Result is bool) && !(bool)e.Result)
            {
                // Result stays false when the connector already existed or when DoBasConnection
                // caught an exception. Only a bool false reaches this branch, so any other result,
                // including null, takes the success branch.
                ShowErrorText = true;
            }
            else
            {
                DataRetrievalStatus = true;
                // The connector exists here only if DoBasConnection created it.
                VM_BPIDList = new ObservableCollection<string>(_bas_connector.BPIDList);
                NotifyPropertyChanged(nameof(VM_BPIDList));
            }
        }

        /// <summary>
        /// This handler is spawned on worker thread start
        /// </summary>
        /// <param name="sender">Object raising the work request</param>
        /// <param name="e">Arguments related to work execution</param>
        private void DoBasConnection(object sender, DoWorkEventArgs e)
        {
            // indicate faiulre
            e.Result = false;
            // Exceptions are logged and not rethrown. RunWorkerCompleted therefore sees the preset
            // false result instead of e.Error, and the error text is shown.
            try
            {
                // A connector made earlier is kept, and in that case the result remains false.
                if (_bas_connector == null)
                {
                    // This is a long process which does BPIPE connection too
                    _bas_connector = new EMRSBASConnector(this);

                    // Convey back to the complete-work-handler whether the connect succeeded or not, and if failure, why?
                    e.Result = _bas_connector.GetBPIDs();
                }
            }
            catch (Exception exc)
            {
                _logger.Error(exc.GetBaseException());
            }
        }
        /// <summary>
        /// A fresh worker is made for each BPID choice, because a busy BackgroundWorker cannot be
        /// restarted. If the BPID changes quickly, the fetches run one after another. Each worker
        /// raises completion on the context captured when RunWorkerAsync is called.
        /// </summary>
        private BackgroundWorker CreateAsyncActivityFetcherWorker()
        {
            // Progress reporting must be on, or the ReportProgress call in the VM_BPID setter
            // throws InvalidOperationException.
            BackgroundWorker worker = new BackgroundWorker() { WorkerReportsProgress = true };
            // Add worker bee workflow hooks
            worker.DoWork += FetchActivityAsync;
            worker.ProgressChanged += ActivityProgressReporter;
            worker.RunWorkerCompleted += EndFetchActivityAsync;
            return worker;
        }

        #region Public Interface
        /// <summary>
        /// Load the data from BBAPI (and/or other persistent sources for now).
        /// This function needs to be called upon the SmartClient initialization step
        /// (preferably from the OnInitiliaze() call back) from the MainWindow class
        /// </summary>
        public void LoadData()
        {
            // IsNotBusy also sets the arrow cursor, and its binding enables the whole panel.
            // WaitingForData keeps the loading text visible until PostBASConnection clears it.
            IsNotBusy = true;
            DataRetrievalStatus = false;
            WaitingForData = true;
            ShowErrorText = false;

            // Open the bas connection and we'll initialize the BPID dropdown with a default value!
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Process the operation in a way it is supposed to transform the table by materializing the request
        /// </summary>
        public void ExecuteProcessOperation()
        {
            // Fake pessimism
            bool bool_call_deactivate = true;

            // This runs on a pool thread started by ExecuteClickCommand. Any early return or
            // exception leaves bool_call_deactivate true, so the finally block hands control back
            // to the host. Only a successful chunked upload keeps the panel active for another
            // operation.
            try
            {
                // check if there are any existing operations that are inflight
                if (_bas_connector.IsRequestInFlight)
                {
                    // Only one request may be in flight on the connector. This refusal also
                    // returns through the finally block, so focus goes back to the spreadsheet.
                    _office_host.RunMacro(DisplayError, new object[] { ("Only one operation can be executed at any time"), false });
                    return;
                }

                // Let's try to get a handle on the ActivityID of the currently selected category and activity
                Activity selAct = _bas_connector.GetCategoryById(_vm_category_id).GetActivityById(_vm_activity_id);

                // getthe opration handle through the Id
                Operation selOpr = selAct.GetOperationById(_vm_operation_id);
                
                // check if the operation warns before it performs the write
                if (selOpr.WarnBeforeOverwrite == true)
                {
                    // prepare for a possible new sheet by asking to confirm or create new sheet
                    _office_host.RunMacro(CreateNewSheetIfNeeded, new object[] { selAct.ActivityName });
                }

                // let's check if selected operation has a need for an input table
                object[] raw_table_data = null;
                // Only operations that need input read the active table, using ReadFromLO_RetCount
                // as the level argument. Otherwise raw_table_data stays null for the upload call.
                if (selOpr.RequiresTableInput == true)
                {
                    // We're using this for smoothing flush for an exec op. loop through the
                    // collection of Activity against the currently selected OperationId
                    var write_in_lo = _office_host.RunMacro(ReadFromLO, new object[] { _bas_connector.ActiveTable, _bas_connector.TableIdPrefix, ReadFromLO_RetCount });

                    // before we persist the data - we want to ensure that if the target activity requires intput,
                    // the sheet is formatted in a way that's consumeable by the macro
                    if (write_in_lo == null)
                    {
                        // A null from ReadFromLO means no table in the expected format was found.
                        // The operation stops before any upload.
                        _logger.Error("ActivityId: " + _vm_activity_id + "/OperationID: " + _vm_operation_id + " requires a valid table as input!");
                        return;
                    }
                    // The macro result is passed on as object[], and a non-null value of another
                    // type becomes null here.
                    raw_table_data = write_in_lo as object[];
                }


                // The registry threshold is passed as the chunk size. The selected ids and BPID
                // are read from the fields at this moment, so the values current when the task
                // runs are used.
                if (!_bas_connector.ProcessOperationInChunks(ActiveWorkbook, _vm_category_id, _vm_activity_id, _vm_operation_id, _vm_bpid, raw_table_data, _upload_chunk_size))
                {
                    // ReportError shows the message box with IsError true, and the finally block
                    // then hands focus back.
                    _logger.Error("ProcessOperation failed!");
                    ReportError("Request Failed");
                    return;
                }

                // Stay open for subsequent operations
                bool_call_deactivate = false;
            }
            catch (Exception exc)
            {
                // Nothing observes the task this runs on, so the failure is reported here
                _logger.Error(exc.GetBaseException());
                ReportError("Request Failed");
            }
            finally
            {
                if (bool_call_deactivate)
                    _office_host.Deactivate(true);
            }
        }
        #endregion

        #region Binding Members

        /// <summary>
        /// Binding object for the Press button in the EMRS Automation plugin
        /// </summary>
        public ICommand ExecuteClickCommand
        {
            get
            {
                // The command is built once and cached. The operation runs on a separate task so
                // the UI thread is not blocked during the upload. IsNotBusy is cleared right after
                // the task starts, which disables the panel and shows the wait cursor until
                // OnActivateRequested re-enables it.
                return _exec_click_command ?? (_exec_click_command = new CommandHandler(() =>
                {
                    // NOTE: Ready...Fire!
                    System.Threading.Tasks.Task.Factory.StartNew(() => ExecuteProcessOperation());

                    // allow busy state after spawning off the separate thread
                    IsNotBusy = false;
                }));
            }
        }

        /// <summary>
        /// Binding object for the Cancel button in the EMRS Automation plugin
        /// </summary>
        public ICommand CancelClickCommand
        {
            get
            {
                // Cancel only hands control back to the host. An operation that has already
                // started keeps running.
                return _cancel_click_command ?? (_cancel_click_command = new CommandHandler(() =>
                {
                    // If the user wants to cancel, hand control back to the host
                    _office_host.Deactivate(true);
                }));
            }
        }

        /// <summary>
        /// Executing workbook container (required to get notifications from Excel instance)
        /// </summary>
        public string ActiveWorkbook { set; get; }

        #endregion

        #region Public Path Bindings
        /// <summary>
        /// Binding element for CategoryId drop down box
        /// </summary>
        public int VM_CategoryId
        {
            get
            {
                return _vm_category_id;
            }
            set
            {
                // The guard stops the cascade below from running again when the binding writes
                // back the same value. The field is set before the lookup so the connector is
                // queried with the new id.
                if (_vm_category_id != value)
                {
                    // Cache the member
                    _vm_category_id = value;
                    NotifyPropertyChanged(nameof(VM_CategoryId));

                    // Since Category has changed, we need to REINITIALIZE the ActivityList!
                    VM_ActivityList = _bas_connector.GetCategoryById(_vm_category_id).ActivityList;

                    // Activity ids are unique only within their category, so the cached id is
                    // cleared first and the activity setter always rebuilds the operation list.
                    _vm_activity_id = int.MinValue;

                    // we need to select the first index across the whole family of listboxes
                    VM_ActivityId = VM_ActivityList[0].ActivityId;

                    // The list notifications come after the id cascade, so the operation list is
                    // already refreshed when the boxes rebind. VM_ActivityList[0] needs at least
                    // one activity, and an empty list throws ArgumentOutOfRangeException.
                    NotifyPropertyChanged(nameof(VM_ActivityList));
                    NotifyPropertyChanged(nameof(VM_ActivityId));
                }
            }
        }

        /// <summary>
        /// Binding element for ActivityId drop down box
        /// </summary>
        public int VM_ActivityId
        {
            get
            {
                return _vm_activity_id;
            }
            set
            {
                // The lookup below uses _vm_category_id, so the category must already be set.
                // VM_OperationList[0] needs at least one operation.
                if (_vm_activity_id != value)
                {
                    // Cache the member
                    _vm_activity_id = value;
                    NotifyPropertyChanged(nameof(VM_ActivityId));

                    // Since Activity has changed (under the current category), we need to REINITIALIZE the OperationList!
                    Activity vmAct = _bas_connector.GetCategoryById(_vm_category_id).GetActivityById(_vm_activity_id);
                     VM_OperationList = vmAct.OperationList;

                    // we need to select the first index across the whole family of listboxes
                    VM_OperationId = VM_OperationList[0].OperationId;

                    NotifyPropertyChanged(nameof(VM_OperationList));
                    NotifyPropertyChanged(nameof(VM_OperationId));
                }
            }
        }

        /// <summary>
        /// Binding element for OperationId drop down box
        /// </summary>
        public int VM_OperationId
        {
            get
            {
                return _vm_operation_id;
            }
            set
            {
                if (_vm_operation_id != value)
                {
                    // Cache the member
                    _vm_operation_id = value;
                    NotifyPropertyChanged(nameof(VM_OperationId));
                }
            }
        }

        /// <summary>
        /// Binding element for BPID drop-down box
        /// </summary>
        public string VM_BPID
        {
            get
            {
                return _vm_bpid;
            }
            set
            {
                // Each change starts a new fetch, and setting the same value does nothing.
                if (_vm_bpid != value)
                {
                    // create background worker and activate it in one-shot!
                    BackgroundWorker worker = CreateAsyncActivityFetcherWorker();

                    // Report progress before starting the worker thread
                    worker.ReportProgress(0);

                    // Finally start executing the worker
                    worker.RunWorkerAsync(value);

                    // The field is updated only after the worker has started. The worker received
                    // the value as its argument, so it never reads this field.
                    _vm_bpid = value;
                    NotifyPropertyChanged(nameof(VM_BPID));
                }
            }
        }

        #endregion

        #region UI Presentation controls and Binding

        /// <summary>
        /// Binding member representing Busy/not-busy status of the app to show Win Cursors
        /// </summary>
        public bool IsNotBusy
        {
            // Yeah, I prefer C# getters/setters over Java's GetX()/SetX()
            get
            {
                return _is_not_busy;
            }
            set
            {
                if (_is_not_busy != value)
                {
                    _is_not_busy = value;
                    NotifyPropertyChanged(nameof(IsNotBusy));
                }
                // The cursor is reapplied on every set, even when the value is unchanged.
                Mouse.OverrideCursor = _is_not_busy ? Cursors.Arrow : Cursors.Wait;
            }
        }

        /// <summary>
        /// Binding member representing query status (whether data is available to show dropdown boxes)
        /// </summary>
        public bool WaitingForData
        {
            // Yeah, I prefer C# getters/setters over Java's GetX()/SetX()
            get
            {
                return _waiting_for_data;
            }
            set
            {
                if (_waiting_for_data != value)
                {
                    _waiting_for_data = value;
                    NotifyPropertyChanged(nameof(WaitingForData));
                }
            }
        }

        /// <summary>
        /// binding member representing visibility state for error text element
        /// </summary>
        public bool ShowErrorText
        {
            // Yeah, I prefer C# getters/setters over Java's GetX()/SetX()
            get
            {
                return _show_err_text;
            }
            set
            {
                if (_show_err_text != value)
                {
                    _show_err_text = value;
                    NotifyPropertyChanged(nameof(ShowErrorText));
                }
            }
        }

        /// <summary>
        /// binding member representing data retrieval status (used for error format coding)
        /// </summary>
        public bool DataRetrievalStatus
        {
            // Yeah, I prefer C# getters/setters over Java's GetX()/SetX()
            get
            {
                return _data_retr_status;
            }
            set
            {
                if (_data_retr_status != value)
                {
                    _data_retr_status = value;
                    NotifyPropertyChanged(nameof(DataRetrievalStatus));
                }
            }
        }

        /// <summary>
        /// Binding member representing error text for no UPS situations and other general connectivity issues
        /// </summary>
        public string ErrorText
        {
            // Yeah, I prefer C# getters/setters over Java's GetX()/SetX()
            get
            {
                return _err_text;
            }
            set
            {
                if (_err_text != value)
                {
                    _err_text = value;
                    NotifyPropertyChanged(nameof(ErrorText));
                }
            }
        }
        #endregion

        #region NotifyProperty chage and event handler

        /// <summary>
        /// Primary notification for INotifyPropertyChanged interface
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies the UI of an underlying viewmodel change for a particular element
        /// </summary>
        /// <param name="propertyName">Name of the element to be notified about</param>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// The connector calls this with each result table. The spreadsheet gets focus before
        /// WriteToLO fills the formatted table, with the same prefix that ReadFromLO is given.
        /// </summary>
        public void ProcessTable(object[,] table_data, string table_name, string batch_msg)
        {
            // We are about to make changes - so let's switch to excel window
            _office_host.Deactivate(true);

            // Stuff the returned data in a formatted table!
            _office_host.RunMacro(WriteToLO, new object[] { table_data, table_name, batch_msg, _bas_connector.TableIdPrefix });
        }

        /// <summary>
        /// When the registry flag disables restoring, nothing happens at all, not even the focus
        /// switch.
        /// </summary>
        public void RestoreFilters(string table_name, object filter_data)
        {
            // This is optional, since this circumvents - only if that's required
            if (_is_disabled_for_filter_restore != true)
            {
                // We are about to make changes - so let's switch to excel window
                _office_host.Deactivate(true);

                // The argument order matches the macro signature (lo_target, filter_data).
                object[] para = { table_name, filter_data };
                _office_host.RunMacro(RestoreFiltersOnLO, para);
            }
        }

        /// <summary>
        /// IsError is true here, while the in-flight refusal in ExecuteProcessOperation passes
        /// false.
        /// </summary>
        public void ReportError(string message)
        {
            // We are about to make changes - so let's switch to excel window
            _office_host.Deactivate(true);
            _office_host.RunMacro(DisplayError, new object[] { message, true });
        }
    }
}
