// Stand-in for the maker's undo/redo library (UndoRedoFramework), which can't be had:
// the interfaces the view models name.
namespace UndoRedoFramework
{
    // Data of an action that may merge with the step before it (steps with one ID collapse).
    public interface IActionDataID
    {
        string ActionID();
    }
}

namespace UndoRedoFramework.ObjectModel
{
    public interface IUndoRedoContext
    {
    }

    // One recorded step, as handed to UndoRedoContext.OnUndoableActionCompleted.
    public interface IUndoableAction
    {
        string Description();
        bool CanMerge();
    }
}
