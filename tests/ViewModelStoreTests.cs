/*
 * Tests the view-model stores that run without WPF: the recent-files menu, the persistent
 * preferences dictionary, the restore-session crumb file and the sync temp-folder choice. Each
 * test gets its own temp folder, and XDG_CONFIG_HOME is pointed at it so that user settings are
 * written there and restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXRERAViewModel;
using Xunit;

namespace Tests
{
    // The view models' stores that run without WPF: recent files, preferences, the restore-session crumb;
    // and the sync temp folder choice.
    public class ViewModelStoreTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "vmstore_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved so that Dispose can restore the process-wide variable for later tests.
        /// </summary>
        private readonly string oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public ViewModelStoreTests()
        {
            Directory.CreateDirectory(dir);
            // the user settings (where the recent files are kept) go to this test's folder
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfigHome);
            Directory.Delete(dir, true);
        }

        private string MakeFile(string name)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "project");
            return path;
        }

        private static string[] Entries(MRUViewModel mru)
        {
            // Leaves only file entries, dropping separators and the trailing "Clear Menu" item.
            return mru.Items.Where(i => !i.IsSeparator && i.FullPath != "Clear Menu").Select(i => i.FullPath).ToArray();
        }

        [Fact]
        public void RecentFilesAreKeptNewestFirstWithinTheLimitAndAcrossRuns()
        {
            string a = MakeFile("a.pe3"), b = MakeFile("b.pe3"), c = MakeFile("c.pe3");
            // Limit 2. Trace: a gives [a]; b gives [b, a]; a again moves to the front, [a, b]; c
            // gives [c, a] and b falls off.
            MRUViewModel mru = new MRUViewModel(2);
            mru.AddPath(a);
            mru.AddPath(b);
            mru.AddPath(a);
            mru.AddPath(c);

            Assert.Equal(new[] { c, a }, Entries(mru));
            Assert.Equal("Clear Menu", mru.Items.Last().FullPath);

            // the next run reads them back and drops the files that are gone
            File.Delete(c);
            // A new instance reads the persisted list, and the deleted c is skipped on load.
            Assert.Equal(new[] { a }, Entries(new MRUViewModel(2)));

            mru.ClearItems();
            // ClearItems empties the persisted list too, not just this instance.
            Assert.Empty(Entries(new MRUViewModel(2)));
        }

        [Fact]
        public void PreferencesPersistAndAnswerOnlyForTheStoredType()
        {
            string path = Path.Combine(dir, "prefs.dat");
            PersistentDictionary prefs = new PersistentDictionary(path);
            prefs.SetValueForKey(new BoolAsObject(true), "HideWelcome");
            prefs.SetValueForKey("/media/temp", "SyncTempRoot");

            PersistentDictionary reopened = new PersistentDictionary(path);
            Assert.True(reopened.GetValueForKey<BoolAsObject>("HideWelcome").Value);
            Assert.Equal("/media/temp", reopened.GetValueForKey<string>("SyncTempRoot"));
            // Asking for a type other than the stored one gives null instead of throwing.
            Assert.Null(reopened.GetValueForKey<BoolAsObject>("SyncTempRoot"));

            // Storing null removes the key, and the removal persists to a new reader.
            reopened.SetValueForKey<string>(null, "SyncTempRoot");
            Assert.Null(new PersistentDictionary(path).GetValueForKey<string>("SyncTempRoot"));
        }

        [Fact]
        public void RestoreSessionCrumbTellsOfAnUncleanExit()
        {
            using (IXRERA.BreadCrumbFile crumb = new IXRERA.BreadCrumbFile())
            {
                crumb.Dispose();
                bool restoreOffered = false;
                crumb.DropBreadCrumb(new[] { "Untitled 1" }, () => restoreOffered = true);
                // No earlier crumb exists, so the first drop offers no restore.
                Assert.False(restoreOffered);

                // a second start finds the crumb of the first one and offers to restore its session
                crumb.DropBreadCrumb(new[] { "other" }, () => restoreOffered = true);
                Assert.True(restoreOffered);
                // The crumb read back holds the first session's names, not those of the second
                // drop.
                Assert.Equal(new[] { "Untitled 1" }, (string[])crumb.GetBreadCrumb());
            }
        }

        [Fact]
        public void SyncTempFolderChoiceTellsOfTheMediaFoldersOptionWhenThePathOptionIsSet()
        {
            var data = new IXRERAViewModel.Messages.SyncTempFolderSelectionData();
            var changed = new List<string>();
            data.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // The two choices exclude each other: setting the path option must clear the
            // media-folders option and raise PropertyChanged for it.
            data.UseSelectedPath = true;

            Assert.False(data.UseMediaFolders);
            Assert.Contains("UseMediaFolders", changed);
        }
    }
}
