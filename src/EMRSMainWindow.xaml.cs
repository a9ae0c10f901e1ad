using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Utilities;
using Bloomberg.Util;
using Bloomberg.Util.ServiceAdapters;

namespace EvsaRex.EMRSBulkUpload
{
    /// <summary>
    /// Interaction logic for EMRSMainWindow.xaml.
    /// The code-behind for the WPF UI
    /// </summary>
    public partial class EMRSMainWindow : UserControl, IUserInterfaceHostEventSink
    {
        /// <summary>
        /// Binding context
        /// </summary>
        private EMRSViewModel _main_window_vm = null;

        /// <summary>
        /// factory object wrapping execution context passaed from the parent UPS host (for UI element proxy)
        /// </summary>
        /// <param name="cookie">The passes in context to UPS EMRS endpoint (from the excel instance)</param>
        /// <returns>UIElement representation to mirror the EMRS UPS endpoint</returns>
        public static UIElement CreateRootElement(object cookie)
        {
            // Each call builds a separate control with its own view model and host adapter. The
            // adapter takes the SynchronizationContext current during construction, so call this
            // on the UI thread. LoadData is hooked to Loaded, which WPF raises again each time the
            // control is re-added to the visual tree.
            return new EMRSMainWindow(cookie);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sc_cookie">context passed in from the parent UPS host (for UI element proxy)</param>

        public EMRSMainWindow(object sc_cookie)
        {

            // make app settings config from UPS instead (can be set to empty string to instance self-resolution)
            AppSettingsWrapper.RedirectConfigFile(null);

            // The standard InitializeComponent method
            InitializeComponent();
            // Pass a correlator associated with this UserControl along with a sync context to the UPS host
            _main_window_vm = new EMRSViewModel(new SmartClientHostAdapter(sc_cookie, System.Threading.SynchronizationContext.Current, this));

            // Set the UserControl's DataContext to this viewmodel
            DataContext = _main_window_vm;

            // Use the Loaded event to establish which mode we are running
            Loaded += (o, e) => _main_window_vm.LoadData();
        }

        /// <summary>
        /// Member function callback used when the SmartClient object is first initialized
        /// </summary>
        /// <param name="args">Arguments containing information about the host environment and application state</param>
        public void OnInitialize(IDictionary<string, string> args)
        {
        }

        /// <summary>
        /// Member function callback used when the SmartClient object is brought into focus
        /// </summary>
        /// <param name="requestCorrelator">Datatype for request correlation identifier. Generally not used</param>
        /// <param name="args">Arguments contaning ActiveWorkbook/Worksheet/Selection information</param>
        public void OnActivateRequested(object requestCorrelator, IDictionary<string, string> args)
        {

            // Re-enable user input
            _main_window_vm.IsNotBusy = true;

            
            // Stash away the workbook name for subsequent use
            _main_window_vm.ActiveWorkbook = args["workbookname"];
        }

        /// <summary>
        /// Callback used when the SmartClient object has been de-activated (i.e. hidden)
        /// UPS typically does not call this since the plugin runs to completion (i.e. frees the object) when hidden
        /// </summary>
        /// <param name="args">Arguments containing hosting env state</param>
        public void OnDeactivateRequested(IDictionary<string, string> args)
        {
        }

        /// <summary>
        /// Callback used when the SmartClient object has been finalized and removed from the UPS host
        /// </summary>
        /// <param name="args">Arguments containing hosting env state</param>
        public void OnFinalize(IDictionary<string, string> args)
        {
        }

        /// <summary>
        /// Callback triggered as a result of 'exit to UP screen' command.
        /// </summary>
        /// <param name="requestCorrelator">Datatype for request correlation identifier. Generally not used</param>
        /// <param name="args">Arguments containing hosting env state</param>
        /// <returns>Returns a boolean indicating "handled"/"unhandled" state. Unhandled signifies exit is not allowed</returns>
        public bool OnApplicationCloseRequested(object requestCorrelator, IDictionary<string, string> args)
        {
            // This always reports the request as handled, so closing is never refused, even while
            // an operation started from the Execute button is still running on its task.
            return true;
        }

        /// <summary>
        /// Callback triggered when the Excel (Xl) instance has closed
        /// </summary>
        /// <param name="requestCorrelator"></param>
        /// <param name="args">Arguments containing hosting env state</param>
        public void OnRemoteCloseRequested(object requestCorrelator, IDictionary<string, string> args)
        {
        }

        /// <summary>
        /// Callback triggered when F1 help is requested for the SmartClient
        /// </summary>
        /// <param name="args">Arguments containing hosting env state</param>
        public void OnDisplayHelp(IDictionary<string, string> args)
        {
        }
    }
}
