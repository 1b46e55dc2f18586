// Stand-in for the maker's undo/redo library (UndoRedoFramework), which can't be had:
// commands whose steps the context records. prepare gives the data (null cancels),
// execute acts on it and gives the data to undo with (null: nothing to record),
// undo reverts and gives the data to redo with. ExecuteWithActionData skips prepare and canExecute.
using System;
using System.Windows.Input;
using UndoRedoFramework.Core;

namespace UndoRedoFramework
{
    public class UndoableDelegateCommand<TData, TUndo> : UndoableDelegateCommand<object, TData, TUndo>
    {
        public UndoableDelegateCommand(Func<TData> prepare, Func<TData, TUndo> execute, Func<bool> canExecute, Func<TUndo, TData> undo, string description, UndoRedoContext context, bool mergeable = false)
            : base(prepare == null ? null : new Func<object, TData>(parameter => prepare()), execute,
                   canExecute == null ? null : new Func<object, bool>(parameter => canExecute()), undo, description, context, mergeable)
        {
        }

        public bool CanExecute()
        {
            return CanExecute(null);
        }

        public void Execute()
        {
            Execute(null);
        }
    }

    public class UndoableDelegateCommand<TParam, TData, TUndo> : ICommand, IDisposable
    {
        private readonly Func<TParam, TData> prepare;
        private readonly Func<TData, TUndo> execute;
        private readonly Func<TParam, bool> canExecute;
        private readonly Func<TUndo, TData> undo;
        private readonly string description;
        private readonly UndoRedoContext context;
        private readonly bool mergeable;

        public UndoableDelegateCommand(Func<TParam, TData> prepare, Func<TData, TUndo> execute, Func<TParam, bool> canExecute, Func<TUndo, TData> undo, string description, UndoRedoContext context, bool mergeable = false)
        {
            this.prepare = prepare;
            this.execute = execute;
            this.canExecute = canExecute;
            this.undo = undo;
            this.description = description;
            this.context = context;
            this.mergeable = mergeable;
            context.Changed += OnContextChanged;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(TParam parameter)
        {
            if (!CanExecute(parameter))
                return;
            TData data = default(TData);
            if (prepare != null)
            {
                data = prepare(parameter);
                if (data == null)
                    return;
            }
            ExecuteWithActionData(data);
        }

        public void ExecuteWithActionData(TData data)
        {
            context.Run(new UndoableStep<TData, TUndo>(this, description, mergeable, execute, undo, data));
        }

        protected bool CanExecute(TParam parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute((TParam)parameter);
        }

        void ICommand.Execute(object parameter)
        {
            Execute((TParam)parameter);
        }

        public void Dispose()
        {
            context.Changed -= OnContextChanged;
        }

        private void OnContextChanged(object sender, EventArgs e)
        {
            RaiseCanExecuteChanged();
        }

        // Also called by the main window when WPF re-queries its commands (the selection a command depends on may have changed).
        public void RaiseCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
