/*
 * ICommand that passes Execute to a required delegate and CanExecute to an optional predicate. A
 * missing predicate makes the command always executable.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace BelmeTia
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute)
			: this(execute, null)
		{
		}
		
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
            {
                // A null action is rejected here, so Execute never has to check for it.
                throw new ArgumentNullException("execute");
            }
            _execute = execute;
            _canExecute = canExecute;
        }

        [DebuggerStepThrough]
		public bool CanExecute(object parameter)
		{
			return _canExecute == null || _canExecute(parameter);
		}

        /// <summary>
        /// Subscribes callers to CommandManager.RequerySuggested, so WPF re-queries CanExecute on
        /// its own after input changes; the class has no method that raises the event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
