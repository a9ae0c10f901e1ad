/*
 * Checks three helpers on their own: how BoundsChecker splits a row range into chunks and when its
 * callbacks fire, how TransformTo2D lays out a ragged list as a rectangular array, and that
 * AutomationHelper passes a macro call to the host and hands its result back.
 */
using System;
using System.Collections.Generic;
using Bloomberg.Util.ServiceAdapters;
using Xunit;

namespace EvsaRex.EMRSBulkUpload.Tests {
    public class UtilsTests {
        /// <summary>
        /// Records every callback in order as text, such as "start 1 first", a row number or "end 8
        /// last", so one string shows the whole sequence.
        /// </summary>
        private static string Chunks(BoundsChecker checker) {
            var events = new List<string>();
            checker.RegisterOnStartChunkNotification((r, first) => events.Add("start " + r + (first ? " first" : "")));
            checker.RegisterActivity(r => events.Add(r.ToString()));
            checker.RegisterOnEndChunkNotification((r, last) => events.Add("end " + r + (last ? " last" : "")));

            checker.DoBoundedActivity();

            return string.Join(",", events);
        }

        [Fact]
        public void BoundsCheckerSplitsRowsIntoChunks() {
            // Chunk size 3 over rows 1 to 8 gives the chunks 1-3, 4-6 and 7-8. The short last
            // chunk holds 2 rows, as RowsInChunk(8) shows.
            var checker = new BoundsChecker(3, 1, 8);

            Assert.Equal("start 1 first,1,2,3,end 3,start 4,4,5,6,end 6,start 7,7,8,end 8 last", Chunks(checker));
            Assert.Equal(3, checker.RowsInChunk(6));
            Assert.Equal(2, checker.RowsInChunk(8));

            // Bounds that start at another row: the chunk that ends at the last row is the last
            var from_zero = new BoundsChecker(3, 0, 7);

            Assert.Equal("start 0 first,0,1,2,end 2,start 3,3,4,5,end 5,start 6,6,7,end 7 last", Chunks(from_zero));
            Assert.Equal(3, from_zero.RowsInChunk(5));
            Assert.Equal(2, from_zero.RowsInChunk(7));
        }

        [Fact]
        public void TransformTo2DPadsShortRowsAndRejectsAnEmptyList() {
            // The second row is shorter, so its missing cell comes back null.
            var t = TransfomerUtils.TransformTo2D(new List<List<string>> { new List<string> { "a", "b" }, new List<string> { "c" } });

            Assert.Equal(new object[,] { { "a", "b" }, { "c", null } }, t);
            Assert.Throws<ArgumentException>(() => TransfomerUtils.TransformTo2D(new List<List<string>>()));
        }

        class RecordingHost : IOfficeHost {
            public string Macro;
            public object[] Parameters;

            /// <summary>
            /// Returns a fixed value so the test can see that the helper passes the host's result
            /// back.
            /// </summary>
            public object RunMacro(string macro, object[] parameters) {
                Macro = macro;
                Parameters = parameters;
                return "result";
            }

            public void Deactivate(bool activate_office) {
            }
        }

        [Fact]
        public void AutomationHelperForwardsMacrosToTheHost() {
            // A null host is refused when the helper is constructed.
            Assert.Throws<ArgumentNullException>(() => new AutomationHelper(null));

            var host = new RecordingHost();
            Assert.Equal("result", new AutomationHelper(host).DoExecuteMacro("Module.Macro", 1, "two"));
            Assert.Equal("Module.Macro", host.Macro);
            Assert.Equal(new object[] { 1, "two" }, host.Parameters);
        }
    }
}
