/*
 * Carries a request to pick a directory. The title is the message content, alongside a starting
 * directory and an optional callback that takes the chosen path and an object.
 */
using GalaSoft.MvvmLight.Messaging;
using System;

namespace IXRERAViewModel.Messages
{
    public class BrowseDirectoryMessage : GenericMessage<string>
    {
        /// <summary>
        /// Callback and Context may both be null, which is exactly what the shorter constructor
        /// passes.
        /// </summary>
        public BrowseDirectoryMessage(string title, string rootDirectory, Action<string, object> callback, object context)
            : base(title)
        {
            this.Title = title;
            this.RootDirectory = rootDirectory;
            this.Callback = callback;
            this.Context = context;
        }

        // the receiver answers at once through SelectedDirectory
        public BrowseDirectoryMessage(string title, string rootDirectory)
            : this(title, rootDirectory, null, null)
        {
        }

        public string Title { get; set; }
        public string RootDirectory { get; set; }
        public string SelectedDirectory { get; set; }
        public Action<string, object> Callback { get; set; }
        public object Context { get; set; }
    }
}
