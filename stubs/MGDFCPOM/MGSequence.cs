// Stand-in for the maker's FCP 7 XML ("xmeml") object model (MGDFCPOM), which can't be had:
// sequences, tracks, clip items, files, media and sample characteristics.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace MGDFCPOM
{
    public partial class MGSequence
    {
        internal readonly XElement E;
        internal MGSequence(XElement e) { E = e; }

        public string Name() { return X.Get(E, "name"); }

        public void Name(string name) { X.Set(E, "name", name); }

        public void Id(string id) { E.SetAttributeValue("id", id); }

        public void Uuid(string uuid) { X.Set(E, "uuid", uuid); }

        public void Timebase(int timebase) { X.Set(X.Child(E, "rate", true), "timebase", timebase); }

        public void NTSC(bool ntsc) { X.Set(X.Child(E, "rate", true), "ntsc", ntsc); }

        public void Duration(int duration) { X.Set(E, "duration", duration); }

        public MGTracks Tracks() { return new MGTracks(E); }

        public MGMedia Media()
        {
            XElement media = E.Element("media");
            return media == null ? null : new MGMedia(media);
        }

        // Bins from the project down, then the sequence name: "Bin/Sub bin/Sequence". Null when unnamed.
        public string Path()
        {
            string name = Name();
            if (name == null)
                return null;
            IEnumerable<string> bins = E.Ancestors("bin").Reverse().Select(b => X.Get(b, "name") ?? string.Empty);
            return string.Join("/", bins.Concat(new[] { name }));
        }

        internal IEnumerable<XElement> ClipItems()
        {
            XElement media = E.Element("media");
            return media == null ? Enumerable.Empty<XElement>() : media.Elements().Elements("track").Elements("clipitem");
        }

        // The full definition of a file: the element itself when it holds more than its id,
        // else the first element of the document with that id that does.
        internal static XElement FileDefinition(XElement file)
        {
            string id = X.Id(file);
            if (file.HasElements || id == null)
                return file;
            return file.AncestorsAndSelf().Last().Descendants("file").FirstOrDefault(f => f.HasElements && X.Id(f) == id);
        }

        // Warns about clip items whose timing or file can't be read.
        public void XMLVerify()
        {
            string name = Name();
            foreach (XElement item in ClipItems())
            {
                string id = X.Id(item) ?? "(no id)";
                foreach (string tag in new[] { "start", "end", "in", "out" })
                {
                    int v;
                    string s = X.Get(item, tag);
                    if (s == null || !int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                        MGXmeml.Warn(string.Format("Sequence \"{0}\": clip item {1} has no valid <{2}>", name, id, tag));
                }
                XElement file = item.Element("file");
                if (file != null && FileDefinition(file) == null)
                    MGXmeml.Warn(string.Format("Sequence \"{0}\": clip item {1} refers to undefined file {2}", name, id, X.Id(file)));
            }
        }

        // Makes the sequence hold its own file definitions: the first clip item of the sequence that
        // uses a file gets the file's full definition where it only held a reference to one
        // defined outside the sequence (a bin's master clip, another sequence).
        public void ClipItemsReLink()
        {
            HashSet<string> defined = new HashSet<string>();
            foreach (XElement file in ClipItems().Elements("file").ToList())
            {
                string id = X.Id(file);
                if (id == null || !defined.Add(id) || file.HasElements)
                    continue;
                XElement definition = FileDefinition(file);
                if (definition != null)
                    file.ReplaceWith(new XElement(definition));
            }
        }

        // Files of the sequence that are missing where their pathurl points are relinked to the
        // file of the same name beside the XML file, when there is one.
        public void RenderAndReplaceReLink()
        {
            X.Source source = E.Document == null ? null : E.Document.Annotation<X.Source>();
            string dir = source == null ? null : System.IO.Path.GetDirectoryName(source.Path);
            HashSet<string> missing = new HashSet<string>();
            foreach (XElement file in ClipItems().Elements("file").Where(f => f.Element("pathurl") != null))
            {
                string path = X.LocalPath(file.Element("pathurl").Value);
                if (path == null || File.Exists(path))
                    continue;
                string beside = dir == null ? null : System.IO.Path.Combine(dir, System.IO.Path.GetFileName(path));
                if (beside != null && File.Exists(beside))
                    file.Element("pathurl").Value = X.PathUrl(beside);
                else if (missing.Add(path))
                    MGXmeml.Warn(string.Format("Media file not found: {0}", path));
            }
        }
    }

    // Video tracks (media/video/track) then audio tracks (media/audio/track) of a sequence.
    public class MGTracks
    {
        readonly XElement m_sequence;
        internal MGTracks(XElement sequence) { m_sequence = sequence; }

        XElement Kind(bool isAudio, bool create)
        {
            XElement media = X.Child(m_sequence, "media", create);
            return media == null ? null : X.Child(media, isAudio ? "audio" : "video", create);
        }

        IEnumerable<XElement> List(bool isAudio)
        {
            XElement kind = Kind(isAudio, false);
            return kind == null ? Enumerable.Empty<XElement>() : kind.Elements("track");
        }

        public int Size(bool isAudio) { return List(isAudio).Count(); }

        public int Size() { return Size(false) + Size(true); }

        public MGTrack Track(int index) { return new MGTrack(List(false).Concat(List(true)).ElementAt(index)); }

        public MGTrack Add(uint index, bool isAudio)
        {
            return new MGTrack(X.InsertAt(Kind(isAudio, true), new XElement("track"), index));
        }
    }

    public class MGTrack
    {
        readonly XElement m_e;
        internal MGTrack(XElement e) { m_e = e; }

        public MGClipItems ClipItems() { return new MGClipItems(m_e); }

        public MGClipItem Add(string id, uint index)
        {
            return new MGClipItem(X.InsertAt(m_e, new XElement("clipitem", new XAttribute("id", id)), index));
        }

        public void PremiereTrackType(string type) { m_e.SetAttributeValue("premiereTrackType", type); }

        public void TotalExplodedTrackCount(uint count) { m_e.SetAttributeValue("totalExplodedTrackCount", count); }

        public void CurrentExplodedTrackIndex(uint index) { m_e.SetAttributeValue("currentExplodedTrackIndex", index); }

        public void TL_SQTrackExpanded(bool expanded) { m_e.SetAttributeValue("TL.SQTrackExpanded", expanded ? 1 : 0); }

        public void ClipItemsSort() { Sort(m_e); }

        // Orders the items of a track by their start (stable), keeping the track's other children.
        internal static void Sort(XElement track)
        {
            string[] items = { "clipitem", "transitionitem", "generatoritem" };
            List<XElement> list = track.Elements().Where(e => items.Contains(e.Name.LocalName)).ToList();
            if (list.Count < 2)
                return;
            XNode previous = list[0].PreviousNode;
            foreach (XElement e in list)
                e.Remove();
            XElement[] sorted = list.OrderBy(e => X.GetInt(e, "start")).ToArray();
            if (previous != null)
                previous.AddAfterSelf(sorted);
            else
                track.AddFirst(sorted);
        }
    }

    public class MGClipItems
    {
        readonly XElement m_track;
        internal MGClipItems(XElement track) { m_track = track; }

        public int Size() { return m_track.Elements("clipitem").Count(); }
    }

    public class MGClipItem
    {
        internal readonly XElement E;
        internal MGClipItem(XElement e) { E = e; }

        internal static bool IsAudio(XElement item) { return item.Parent.Parent.Name == "audio"; }

        public MGMediaFile MediaFile()
        {
            XElement file = E.Element("file");
            return file == null ? null : new MGMediaFile(file);
        }

        // A new file takes the clip item's id as its own.
        public void MediaFile(string name, string pathurl)
        {
            XElement file = E.Element("file") ?? X.Insert(E, new XElement("file", new XAttribute("id", X.Id(E))));
            X.Set(file, "name", name);
            X.Set(file, "pathurl", pathurl);
        }

        public int Duration() { return X.GetInt(E, "duration"); }

        public void Duration(int duration) { X.Set(E, "duration", duration); }

        public void Name(string name) { X.Set(E, "name", name); }

        public void Start(int start) { X.Set(E, "start", start); }

        public void End(int end) { X.Set(E, "end", end); }

        public void In(int value) { X.Set(E, "in", value); }

        public void Out(int value) { X.Set(E, "out", value); }

        public void MasterClipId(string id) { X.Set(E, "masterclipid", id); }

        public MGSourceTrack SourceTrack() { return new MGSourceTrack(X.Child(E, "sourcetrack", true)); }

        public MGClipItemGroup ClipItemGroup() { return new MGClipItemGroup(this); }

        // The clip items this one names in its <link> elements, within its sequence.
        internal static IEnumerable<XElement> Linked(XElement item)
        {
            XElement scope = item.Ancestors("sequence").FirstOrDefault() ?? item.AncestorsAndSelf().Last();
            HashSet<string> refs = new HashSet<string>(item.Elements("link").Select(l => X.Get(l, "linkclipref")).Where(r => r != null));
            return scope.Descendants("clipitem").Where(c => c != item && refs.Contains(X.Id(c)));
        }
    }

    public class MGSourceTrack
    {
        readonly XElement m_e;
        internal MGSourceTrack(XElement e) { m_e = e; }

        public void TrackIndex(int index) { X.Set(m_e, "trackindex", index); }

        public void MediaType(string type) { X.Set(m_e, "mediatype", type); }
    }

    // Linked clip items: each member carries a <link> to every member (itself included).
    public class MGClipItemGroup
    {
        readonly List<MGClipItem> m_items = new List<MGClipItem>();

        internal MGClipItemGroup(MGClipItem first)
        {
            m_items.Add(first);
            m_items.AddRange(MGClipItem.Linked(first.E).Select(e => new MGClipItem(e)));
        }

        public int Size() { return m_items.Count; }

        public MGClipItem ClipItem(int index) { return m_items[index]; }

        public void Add(MGClipItem item)
        {
            m_items.Add(item);
            foreach (MGClipItem member in m_items)
            {
                member.E.Elements("link").Remove();
                foreach (MGClipItem other in m_items)
                {
                    XElement track = other.E.Parent;
                    X.Insert(member.E, new XElement("link",
                        new XElement("linkclipref", X.Id(other.E)),
                        new XElement("mediatype", MGClipItem.IsAudio(other.E) ? "audio" : "video"),
                        new XElement("trackindex", track.ElementsBeforeSelf("track").Count() + 1)));
                }
            }
        }
    }

    public class MGMediaFile
    {
        readonly XElement m_e;
        internal MGMediaFile(XElement e) { m_e = e; }

        public MGMedia Media(bool create)
        {
            XElement media = X.Child(m_e, "media", create);
            return media == null ? null : new MGMedia(media);
        }

        public void Timebase(int timebase) { X.Set(X.Child(m_e, "rate", true), "timebase", timebase); }

        public void NTSC(bool ntsc) { X.Set(X.Child(m_e, "rate", true), "ntsc", ntsc); }

        public void Duration(int duration) { X.Set(m_e, "duration", duration); }

        public string Id() { return X.Id(m_e); }

        public void Id(string id) { m_e.SetAttributeValue("id", id); }
    }

    public class MGMedia
    {
        readonly XElement m_e;
        internal MGMedia(XElement e) { m_e = e; }

        public void HasDiscreteStreams(bool value) { X.Set(m_e, "hasdiscretestreams", value); }

        public MGVideo Video(bool create)
        {
            XElement video = X.Child(m_e, "video", create);
            return video == null ? null : new MGVideo(video);
        }

        public MGAudio Audio(bool create)
        {
            XElement audio = X.Child(m_e, "audio", create);
            return audio == null ? null : new MGAudio(audio);
        }
    }

    public class MGVideo
    {
        readonly XElement m_e;
        internal MGVideo(XElement e) { m_e = e; }

        public void Duration(int duration) { X.Set(m_e, "duration", duration); }

        public MGSampleCharacteristics SampleCharacteristics(bool create)
        {
            XElement sc = X.Child(m_e, "samplecharacteristics", create);
            return sc == null ? null : new MGSampleCharacteristics(sc);
        }

        public MGFormat Format(bool create)
        {
            XElement format = X.Child(m_e, "format", create);
            return format == null ? null : new MGFormat(format);
        }
    }

    public class MGFormat
    {
        readonly XElement m_e;
        internal MGFormat(XElement e) { m_e = e; }

        public MGSampleCharacteristics SampleCharacteristics() { return new MGSampleCharacteristics(X.Child(m_e, "samplecharacteristics", true)); }
    }

    public class MGSampleCharacteristics
    {
        readonly XElement m_e;
        internal MGSampleCharacteristics(XElement e) { m_e = e; }

        public void Width(int width) { X.Set(m_e, "width", width); }

        public void Height(int height) { X.Set(m_e, "height", height); }

        public void PixelAspectRatio(string ratio) { X.Set(m_e, "pixelaspectratio", ratio); }

        public void Anamorphic(bool anamorphic) { X.Set(m_e, "anamorphic", anamorphic); }

        public void SampleRate(int rate) { X.Set(m_e, "samplerate", rate); }

        public void Depth(int depth) { X.Set(m_e, "depth", depth); }

        public void Timebase(int timebase) { X.Set(X.Child(m_e, "rate", true), "timebase", timebase); }

        public void NTSC(bool ntsc) { X.Set(X.Child(m_e, "rate", true), "ntsc", ntsc); }

        // Takes over every value of the other sample characteristics.
        public void Configure(MGSampleCharacteristics other)
        {
            foreach (XElement c in other.m_e.Elements())
            {
                m_e.Elements(c.Name).Remove();
                X.Insert(m_e, new XElement(c));
            }
        }
    }

    public class MGAudio
    {
        readonly XElement m_e;
        internal MGAudio(XElement e) { m_e = e; }

        public MGAudioChannel AudioChannel(bool create)
        {
            XElement channel = X.Child(m_e, "audiochannel", create);
            return channel == null ? null : new MGAudioChannel(channel);
        }

        public void Layout(string layout) { X.Set(m_e, "layout", layout); }

        public MGSampleCharacteristics SampleCharacteristics(bool create)
        {
            XElement sc = X.Child(m_e, "samplecharacteristics", create);
            return sc == null ? null : new MGSampleCharacteristics(sc);
        }

        public void ChannelCount(int count) { X.Set(m_e, "channelcount", count); }
    }

    public class MGAudioChannel
    {
        readonly XElement m_e;
        internal MGAudioChannel(XElement e) { m_e = e; }

        public void SourceChannel(int channel) { X.Set(m_e, "sourcechannel", channel); }
    }
}
