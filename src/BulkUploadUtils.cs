using System;
using System.Collections.Generic;
using System.Linq;

namespace EvsaRex.EMRSBulkUpload {

    /// <summary>
    /// This class helps to quickly determine places in the data stream
    /// where start and end of the bounds occurs. 
    /// Two callbacks are invoked when start and end of the bounds occurs.
    /// </summary>
    public class BoundsChecker {
        /// <summary>
        /// Size of the chunk. Bounds will be created at every multiple of this value
        /// </summary>
        int _threshold;

        /// <summary>
        /// start bound
        /// </summary>
        int _start_bound;

        /// <summary>
        /// end bound
        /// </summary>
        int _end_bound;

        /// <summary>
        /// Function that implements how to identify if a row is the end
        /// of the current bound.
        /// </summary>
        Func<int, bool> _at_boundary;

        /// <summary>
        /// Action to be perfomed when start of a chunk is encountered
        /// </summary>
        Action<int, bool> _start_chunk_notification;

        /// <summary>
        /// Action to be performed on end of the chunk
        /// </summary>
        Action<int, bool> _end_chunk_notification;

        /// <summary>
        /// Action that is to be rin for every datapoint in the source
        /// </summary>
        Action<int> _do_activity;

        /// <summary>
        /// Row indices are inclusive. For start 1 and end 7 the count is 7. A threshold of zero
        /// would divide by zero in the boundary test.
        /// </summary>
        public BoundsChecker(int threshold, int bounds_start_idx, int bounds_end_idx) {
            _threshold = threshold;
            _start_bound = bounds_start_idx;
            _end_bound = bounds_end_idx;

            // A chunk begins at every threshold-th row from the start and ends past the last row.
            // For threshold 3 and rows 1 to 7, chunks start at rows 1, 4 and 7.
            _at_boundary = (row) => (row > _end_bound) || ((row - _start_bound) % _threshold == 0);
        }

        /// <summary>
        /// Does activity across start and end bounds of a chunk
        /// </summary>
        public void DoBoundedActivity() {
            // Callbacks must be registered first. Order per row is start notification, activity,
            // then end notification. With rows 1 to 7 and threshold 3, the chunks end at rows 3, 6
            // and 7.
            for (int i = _start_bound; i <= _end_bound;) {
                if (_at_boundary(i))
                    _start_chunk_notification(i, i == _start_bound);

                _do_activity(i);

                if (_at_boundary(i+=1))
                    _end_chunk_notification(i - 1, (i - 1) == _end_bound);
            }
        }

        /// <summary>
        /// Returns number of rows in this chunk. Useful for indiciating to the service
        /// that only this many rows will be there in the chunk.
        /// </summary>
        /// <param name="absolute_row_number">row number within the whole source</param>
        public int RowsInChunk(int absolute_row_number) {
            // The remainder of the row count up to this row by threshold, with 0 mapped to a full
            // chunk. With threshold 3 and rows from 1, row 6 gives 3 and row 7 gives 1.
            int mod = (absolute_row_number - _start_bound + 1) % _threshold;
            return ((mod == 0) ? _threshold : mod);
        }

        /// <summary>
        /// Register start chunk notification action
        /// </summary>
        public void RegisterOnStartChunkNotification(Action<int, bool> start_chunk) {
            _start_chunk_notification = start_chunk;
        }

        /// <summary>
        /// Register end chunk notification action
        /// </summary>
        public void RegisterOnEndChunkNotification(Action<int, bool> end_chunk) {
            _end_chunk_notification = end_chunk;
        }

        /// <summary>
        /// Register activity to be done for each datapoint
        /// </summary>
        public void RegisterActivity(Action<int> activity) {
            _do_activity = activity;
        }
    }

    /// <summary>
    /// Utility methods to do the required data transformation
    /// </summary>
    public class TransfomerUtils {

        /// <summary>
        /// This method helps to transform any jagged 2D list to the actual 2D array for which memory
        /// has been explicitly allocated assuming rectangular geometry. All the unallocated locations
        /// are left null.
        /// </summary>
        public static object[,] TransformTo2D<T>(List<List<T>> list) {
            // An empty list is rejected rather than producing a zero-size array.
            if (list.Count < 1)
                throw new ArgumentException("Cannot operate on empty list");

            int row_idx = 0;
            int col_idx = 0;
            // The width is the longest row. Shorter rows leave trailing cells null, so rows of
            // length 2 and 3 give a 2x3 array with one null.
            var t = new object[list.Count(), list.Max((row) => row.Count())];

            return list.Aggregate(t, (array_2d, row) => {
                // The column counter resets for each row, and the row counter advances after the
                // row is copied.
                col_idx = 0;
                row.ForEach(col => array_2d[row_idx, col_idx++] = col);
                row_idx++;
                return array_2d;
            });
        }
    }
}
