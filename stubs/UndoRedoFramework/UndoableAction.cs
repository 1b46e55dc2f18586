// Stand-in for the maker's undo/redo library (UndoRedoFramework), which can't be had:
// one recorded step, a command's execute/undo pair with the data to undo (and redo) it,
// plus the steps of the commands that ran inside its execute.
using System;
using System.Collections.Generic;
using UndoRedoFramework.ObjectModel;

namespace UndoRedoFramework.Core
{
    internal abstract class UndoableAction : IUndoableAction
    {
        private readonly string description;
        private readonly bool mergeable;

        protected UndoableAction(object command, string description, bool mergeable)
        {
            Command = command;
            this.description = description;
            this.mergeable = mergeable;
            Inner = new List<UndoableAction>();
        }

        internal object Command { get; private set; }

        // Steps of the commands run inside this one's execute, in the order they completed.
        internal List<UndoableAction> Inner { get; private set; }

        public string Description()
        {
            return description;
        }

        public bool CanMerge()
        {
            return mergeable;
        }

        // Runs the command's execute on the step's data; false when it gave nothing to undo.
        internal abstract bool Execute();

        // Runs the command's undo; false when it gave no data to redo with.
        internal abstract bool Undo();

        internal abstract string ActionID();
    }

    internal sealed class UndoableStep<TData, TUndo> : UndoableAction
    {
        private readonly Func<TData, TUndo> execute;
        private readonly Func<TUndo, TData> undo;
        private TData data;
        private TUndo undoData;

        internal UndoableStep(object command, string description, bool mergeable, Func<TData, TUndo> execute, Func<TUndo, TData> undo, TData data)
            : base(command, description, mergeable)
        {
            this.execute = execute;
            this.undo = undo;
            this.data = data;
        }

        internal override bool Execute()
        {
            undoData = execute(data);
            return undoData != null;
        }

        internal override bool Undo()
        {
            data = undo(undoData);
            return data != null;
        }

        internal override string ActionID()
        {
            var id = ((object)data as IActionDataID) ?? ((object)undoData as IActionDataID);
            return id == null ? null : id.ActionID();
        }
    }
}
