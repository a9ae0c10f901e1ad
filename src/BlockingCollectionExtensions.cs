using System.Collections.Concurrent;

namespace EvsaRex.EMRSBulkUpload {

    /// <summary>
    /// Extension methods for BlockingCollection
    /// </summary>
    public static class BlockingCollectionExtensions {

        /// <summary>
        /// Empty the contents of a blocking collection
        /// </summary>
        /// <typeparam name="T">It can be any type</typeparam>
        /// <param name="c">blocking collection who's contents to be emptied</param>
        public static void Empty<T>(this BlockingCollection<T> c) {
            // A null collection is ignored.
            if (c != null) {
                // Drains items with TryTake without completing the collection, so it can still
                // accept adds afterwards.
                while (c.Count > 0) {
                    T x;
                    c.TryTake(out x);
                }
            }
        }
    }
}
