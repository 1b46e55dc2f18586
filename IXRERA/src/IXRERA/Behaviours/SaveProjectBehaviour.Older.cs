/*
 * Lets a menu item, or a SaveProjectMessage sent from anywhere, open a Save dialog for a project
 * and write it with SaveAsFile. A click saves the root view model's current project, and the
 * message saves the project it carries. Both paths go through the static SaveFile.
 */
using System;
using System.Windows.Interactivity;
using System.Windows.Controls;
using System.Windows;
using Microsoft.Win32;

using GalaSoft.MvvmLight.Messaging;

using IXRERAViewModel;
using IXRERAViewModel.Messages;

using IXRERA.UI;

namespace IXRERA.Behaviours
{
    class SaveProjectBehaviour : Behavior<MenuItem>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            this.AssociatedObject.Click += AssociatedObject_Click;
            // Registration is undone in OnDetaching so the default messenger stops calling a
            // detached behaviour.
            Messenger.Default.Register<SaveProjectMessage>(this, OnSaveFileMessage);
        }

        protected override void OnDetaching()
        {
            this.AssociatedObject.Click -= AssociatedObject_Click;
            Messenger.Default.Unregister<SaveProjectMessage>(this, OnSaveFileMessage);
            base.OnDetaching();
        }

        private void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            IXRERAViewModelRoot root = (this.AssociatedObject.DataContext as IXRERAViewModelRoot);
            SaveFile(root.CurrentProject);
        }

        private void OnSaveFileMessage(IXRERAViewModel.Messages.SaveProjectMessage msg)
        {
            SaveFile(msg.Content);
        }

        public static void SaveFile(ProjectItemModel project)
        {
            if (project == null)
                return;
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "PE3 Project (*.pe3)|*.pe3|All files (*.*)|*.*";
            ProjectItemModel project2 = project;
            // The dialog starts in the project's default save directory only when one is set.
            // Otherwise the dialog's own default is used.
            if (project2 != null && project2.DefaultProjectSaveDirectory != null)
            {
                dlg.InitialDirectory = project2.DefaultProjectSaveDirectory;
            }
            // The project name is offered as the file name.
            dlg.FileName = project.Name;
          Nullable<bool> result =    dlg.ShowDialog();
          if (result == true)
          {
              // OK with an empty file name saves nothing.
              if (string.IsNullOrEmpty(dlg.FileName))
              {
                  return;
              }
              project.SaveAsFile(dlg.FileName);
          }

        }
    }
    
}
