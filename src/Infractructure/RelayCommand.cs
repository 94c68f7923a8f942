/*
 * Adapts delegates to WPF's ICommand, casting the untyped command parameter to TParameter before
 * passing it on.
 */
using System;
using System.Windows.Input;
using System.Diagnostics;

namespace TormeRa.Infractructure
{
    public class RelayCommand<TParameter> : ICommand
    {
        #region Fields 

        protected readonly Action<TParameter> _execute;
        protected readonly Predicate<TParameter> _canExecute;

        #endregion 

        #region Constructors 

        public RelayCommand(Action<TParameter> execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// execute is required; without canExecute the command is always enabled.
        /// </summary>
        public RelayCommand(Action<TParameter> execute, Predicate<TParameter> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }

            _execute = execute;
            _canExecute = canExecute;
        }

        #endregion 

        #region ICommand Members 

        [DebuggerStepThrough]
        public virtual bool CanExecute(object parameter)
        {
            // The parameter is cast directly, so a value of another type throws instead of
            // disabling the command.
            return _canExecute == null || _canExecute((TParameter)parameter);
        }

        /// <summary>
        /// Handlers are forwarded to CommandManager.RequerySuggested, so WPF re-queries CanExecute
        /// on its own schedule, such as after input or focus changes.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public virtual void Execute(object parameter)
        {
            _execute((TParameter)parameter);
        }

        #endregion 
    }
}
