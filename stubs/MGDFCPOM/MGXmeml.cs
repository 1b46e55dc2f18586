// Stand-in for the maker's FCP 7 XML ("xmeml") object model (MGDFCPOM), which can't be had:
// the document, project, bin and sequence level, over System.Xml.Linq. Element names follow the
// public FCP 7 XML Interchange Format.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MGDFCPOM
{
    public delegate int MGprogressCallback(float p, int q, IntPtr szMsg);

    public class MGFCPOMException : Exception
    {
        public MGFCPOMException(string message) : base(message) { }

        public string what() { return Message; }
    }

    // Element helpers: children are inserted in the order the interchange format lists them.
    internal static class X
    {
        static readonly Dictionary<string, string[]> s_order = new Dictionary<string, string[]>
        {
            { "xmeml", new[] { "project", "bin", "clip", "sequence" } },
            { "project", new[] { "name", "children" } },
            { "bin", new[] { "uuid", "name", "children" } },
            { "sequence", new[] { "uuid", "name", "duration", "rate", "media" } },
            { "clip", new[] { "name", "duration", "rate", "media" } },
            { "clipitem", new[] { "name", "enabled", "duration", "rate", "start", "end", "in", "out", "masterclipid", "file", "sourcetrack", "link" } },
            { "file", new[] { "name", "pathurl", "rate", "duration", "media" } },
            { "rate", new[] { "timebase", "ntsc" } },
            { "media", new[] { "hasdiscretestreams", "video", "audio" } },
            { "video", new[] { "duration", "format", "samplecharacteristics", "track" } },
            { "audio", new[] { "samplecharacteristics", "format", "channelcount", "layout", "audiochannel", "track" } },
            { "format", new[] { "samplecharacteristics" } },
            { "samplecharacteristics", new[] { "rate", "width", "height", "anamorphic", "pixelaspectratio", "depth", "samplerate" } },
            { "sourcetrack", new[] { "mediatype", "trackindex" } },
            { "audiochannel", new[] { "sourcechannel" } },
            { "track", new[] { "clipitem", "enabled", "locked" } },
            { "link", new[] { "linkclipref", "mediatype", "trackindex" } },
        };

        static int Rank(XElement parent, string child)
        {
            string[] order;
            if (!s_order.TryGetValue(parent.Name.LocalName, out order))
                return -1;
            return Array.IndexOf(order, child);
        }

        // Before the first known sibling that the format lists later; children it doesn't know stay put.
        internal static XElement Insert(XElement parent, XElement child)
        {
            int rank = Rank(parent, child.Name.LocalName);
            XElement before = rank < 0 ? null : parent.Elements().FirstOrDefault(e => Rank(parent, e.Name.LocalName) > rank);
            if (before != null)
                before.AddBeforeSelf(child);
            else
                parent.Add(child);
            return child;
        }

        // Inserts at position index among the parent's children called child's name, else after the last of them.
        internal static XElement InsertAt(XElement parent, XElement child, uint index)
        {
            List<XElement> same = parent.Elements(child.Name).ToList();
            if (index < same.Count)
                same[(int)index].AddBeforeSelf(child);
            else if (same.Count > 0)
                same[same.Count - 1].AddAfterSelf(child);
            else
                Insert(parent, child);
            return child;
        }

        internal static XElement Child(XElement parent, string name, bool create)
        {
            XElement c = parent.Element(name);
            if (c == null && create)
                c = Insert(parent, new XElement(name));
            return c;
        }

        internal static void Set(XElement parent, string name, string value)
        {
            Child(parent, name, true).Value = value;
        }

        internal static void Set(XElement parent, string name, int value)
        {
            Set(parent, name, value.ToString(CultureInfo.InvariantCulture));
        }

        internal static void Set(XElement parent, string name, bool value)
        {
            Set(parent, name, value ? "TRUE" : "FALSE");
        }

        internal static int GetInt(XElement parent, string name)
        {
            int v;
            XElement c = parent.Element(name);
            return c != null && int.TryParse(c.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        internal static string Get(XElement parent, string name)
        {
            XElement c = parent.Element(name);
            return c == null ? null : c.Value;
        }

        internal static string Id(XElement e)
        {
            return (string)e.Attribute("id");
        }

        internal static IEnumerable<XElement> Children(XElement owner, string name)
        {
            XElement children = owner.Element("children");
            return children == null ? Enumerable.Empty<XElement>() : children.Elements(name);
        }

        internal static XDocument Load(string path)
        {
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = true };
            using (XmlReader reader = XmlReader.Create(path, settings))
            {
                XDocument doc = XDocument.Load(reader);
                doc.AddAnnotation(new Source { Path = Path.GetFullPath(path) });
                return doc;
            }
        }

        internal static void Save(XDocument doc, string path)
        {
            if (doc.DocumentType == null)
                doc.Root.AddBeforeSelf(new XDocumentType("xmeml", null, null, null));
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(path, settings))
                doc.Save(writer);
        }

        // The file a document was read from (relinking looks for media beside it).
        internal class Source { public string Path; }

        internal static string PathUrl(string localPath)
        {
            string sURI = new Uri(localPath).AbsoluteUri;
            sURI = sURI.Replace(":", "%3a");
            sURI = sURI.Replace("file%3a/", "file:/");
            return sURI.Replace("file:///", "file://localhost/");
        }

        internal static string LocalPath(string pathUrl)
        {
            string s = pathUrl.Trim().Replace("%3a", ":").Replace("%3A", ":");
            if (s.StartsWith("file://localhost/", StringComparison.OrdinalIgnoreCase))
                s = "file:///" + s.Substring("file://localhost/".Length);
            Uri uri;
            return Uri.TryCreate(s, UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : null;
        }
    }

    public class MGXmeml
    {
        static readonly Queue<MGFCPOMException> s_errors = new Queue<MGFCPOMException>();
        static bool s_logStrings;

        internal readonly XDocument Doc;
        volatile bool m_hydraCancel;

        MGXmeml(XDocument doc) { Doc = doc; doc.AddAnnotation(this); }

        // When on, each warning is also written to the trace log.
        public static void LogString2Use(bool use) { s_logStrings = use; }

        public static void InterChgInitialize() { lock (s_errors) s_errors.Clear(); }

        public static void InterChgTerminate() { lock (s_errors) s_errors.Clear(); }

        public static void LogMessage(string message) { Trace.Write(message); }

        // Warnings of the model, handed out one at a time by ErrorGet.
        internal static void Warn(string message)
        {
            lock (s_errors) s_errors.Enqueue(new MGFCPOMException(message));
            if (s_logStrings)
                Trace.WriteLine("MGDFCPOM: " + message);
        }

        public static bool ErrorGet(out MGFCPOMException exception)
        {
            lock (s_errors)
            {
                exception = s_errors.Count > 0 ? s_errors.Dequeue() : null;
                return exception != null;
            }
        }

        public static MGXmeml Read(string path)
        {
            XDocument doc = X.Load(path);
            if (doc.Root == null || doc.Root.Name != "xmeml")
                throw new MGFCPOMException("Not an FCP 7 XML (xmeml) file: " + path);
            return new MGXmeml(doc);
        }

        public MGProjects Projects() { return new MGProjects(Doc.Root); }

        public MGProject ProjectInsert(string name)
        {
            XElement project = X.InsertAt(Doc.Root, new XElement("project", new XElement("name", name), new XElement("children")), uint.MaxValue);
            return new MGProject(project);
        }

        public void Write(string path) { X.Save(Doc, path); }

        // Every Read parses its file anew and no document is cached, so there is no entry to drop.
        public void CleanDelete() { }

        // Rewrites every empty element of the file as an open/close pair (<a></a> rather than <a/>).
        public static void EmptyTagsCorrect(string path)
        {
            XDocument doc = X.Load(path);
            foreach (XElement e in doc.Descendants().Where(e => e.IsEmpty).ToList())
                e.Value = string.Empty;
            X.Save(doc, path);
        }

        // Read by the sync run (PluralEyesEdius).
        public void HydraCancel(bool cancel) { m_hydraCancel = cancel; }

        internal bool HydraCancelled { get { return m_hydraCancel; } }
    }

    public class MGProjects
    {
        readonly XElement m_root;
        internal MGProjects(XElement root) { m_root = root; }

        public int Size() { return m_root.Elements("project").Count(); }

        public MGProject Project(int index) { return new MGProject(m_root.Elements("project").ElementAt(index)); }
    }

    public class MGProject
    {
        internal readonly XElement E;
        internal MGProject(XElement e) { E = e; }

        public string Name() { return X.Get(E, "name"); }

        public void Name(string name) { X.Set(E, "name", name); }

        public MGSequences Sequences() { return new MGSequences(E); }

        public MGBins Bins() { return new MGBins(E); }
    }

    // The sequences directly inside a project or bin (owner/children/sequence).
    public class MGSequences
    {
        readonly XElement m_owner;
        internal MGSequences(XElement owner) { m_owner = owner; }

        public int Size() { return X.Children(m_owner, "sequence").Count(); }

        public MGSequence Sequence(int index) { return new MGSequence(X.Children(m_owner, "sequence").ElementAt(index)); }
    }

    // The bins directly inside a project or bin (owner/children/bin).
    public class MGBins
    {
        readonly XElement m_owner;
        internal MGBins(XElement owner) { m_owner = owner; }

        public int Size() { return X.Children(m_owner, "bin").Count(); }

        public MGBin Bin(int index) { return new MGBin(X.Children(m_owner, "bin").ElementAt(index)); }

        public MGBin Insert(uint index)
        {
            XElement children = X.Child(m_owner, "children", true);
            return new MGBin(X.InsertAt(children, new XElement("bin", new XElement("children")), index));
        }

        // A bin called name holding a copy of the sequence, renamed name.
        public MGBin Insert(uint index, string name, MGSequence sequence)
        {
            MGBin bin = Insert(index);
            bin.Name(name);
            XElement copy = new XElement(sequence.E);
            X.Set(copy, "name", name);
            bin.E.Element("children").Add(copy);
            return bin;
        }
    }

    public class MGBin
    {
        internal readonly XElement E;
        internal MGBin(XElement e) { E = e; }

        public void Name(string name) { X.Set(E, "name", name); }

        public MGSequences Sequences() { return new MGSequences(E); }

        public MGBins Bins() { return new MGBins(E); }

        public MGClips Clips() { return new MGClips(E); }
    }

    // The master clips of a bin (bin/children/clip).
    public class MGClips
    {
        readonly XElement m_bin;
        internal MGClips(XElement bin) { m_bin = bin; }

        // A master clip for the group: named and timed as its clip item at index, with a track and
        // clip item per member that refers to the member's file by id.
        public MGClip ClipCreate(MGClipItemGroup group, int index)
        {
            XElement doc = m_bin.AncestorsAndSelf().Last();
            int n = doc.Descendants("clip").Count() + 1;
            while (doc.Descendants().Any(e => X.Id(e) == "masterclip-" + n))
                n++;
            string id = "masterclip-" + n;

            XElement source = group.ClipItem(index).E;
            XElement clip = new XElement("clip", new XAttribute("id", id),
                new XElement("name", X.Get(source, "name")),
                new XElement("duration", X.GetInt(source, "duration")));
            XElement file = source.Element("file");
            if (file != null && file.Element("rate") != null)
                clip.Add(new XElement(file.Element("rate")));
            XElement media = X.Child(clip, "media", true);
            for (int i = 0; i < group.Size(); i++)
            {
                MGClipItem member = group.ClipItem(i);
                XElement item = new XElement("clipitem", new XAttribute("id", id + "-" + (i + 1)),
                    new XElement("name", X.Get(member.E, "name")));
                XElement memberFile = member.E.Element("file");
                if (memberFile != null)
                    item.Add(new XElement("file", new XAttribute("id", X.Id(memberFile) ?? "")));
                if (member.E.Element("sourcetrack") != null)
                    item.Add(new XElement(member.E.Element("sourcetrack")));
                X.Child(media, MGClipItem.IsAudio(member.E) ? "audio" : "video", true).Add(new XElement("track", item));
            }
            X.Child(m_bin, "children", true).Add(clip);
            return new MGClip(clip);
        }
    }

    public class MGClip
    {
        readonly XElement m_e;
        internal MGClip(XElement e) { m_e = e; }

        public string Id() { return X.Id(m_e); }
    }
}
