using System;
using System.Collections.Generic;
using System.Windows;
using EvsaRex.EMRSBulkUpload;

namespace UpsHost {
    /// <summary>
    /// Does the host's part: once the application runs, puts the panel into a window and activates
    /// it with the workbook name (the first argument) whenever the window gets the focus. The
    /// macros the panel runs go to the console.
    /// </summary>
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            var app = new Application();

            app.Startup += (s, e) => {
                var panel = (EMRSMainWindow)EMRSMainWindow.CreateRootElement(null);
                var window = new Window { Title = "EMRS bulk upload", Content = panel, Width = 360, SizeToContent = SizeToContent.Height };
                var workbook = new Dictionary<string, string> { ["workbookname"] = args.Length > 0 ? args[0] : "Book1.xlsx" };

                // As the host does each time the panel is brought back into focus
                window.Activated += (o, a) => panel.OnActivateRequested(null, workbook);
                window.Show();
            };

            app.Run();
        }
    }
}
