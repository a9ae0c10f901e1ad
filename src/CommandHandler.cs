using System;
using System.Windows.Input;

namespace EvsaRex.EMRSBulkUpload {
    /// <summary>
    /// Contains attributes and method implementations neeed to create a generic 
    /// ICommand instance to be passed to UI elements as command path
    /// </summary>
    public class CommandHandler : ICommand {

        /// Action to be performed when command action is invoked
        /// <see cref="Execute(object)"/>
        private Action _action;

        /// <summary>
        /// Initializes an instance of the class.
        /// </summary>
        /// <param name="action">
        /// The action to be performed on excution of the command
        /// </param>
        public CommandHandler(Action action) {
            // The action is not null-checked. A null action only fails when Execute runs.
            _action = action;
        }

        /// <summary>
        /// Method that decides whether a command can be executed to not.
        /// In this case the command is always excutable, hence 
        /// always return true.
        /// To control the state ofthe below Execute method, use appropriate 
        /// logic here.
        /// </summary>
        /// <param name="parameter">
        /// Opaque parameter host to the command
        /// </param>
        /// <returns>true</returns>
        public bool CanExecute(object parameter) {
            // Always true, so bound controls are never disabled by this command.
            return true;
        }

        /// required for CanExecute method to work, but we dont have 
        /// a use case for that in an ICommand in this use case
        public event EventHandler CanExecuteChanged {
            // Subscriptions are ignored, and the command never raises a change in executability.
            add { }
            remove { }
        }

        /// <summary>
        /// Hosting method for controlling UI action
        /// </summary>
        public void Execute(object parameter) {
            // The parameter is ignored. Every invocation runs the same action.
            _action();
        }
    }
}
