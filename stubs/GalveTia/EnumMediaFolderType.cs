// Stand-in for the maker's media-folder scanner library (GalveTia), which can't be had.
// Asked of a scan: the kinds of media to look for (video, audio), skipping cache folders,
// and whether the scan is for a project (not a bin). Given back by folderType(): what a folder is.
using System;

namespace GalveTia
{
    [Flags]
    public enum EnumMediaFolderType
    {
        kFolderHasNoCacheDir = 1,          // asked: leave the sync-temp cache folders out
        kFolderIsVideoDir = 2,             // a folder with video files in depth (asked: look for video)
        kFolderIsVideoFile = 4,            // video files given directly (asked: look for video)
        kFolderIsAudioDir = 8,             // a folder with audio files in depth (asked: look for audio)
        kFolderIsAudioFile = 16,           // audio files given directly (asked: look for audio)
        kFolderIsProjectRoot = 32,         // asked: the scan is for a project (not a bin)
        kFolderContainsMediaFiles = 64,    // a folder with media files directly in it
        kFolderHasOnlySubFolders = 128,    // sub-folders and no media files directly in it
        kFolderHasNoMediaInDepth = 256,    // no media files at any depth
    }
}
