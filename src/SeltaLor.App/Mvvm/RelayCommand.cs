/*
 * Synchronous WPF command wrappers, one without and one with a typed parameter. Both treat a
 * missing predicate as always enabled. Neither stores handlers: CanExecuteChanged subscriptions
 * are forwarded to CommandManager.RequerySuggested, so WPF re-polls CanExecute on its own requery
 * passes.
 */
using System;
using System.Windows.Input;

namespace SeltaLor.App.Mvvm
{
    /// <summary>Synchronous command; its state is re-queried through <see cref="CommandManager.RequerySuggested"/>.</summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// With no predicate this returns true without any call.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute == null || _canExecute();

        public void Execute(object? parameter) => _execute();
    }

    /// <summary>Command taking a parameter (a row, a document).</summary>
    public sealed class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool>? _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        // A parameter of another type (or null for a value type) counts as the default value.
        private static T Cast(object? parameter) => parameter is T t ? t : default!;

        /// <summary>
        /// The predicate receives the same cast value that Execute will receive: for
        /// RelayCommand&lt;int&gt; a string parameter "5" reaches both as 0.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute == null || _canExecute(Cast(parameter));

        /// <summary>
        /// No CanExecute check happens here; the delegate runs even when the predicate would
        /// refuse.
        /// </summary>
        public void Execute(object? parameter) => _execute(Cast(parameter));
    }
}
