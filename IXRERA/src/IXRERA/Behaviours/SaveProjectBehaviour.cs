using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using IXRERAViewModel;
using IXRERAViewModel.Messages;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace IXRERA.Behaviours
{
	/// <summary>
	/// Causes a Save File dialog to appear when the attached MenuItem is clicked.
	/// This dialog will handle save operations for the project.
	/// </summary>
	internal class SaveProjectBehaviour : Behavior<MenuItem>
	{
		protected override void OnAttached()
		{
			base.OnAttached();
			AssociatedObject.Click += AssociatedObject_Click;
			Messenger.Default.Register<SaveProjectMessage>(this, OnSaveFileMessage);
		}

		protected override void OnDetaching()
		{
			AssociatedObject.Click -= AssociatedObject_Click;
			Messenger.Default.Unregister<SaveProjectMessage>(this, OnSaveFileMessage);
			base.OnDetaching();
		}

		void AssociatedObject_Click(object sender, RoutedEventArgs e)
		{
			// The menu item's DataContext is expected to be the IXRERAViewModelRoot, and its current
			// project is the one saved.
			IXRERAViewModelRoot model = AssociatedObject.DataContext as IXRERAViewModelRoot;
			SaveFile(model.CurrentProject);
		}

		void OnSaveFileMessage(SaveProjectMessage msg)
		{
			SaveFile(msg.Content);
		}

		/// <summary>
		/// Shared by the menu click and SaveProjectMessage, so both paths show the same dialog.
		/// </summary>
		public static void SaveFile(ProjectItemModel project)
		{
			// Without a current project there is nothing to save.
			if (project == null)
				return;

			var sfd = new SaveFileDialog();
			sfd.Filter = "PE3 Project (*.pe3)|*.pe3|All files (*.*)|*.*";

			if (project != null && project.DefaultProjectSaveDirectory != null)
			{
				sfd.InitialDirectory = project.DefaultProjectSaveDirectory;
			}

			// Suggests the project name as the file name.
			sfd.FileName = project.Name;
			
			// Cancel yields false, so only true leads to a save.
			bool? result = sfd.ShowDialog();

			if (result == true)
			{
				// Leaves without saving if the dialog returns an empty path even after OK.
				if (String.IsNullOrEmpty(sfd.FileName))
				{
					return;
				}

				project.SaveAsFile(sfd.FileName);
			}
		}
	}
}
