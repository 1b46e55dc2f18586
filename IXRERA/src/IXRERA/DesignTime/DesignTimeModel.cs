/*
 * Holds a plain object graph in which projects own media bins and bins own media paths, with a
 * current project kept beside the list.
 */
using System.Collections.Generic;
using System.Windows;

namespace IXRERA.DesignTime
{
    public class DesignTimeModel
    {
        public DesignTimeModel()
        {
            Projects = new List<Project>();
        }

        public List<Project> Projects { get; set; }

        /// <summary>
        /// Starts null, and nothing here ties it to an entry in Projects.
        /// </summary>
        public Project CurrentProject { get; set; }
    }

    public class Project
    {
        public Project()
        {
            MediaBins = new List<MediaBin>();
        }


        public string name { get; set; }

        public List<MediaBin> MediaBins { get; set; }


        public bool TwoUpMode { get; set; }
        public GridLength TwoUpModeRowHeight { get; set; }
    }

    public class MediaBin
    {
        public MediaBin()
        {
            MediaSet = new List<Media>();
        }
        public string name { get; set; }

        public List<Media> MediaSet { get; set; }
        /// <summary>
        /// These display values are constants, the same for every bin whatever media it holds.
        /// </summary>
        public bool IsVideo { get { return true; } }
        /// <summary>
        /// Example: a bin with three entries shows "3 clips", and an empty one shows "0 clips".
        /// </summary>
        public string MediaCountText { get { return this.MediaSet.Count + " clips"; } }
        public string FrameRateText { get { return ("29.97 fps"); } }
        public string AudioSampleRateText { get { return ("44.1 kHz"); } }
        public int NumberOfAudioChannels { get { return 2; } }
    }
    public class Media
    {

        public string path { get; set; }
    }
}
