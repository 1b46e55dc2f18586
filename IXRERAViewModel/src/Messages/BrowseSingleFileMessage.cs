/*
 * Carries a request for a single-file open or save dialog. The title is the content, alongside a
 * starting directory, a filter and the dialog type, plus a callback taking the chosen path and a
 * context object.
 */
using System;
using GalaSoft.MvvmLight.Messaging;

namespace IXRERAViewModel.Messages
{
    public class BrowseSingleFileMessage : GenericMessage<string>
    {
        public enum FileDialogType
        {
            /// <summary>
            /// Numbering starts at 1, so Save is 2, and the enum's default value 0 matches neither
            /// member.
            /// </summary>
            Open = 1,
            Save
        }

        public BrowseSingleFileMessage(string title, string rootDirectory, string filter, FileDialogType dialogType, object context, Action<string, object> callback)
            : base(title)
        {
            this.Title = title;
            this.RootDirectory = rootDirectory;
            this.Filter = filter;
            this.Callback = callback;
            this.Context = context;
            this.DialogType = dialogType;
        }

        public string Title { get; set; }
        public string RootDirectory { get; set; }
        public string Filter { get; set; }
        public Action<string, object> Callback { get; set; }
        public object Context { get; set; }
        public FileDialogType DialogType { get; set; }
    }
}
