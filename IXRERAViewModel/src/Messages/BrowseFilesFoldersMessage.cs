/*
 * Carries a request to pick files or folders. It holds the title as content, a starting directory
 * and allowed extensions. It also holds a callback taking the chosen paths and an object, plus an
 * optional selection check.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;

namespace IXRERAViewModel.Messages
{
    public class BrowseFilesFoldersMessage : GenericMessage<string>
    {
        public BrowseFilesFoldersMessage(string title, string rootDirectory, IEnumerable<string> extensions, object context, Action<List<string>, object> callback, Func<List<string>, bool> validateSelection = null)
            : base(title)
        {
            this.Title = title;
            this.RootDirectory = rootDirectory;
            this.AllowedExtensions = extensions;
            this.Callback = callback;
            this.Context = context;
            this.ValidateSelection = validateSelection;
        }

        public string Title { get; set; }
        public string RootDirectory { get; set; }
        public IEnumerable<string> AllowedExtensions { get; set; }
        public Action<List<string>, object> Callback { get; set; }
        public object Context { get; set; }
        /// <summary>
        /// A public field, not a property, and null when no validator is given; it maps a list of
        /// paths to a bool.
        /// </summary>
        public Func<List<string>, bool> ValidateSelection;
    }
}
