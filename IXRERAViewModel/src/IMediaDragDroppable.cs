using System;

namespace IXRERAViewModel
{
    // An item that can be dragged and dropped in the media lists.
    public interface IMediaDragDroppable
    {
        Type DragDataType { get; }
        Type DropDataType { get; }
        bool CanDragDrop { get; }
    }
}
