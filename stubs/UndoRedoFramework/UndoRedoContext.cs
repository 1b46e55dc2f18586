// Stand-in for the maker's undo/redo library (UndoRedoFramework), which can't be had:
// the per-project undo and redo history.
//  - A command run inside another one's execute joins that step; undo runs the outer
//    command's undo, then the inner steps' undos in reverse order. Redo runs the outer
//    command's execute again, which runs (and records into the step) the inner ones anew.
//  - Commands run while a step is being undone are not recorded.
//  - A step whose execute returns null is not recorded; a step whose undo returns null
//    cannot be redone.
//  - A mergeable step of the same command with the same ActionID as the last one
//    collapses into it (the last keeps the state from before both).
//  - ResetContext clears both histories, including the step running at the time.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using UndoRedoFramework.Core;
using UndoRedoFramework.ObjectModel;

namespace UndoRedoFramework
{
    public delegate void UndoableActionCompletedHandler(IUndoRedoContext sender, IUndoableAction action);

    public class UndoRedoContext : IUndoRedoContext, INotifyPropertyChanged
    {
        private readonly Stack<UndoableAction> undoStack = new Stack<UndoableAction>();
        private readonly Stack<UndoableAction> redoStack = new Stack<UndoableAction>();
        private List<UndoableAction> inner;   // where the steps of commands run now go; null at top level
        private bool undoing;
        private int resets;
        private bool dirty;

        public event PropertyChangedEventHandler PropertyChanged;

        // Once per step recorded at top level (not on undo or redo).
        public event UndoableActionCompletedHandler OnUndoableActionCompleted;

        internal event EventHandler Changed;

        public bool Dirty
        {
            get { return dirty; }
            set
            {
                if (dirty == value)
                    return;
                dirty = value;
                RaisePropertyChanged("Dirty");
            }
        }

        public bool CanUndo
        {
            get { return undoStack.Count > 0; }
        }

        public bool CanRedo
        {
            get { return redoStack.Count > 0; }
        }

        public string UndoDescription
        {
            get { return CanUndo ? "Undo " + undoStack.Peek().Description() : "Undo"; }
        }

        public string RedoDescription
        {
            get { return CanRedo ? "Redo " + redoStack.Peek().Description() : "Redo"; }
        }

        public void Undo()
        {
            if (!CanUndo)
                return;
            var step = undoStack.Pop();
            int resetsBefore = resets;
            bool wasUndoing = undoing;
            bool redoable;
            undoing = true;
            try
            {
                redoable = UndoStep(step);
            }
            finally
            {
                undoing = wasUndoing;
            }
            Dirty = true;
            if (redoable && resets == resetsBefore)
                redoStack.Push(step);
            OnHistoryChanged();
        }

        public void Redo()
        {
            if (!CanRedo)
                return;
            var step = redoStack.Pop();
            step.Inner.Clear();
            int resetsBefore = resets;
            bool done = ExecuteStep(step);
            Dirty = true;
            if (done && resets == resetsBefore)
                undoStack.Push(step);
            OnHistoryChanged();
        }

        public void ResetContext()
        {
            ResetContext(false);
        }

        // clearDirty: the project is saved as it is now.
        public void ResetContext(bool clearDirty)
        {
            undoStack.Clear();
            redoStack.Clear();
            resets++;
            if (clearDirty)
                Dirty = false;
            OnHistoryChanged();
        }

        internal void Run(UndoableAction step)
        {
            if (undoing)
            {
                step.Execute();
                return;
            }
            List<UndoableAction> outer = inner;
            int resetsBefore = resets;
            if (!ExecuteStep(step))
                return;
            Dirty = true;
            if (resets != resetsBefore)
                return;
            if (outer != null)
            {
                outer.Add(step);
                return;
            }
            redoStack.Clear();
            if (!MergesWithLast(step))
                undoStack.Push(step);
            OnHistoryChanged();
            var handler = OnUndoableActionCompleted;
            if (handler != null)
                handler(this, step);
        }

        private bool ExecuteStep(UndoableAction step)
        {
            List<UndoableAction> outer = inner;
            inner = step.Inner;
            try
            {
                return step.Execute();
            }
            finally
            {
                inner = outer;
            }
        }

        private static bool UndoStep(UndoableAction step)
        {
            bool redoable = step.Undo();
            for (int i = step.Inner.Count - 1; i >= 0; i--)
                UndoStep(step.Inner[i]);
            return redoable;
        }

        private bool MergesWithLast(UndoableAction step)
        {
            if (!step.CanMerge() || step.Inner.Count > 0 || undoStack.Count == 0)
                return false;
            var last = undoStack.Peek();
            if (last.Command != step.Command)
                return false;
            string id = step.ActionID();
            return id != null && id == last.ActionID();
        }

        private void OnHistoryChanged()
        {
            RaisePropertyChanged("UndoDescription");
            RaisePropertyChanged("RedoDescription");
            var handler = Changed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void RaisePropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
