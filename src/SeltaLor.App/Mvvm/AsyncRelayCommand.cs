/*
 * Wraps an asynchronous delegate as a WPF command. A null predicate means the command is always
 * enabled. Enablement is re-polled whenever CommandManager raises RequerySuggested.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SeltaLor.App.Mvvm
{
    /// <summary>Command running a task; its state is re-queried through <see cref="CommandManager.RequerySuggested"/>.</summary>
    public sealed class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool>? _canExecute;

        public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => _canExecute == null || _canExecute();

        /// <summary>
        /// async void returns to the caller at the task's first await; an exception from the task
        /// is raised on the captured context, not returned to the caller.
        /// </summary>
        public async void Execute(object? parameter) => await _execute();
    }
}
