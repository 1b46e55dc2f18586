/*
 * Carries a request to pick several files. It holds the title as message content, a starting
 * directory, a filter string, and a callback taking the chosen paths with a context object.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;

namespace IXRERAViewModel.Messages
{
    public class BrowseMultiFilesMessage : GenericMessage<string>
    {
        public BrowseMultiFilesMessage(string title, string rootDirectory, string filter, object context, Action<List<string>, object> callback)
            : base(title)
        {
            this.Title = title;
            this.RootDirectory = rootDirectory;
            // Stored as given; nothing here parses or checks it.
            this.Filter = filter;
            this.Callback = callback;
            this.Context = context;
        }

        public string Title { get; set; }
        public string RootDirectory { get; set; }
        public string Filter { get; set; }
        public Action<List<string>, object> Callback { get; set; }
        public object Context { get; set; }
    }
}
