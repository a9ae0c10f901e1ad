using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace EvsaRex.EMRSBulkUpload.Tests {
    /// <summary>
    /// Takes what the connector hands back, as the view model does, and signals when the
    /// connector's background task has delivered a table or an error
    /// </summary>
    class RecordingProcessor : ITableDataProcessor {
        /// <summary>
        /// Set by ProcessTable or ReportError but not by RestoreFilters, so Wait returns once a
        /// table or an error has come. It is never reset, so one instance serves a single delivery.
        /// </summary>
        private readonly ManualResetEventSlim _done = new ManualResetEventSlim();

        public object[,] Table;
        public string TableName;
        public string BatchMessage;
        public object FilterData;
        public string Error;

        /// <summary>
        /// Reset to keep the connector writing the table until it is set again
        /// </summary>
        public readonly ManualResetEventSlim Writing = new ManualResetEventSlim(true);

        /// <summary>
        /// Blocks on Writing before recording anything, so while the test holds the gate the fields
        /// stay unset and the connector's task stays inside this call.
        /// </summary>
        public void ProcessTable(object[,] table_data, string table_name, string batch_msg) {
            Writing.Wait();
            Table = table_data;
            TableName = table_name;
            BatchMessage = batch_msg;
            _done.Set();
        }

        public void RestoreFilters(string table_name, object filter_data) {
            FilterData = filter_data;
        }

        public void ReportError(string message) {
            Error = message;
            _done.Set();
        }

        /// <summary>
        /// Fails the test instead of hanging when nothing arrives within ten seconds.
        /// </summary>
        public void Wait() {
            Assert.True(_done.Wait(TimeSpan.FromSeconds(10)), "the connector delivered nothing");
        }
    }

    /// <summary>
    /// Drives the connector as the view model does, on the stand-in service and its shipped
    /// catalogue
    /// </summary>
    public class ConnectorTests {
        private readonly RecordingProcessor _processor = new RecordingProcessor();

        /// <summary>
        /// Both steps must succeed before any operation can run; the tests rely on the ids the
        /// shipped catalogue gives BP1001.
        /// </summary>
        private EMRSBASConnector Connect() {
            var connector = new EMRSBASConnector(_processor);
            Assert.True(connector.GetBPIDs());
            Assert.True(connector.GetAllowedActivities("Book1.xlsx", "BP1001"));
            return connector;
        }

        [Fact]
        public void ConnectsAndListsBPIDs() {
            using var connector = Connect();

            Assert.Equal(new[] { "BP1001", "BP2002" }, connector.BPIDList);
        }

        [Fact]
        public void ConnectFailsWhenServiceIsUnavailable() {
            Environment.SetEnvironmentVariable("EMRSBULKSVC_CATALOGUE", "missing.xml");
            try {
                Assert.Throws<Exception>(() => new EMRSBASConnector(_processor));
            } finally {
                Environment.SetEnvironmentVariable("EMRSBULKSVC_CATALOGUE", null);
            }
        }

        [Fact]
        public void FetchesTheTreeAllowedForABpid() {
            using var connector = Connect();

            Assert.Equal(new[] { 1, 2 }, connector.CategoryList.Select(c => c.CategoryId));
            var activity = connector.GetCategoryById(1).GetActivityById(11);
            Assert.Equal("Security Master", activity.ActivityName);
            var upload = activity.GetOperationById(111);
            Assert.Equal(("Upload Securities", 100000, true, true),
                (upload.OperationName, upload.MaxRowsAllowed, upload.WarnBeforeOverwrite, upload.RequiresTableInput));
            Assert.False(activity.GetOperationById(112).RequiresTableInput);

            // On an error answer the placeholders stay, so the panel can select the error entry
            connector.CreateTransientCategories();
            Assert.False(connector.GetAllowedActivities("Book1.xlsx", "BP9999"));
            Assert.Equal("Error Loading Operations...", connector.GetCategoryById((int)TransientCatIndices.ERR_LOADING).CategoryName);
        }

        /// <summary>
        /// A spreadsheet's tables are 1-based; a zero-based block must go up the same way
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(0)]
        public void UploadsATableInChunksAndGetsItBackWhole(int lower_bound) {
            using var connector = Connect();
            // Eight rows by two columns, starting at lower_bound in both dimensions: a header row,
            // then seven data rows. With lower_bound 1, rows 2 to 8 hold T2 to T8 and the prices
            // 20 to 80.
            var table = (object[,])Array.CreateInstance(typeof(object), new[] { 8, 2 }, new[] { lower_bound, lower_bound });
            table[lower_bound, lower_bound] = "Ticker";
            table[lower_bound, lower_bound + 1] = "Price";
            for (int r = lower_bound + 1; r < lower_bound + 8; r++) {
                table[r, lower_bound] = "T" + r;
                table[r, lower_bound + 1] = r * 10;
            }
            var filter_data = new object();

            // The last argument is the chunk size. The object array pairs the table with its
            // filter data, in the shape the host's ReadFromLO returns them.
            Assert.True(connector.ProcessOperationInChunks("Book1.xlsx", 1, 11, 111, "BP1001", new object[] { table, filter_data }, 3));
            _processor.Wait();

            Assert.Equal(new[] { 8, 2 }, new[] { _processor.Table.GetLength(0), _processor.Table.GetLength(1) });
            for (int r = 0; r < 8; r++)
                for (int c = 0; c < 2; c++)
                    Assert.Equal(Convert.ToString(table[r + lower_bound, c + lower_bound]), _processor.Table[r, c]);
            Assert.StartsWith("OFC_EMRS_", _processor.TableName);
            Assert.Equal("Batch 1: 3 rows received", _processor.BatchMessage);
            // Same reference: the filter data comes back untouched.
            Assert.Same(filter_data, _processor.FilterData);
        }

        [Fact]
        public void RunsAnOperationWithoutATable() {
            using var connector = Connect();

            // Closing the gate holds the connector inside ProcessTable after the answer has come.
            _processor.Writing.Reset();
            Assert.True(connector.ProcessOperationInChunks("Book1.xlsx", 1, 11, 112, "BP1001", null, 3));

            // Until its answer is written, the operation is in flight and no other may start
            Assert.True(connector.IsRequestInFlight);
            _processor.Writing.Set();
            _processor.Wait();

            Assert.Equal(new object[,] { { "Ticker", "Name", "Currency" } }, _processor.Table);
            Assert.Null(_processor.FilterData);
            // The flag may still be set just after Wait returns, so the test polls instead of
            // asserting at once.
            Assert.True(SpinWait.SpinUntil(() => !connector.IsRequestInFlight, TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void AnErrorAnswerIsReportedAndWritesNoTable() {
            using var connector = Connect();

            Assert.True(connector.ProcessOperationInChunks("Book1.xlsx", 1, 11, 111, "BP1001", null, 3));
            _processor.Wait();

            Assert.Equal("Upload Securities requires an input table", _processor.Error);
            // Only ReportError signalled; ProcessTable was never called.
            Assert.Null(_processor.Table);
        }
    }
}
