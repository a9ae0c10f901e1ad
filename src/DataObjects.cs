/*
 * Holds the three-level tree read from service responses: each Category owns Activities, each
 * Activity owns Operations, and the lookup methods search one level down by id.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace EvsaRex.EMRSBulkUpload {
    public class Activity {
        public int ActivityId { get; set; }
        public string ActivityName { get; set; }
        public ObservableCollection<Operation> OperationList { get; set; }

        public Activity(int id, string name) {
            OperationList = new ObservableCollection<Operation>();
            ActivityId = id;
            ActivityName = name;
        }

        public Operation GetOperationById(int id) {
            // First throws InvalidOperationException when no operation has the id. With duplicate
            // ids, the earliest one added wins.
            return OperationList.First((op) => op.OperationId == id);
        }
    }


    public class Category {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public ObservableCollection<Activity> ActivityList { get; set; }

        public Category(int id, string name) {
            ActivityList = new ObservableCollection<Activity>();
            CategoryId = id;
            CategoryName = name;
        }

        public Activity GetActivityById(int id) {
            // Same rule as GetOperationById: a missing id throws rather than returning null.
            return ActivityList.First((ac) => (ac.ActivityId == id));
        }
    }

    public class Operation {
        public int OperationId { get; set; }
        public string OperationName { get; set; }

        /// <summary>
        /// These three settings stay 0 or false unless set, as the connector does when it parses an
        /// operation.
        /// </summary>
        public int MaxRowsAllowed { get; set; }
        public bool WarnBeforeOverwrite { get; set; }
        public bool RequiresTableInput { get; set; }

        public Operation(int id, string name) {
            OperationId = id;
            OperationName = name;
        }
    }
}
