/*
 * Two ICommand adapters that run delegates; the untyped one passes the parameter through, and the
 * generic one converts it to T first. Both forward CanExecuteChanged to
 * CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own cues rather than on an
 * event the command raises.
 */
using System.Windows.Input;

namespace HtsClient.Helpers
{
    /// <summary>
    /// 위임 명령. 실행 가능 여부는 CommandManager.RequerySuggested 때 다시 묻는다
    /// (호출부는 CommandManager.InvalidateRequerySuggested로 갱신한다).
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// Without a predicate, the command is always executable.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => _execute(parameter);
    }

    /// <summary>형식 있는 위임 명령. null 인자는 null(기본값)로 넘긴다.</summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool>? _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke(Convert(parameter)) ?? true;

        public void Execute(object? parameter) => _execute(Convert(parameter));

        /// <summary>
        /// A parameter that is null or of another type becomes default(T), for example 0 for an int
        /// command, and is passed on without throwing an exception.
        /// </summary>
        private static T Convert(object? parameter) => parameter is T value ? value : default!;
    }
}
