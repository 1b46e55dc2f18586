/*
 * Requests a new name, with the original name as content. NewName starts null, and the callback
 * receives the whole message so a handler can read NewName from it. Callback can only be set by
 * the constructor.
 */
using System;
using GalaSoft.MvvmLight.Messaging;

namespace IXRERAViewModel.Messages
{
    public class RenameMessage : GenericMessage<string>
    {
        public RenameMessage(string title, String originalName, Action<RenameMessage> callback)
            : base(originalName)
        {
            this.Title = title;
            this.OriginalName = originalName;
            this.NewName = null;
            this.Callback = callback;
        }

        public string Title { get; set; }
        public String OriginalName { get; set; }
        public String NewName { get; set; }
        public System.Action<RenameMessage> Callback { get; private set; }
    }
}
