// Stand-in for the maker's spanned-clip library (camera recordings split over several files),
// which can't be had: it finds no spanning, so every media stays a single clip.
using System.Collections.Generic;

namespace SpannedClips
{
    public enum EnumSpannedType
    {
        None,
        Spanned
    }

    public enum EnumMediaSpanningScope
    {
        None
    }

    public enum EnumTrackType
    {
        AudioAndVideo,
        Audio,
        Video
    }

    public class SpannedClipManaged
    {
        public SpannedClipManaged(string path, EnumMediaSpanningScope scope)
        {
            Type = EnumSpannedType.None;
            Tracks = new List<List<string>>();
            TrackTypes = new List<EnumTrackType>();
        }

        public EnumSpannedType Type { get; private set; }

        public List<List<string>> Tracks { get; private set; }

        public List<EnumTrackType> TrackTypes { get; private set; }
    }
}
