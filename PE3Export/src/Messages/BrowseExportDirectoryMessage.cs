/*
 * Message carrying a folder-browse request: a title, which is also the base message payload, a
 * starting root directory, a callback taking a string and an object, and a caller-supplied context
 * object.
 */
using System;
using GalaSoft.MvvmLight.Messaging;

namespace PE3Export.Messages
{
    public class BrowseExportDirectoryMessage : GenericMessage<string>
	{
        public BrowseExportDirectoryMessage(string title, string rootDirectory, Action<string, object> callback, object context)
            : base(title)
		{
			this.Title = title;
            this.RootDirectory = rootDirectory;
            this.Callback = callback;
            this.Context = context;
		}
		#region Properties

		public string Title
		{
			get;
			set;
		}

        public string RootDirectory
        {
            get; 
            set;
        }

		/// <summary>
		/// The constructor never sets Directory, so it stays null until something assigns it.
		/// </summary>
		public string Directory
		{
			get;
			set;
		}

        public Action<string, object> Callback
        {
            get;
            set;
        }

        public object Context
        {
            get;
            set;
        }
		#endregion
	}
}
