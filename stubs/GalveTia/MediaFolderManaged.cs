// Stand-in for the maker's media-folder scanner library (GalveTia), which can't be had:
// walks the given folder (or the given files and folders), keeps the files whose extensions
// are in the list, and classifies each folder (see EnumMediaFolderType).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace GalveTia
{
    public class MediaFolderManaged
    {
        // Of the extensions a scan may be given, these are audio, the rest video
        // (asked only when a scan looks for both kinds).
        private static readonly string[] audioExtensions = { ".aac", ".ac3", ".aif", ".aiff", ".m4a", ".mp3", ".wav", ".wma" };

        // The program's sync-temp folders inside media folders ("<name>_synctemp", "<name>_synctemp_<date>").
        private const string cacheDirMark = "_synctemp";

        private readonly string path;
        private EnumMediaFolderType type;
        private readonly List<string> mediaFiles = new List<string>();
        private readonly List<MediaFolderManaged> folders = new List<MediaFolderManaged>();

        // Scans one folder.
        public MediaFolderManaged(string path, ReadOnlyCollection<string> extensions, EnumMediaFolderType folderType, bool onlyProbe)
            : this(new Scan(extensions, folderType, onlyProbe), path)
        {
        }

        // Scans the given files and folders, as the content of their common folder.
        public MediaFolderManaged(ReadOnlyCollection<string> paths, ReadOnlyCollection<string> extensions, EnumMediaFolderType folderType, bool onlyProbe)
        {
            var scan = new Scan(extensions, folderType, onlyProbe);
            path = CommonFolder(paths);
            Fill(scan, paths.Where(File.Exists), paths.Where(Directory.Exists), false);
        }

        private MediaFolderManaged(Scan scan, string dir)
        {
            path = dir;
            string[] files, dirs;
            try
            {
                files = Directory.GetFiles(dir);
                dirs = Directory.GetDirectories(dir);
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
            {
                files = dirs = new string[0];
            }
            if (scan.SkipCacheDirs)
                dirs = dirs.Where(d => Path.GetFileName(d).IndexOf(cacheDirMark, StringComparison.OrdinalIgnoreCase) < 0).ToArray();
            Fill(scan, files, dirs, true);
        }

        public bool IsEmpty()
        {
            return mediaFiles.Count == 0;
        }

        // The media files at any depth, folder by folder, each folder's files first.
        public List<string> mediaPaths()
        {
            return new List<string>(mediaFiles);
        }

        public string folderPath()
        {
            return path;
        }

        public EnumMediaFolderType folderType()
        {
            return type;
        }

        // The sub-folders (or the given folders) that hold media at any depth.
        public List<MediaFolderManaged> mediaFolders()
        {
            return new List<MediaFolderManaged>(folders);
        }

        private void Fill(Scan scan, IEnumerable<string> files, IEnumerable<string> dirs, bool isFolder)
        {
            bool video = false, audio = false, direct = false, hasSubFolders = false;
            foreach (var file in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                if (scan.Done)
                    break;
                var kind = scan.Kind(file);
                if (kind == null)
                    continue;
                mediaFiles.Add(file);
                scan.Found++;
                direct = true;
                if (kind == EnumMediaFolderType.kFolderIsAudioFile)
                    audio = true;
                else
                    video = true;
            }
            if (!isFolder)
            {
                if (video)
                    type |= EnumMediaFolderType.kFolderIsVideoFile;
                if (audio)
                    type |= EnumMediaFolderType.kFolderIsAudioFile;
            }
            foreach (var dir in dirs.OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                if (scan.Done)
                    break;
                hasSubFolders = true;
                var sub = new MediaFolderManaged(scan, dir);
                if (sub.IsEmpty())
                    continue;
                folders.Add(sub);
                mediaFiles.AddRange(sub.mediaFiles);
                video |= (sub.type & EnumMediaFolderType.kFolderIsVideoDir) != 0;
                audio |= (sub.type & EnumMediaFolderType.kFolderIsAudioDir) != 0;
            }
            if (isFolder)
            {
                if (video)
                    type |= EnumMediaFolderType.kFolderIsVideoDir;
                if (audio)
                    type |= EnumMediaFolderType.kFolderIsAudioDir;
                if (direct)
                    type |= EnumMediaFolderType.kFolderContainsMediaFiles;
            }
            if (hasSubFolders && !direct)
                type |= EnumMediaFolderType.kFolderHasOnlySubFolders;
            if (mediaFiles.Count == 0)
                type |= EnumMediaFolderType.kFolderHasNoMediaInDepth;
        }

        private static string CommonFolder(IEnumerable<string> paths)
        {
            string common = null;
            foreach (var p in paths)
            {
                var folder = Path.GetDirectoryName(Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (common == null)
                    common = folder;
                while (common != null && !IsInFolder(folder, common))
                    common = Path.GetDirectoryName(common);
            }
            return common;
        }

        private static bool IsInFolder(string folder, string parent)
        {
            if (folder == null)
                return false;
            return string.Equals(folder, parent, StringComparison.OrdinalIgnoreCase) ||
                   folder.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        // What one scan was asked for, and how far it got.
        private class Scan
        {
            private readonly ReadOnlyCollection<string> extensions;
            private readonly bool video, audio, onlyProbe;

            internal Scan(ReadOnlyCollection<string> extensions, EnumMediaFolderType asked, bool onlyProbe)
            {
                this.extensions = extensions;
                this.onlyProbe = onlyProbe;
                video = (asked & (EnumMediaFolderType.kFolderIsVideoDir | EnumMediaFolderType.kFolderIsVideoFile)) != 0;
                audio = (asked & (EnumMediaFolderType.kFolderIsAudioDir | EnumMediaFolderType.kFolderIsAudioFile)) != 0;
                SkipCacheDirs = (asked & EnumMediaFolderType.kFolderHasNoCacheDir) != 0;
            }

            internal bool SkipCacheDirs { get; private set; }

            internal int Found { get; set; }

            // A probe stops at the first media file.
            internal bool Done
            {
                get { return onlyProbe && Found > 0; }
            }

            // kFolderIsVideoFile or kFolderIsAudioFile for a media file, else null.
            internal EnumMediaFolderType? Kind(string file)
            {
                var ext = Path.GetExtension(file).ToLower();
                if (!extensions.Contains(ext))
                    return null;
                if (audio && (!video || audioExtensions.Contains(ext)))
                    return EnumMediaFolderType.kFolderIsAudioFile;
                if (video)
                    return EnumMediaFolderType.kFolderIsVideoFile;
                return null;
            }
        }
    }
}
