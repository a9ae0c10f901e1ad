using Bloomberg.Util.ServiceAdapters;
using EvsaRex.EMRSBulkUpload;

namespace EvsaRex.EMRSBulkUpload {
    /// <summary>
    /// Contextual information form our side that is passed to the service as an arbitrary construct
    /// that can be passed back as-is as a response
    /// </summary>
    public struct ProcOpContext {
        public bool IsLastChunk { get; set; }
        public bool IsFirstChunk { get; set; }
        public object FilterData { get; set; }
    }

    /// <summary>
    /// argument passed to the processop request
    /// </summary>
    public struct ProcOpRequestParams {
        public string FileName { get; set; }
        public int CategoryID { get; set; }
        public int ActivityID { get; set; }
        public int OperationID { get; set; }
        public string BPID { get; set; }

        public int BatchID { get; set; }
    }
}
