// Stand-in for the maker's FCP 7 XML ("xmeml") object model (MGDFCPOM), which can't be had:
// applying the sync result ("from hydra" text) to a sequence's clip items.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace MGDFCPOM
{
    // Finds clip items by the media uuid they carry as id.
    public class MGFCPOMGUIDResolver
    {
        readonly XDocument m_doc;
        MGFCPOMGUIDResolver(XDocument doc) { m_doc = doc; }

        public static MGFCPOMGUIDResolver CreateInstance(MGXmeml xmeml) { return new MGFCPOMGUIDResolver(xmeml.Doc); }

        internal IEnumerable<XElement> ClipItems(string uuid) { return m_doc.Descendants("clipitem").Where(c => X.Id(c) == uuid); }
    }

    public class MGHydraProcessor
    {
        class Member
        {
            public string Uuid;
            public int Start, End;          // frames, relative to the group
            public List<XElement> Direct;   // clip items whose id is the uuid
            public List<XElement> Items;    // those and the clip items linked to them
        }

        readonly MGSequence m_sequence;
        MGFCPOMGUIDResolver m_resolver;
        readonly List<List<Member>> m_groups = new List<List<Member>>();

        MGHydraProcessor(MGSequence sequence) { m_sequence = sequence; }

        public static MGHydraProcessor CreateInstance(MGSequence sequence) { return new MGHydraProcessor(sequence); }

        public void AssignGUIDResolver(MGFCPOMGUIDResolver resolver) { m_resolver = resolver; }

        List<XElement> Direct(string uuid)
        {
            return m_resolver.ClipItems(uuid).Where(c => c.Ancestors().Contains(m_sequence.E)).ToList();
        }

        // fromHydra: the group count, then per group its member count and per member four lines:
        // media uuid (optionally followed by a clip index), start frame, end frame, 0. Frames are
        // relative to the group. A group starts where its earliest clip item in the sequence starts,
        // moved by offset frames, and its members are laid out from there as the result says.
        public void ProcessHydraOutput(string fromHydra, int offset)
        {
            string[] lines = fromHydra.Split('\n').Select(l => l.Trim()).ToArray();
            int pos = 0;
            m_groups.Clear();
            int groupCount = int.Parse(lines[pos++]);
            for (int g = 0; g < groupCount; g++)
            {
                List<Member> group = new List<Member>();
                int memberCount = int.Parse(lines[pos++]);
                for (int m = 0; m < memberCount; m++)
                {
                    Member member = new Member { Uuid = lines[pos].Split(' ')[0], Start = int.Parse(lines[pos + 1]), End = int.Parse(lines[pos + 2]) };
                    pos += 4;
                    member.Direct = Direct(member.Uuid);
                    if (member.Direct.Count == 0)
                        MGXmeml.Warn(string.Format("Sequence \"{0}\": no clip item for media {1}", m_sequence.Name(), member.Uuid));
                    group.Add(member);
                }
                m_groups.Add(group);
            }

            HashSet<XElement> claimed = new HashSet<XElement>(m_groups.SelectMany(g => g).SelectMany(m => m.Direct));
            foreach (Member member in m_groups.SelectMany(g => g))
                member.Items = member.Direct.Concat(member.Direct.SelectMany(MGClipItem.Linked).Where(c => !claimed.Contains(c))).Distinct().ToList();

            foreach (List<Member> group in m_groups)
            {
                List<Member> placed = group.Where(m => m.Direct.Count > 0).ToList();
                if (placed.Count == 0)
                    continue;
                int anchor = placed.Min(m => m.Direct.Min(c => X.GetInt(c, "start"))) - placed.Min(m => m.Start) + offset;
                foreach (Member member in placed)
                    foreach (XElement item in member.Items)
                    {
                        X.Set(item, "start", anchor + member.Start);
                        X.Set(item, "end", anchor + member.End);
                        X.Set(item, "out", X.GetInt(item, "in") + member.End - member.Start);
                    }
            }

            XElement media = m_sequence.E.Element("media");
            if (media != null)
                foreach (XElement track in media.Elements().Elements("track"))
                    MGTrack.Sort(track);
            int end = m_sequence.ClipItems().Select(c => X.GetInt(c, "end")).DefaultIfEmpty(0).Max();
            if (end > X.GetInt(m_sequence.E, "duration"))
                m_sequence.Duration(end);
        }

        // In every synced group holding both video and audio-only media, the audio clip items of
        // the video media are disabled, so the group plays the separately recorded audio.
        // mergedClips: a copy of the sequence without the disabled clip items.
        public bool ReplaceAudio(out MGSequence mergedClips)
        {
            bool replaced = false;
            foreach (List<Member> group in m_groups)
            {
                List<Member> withVideo = group.Where(m => m.Items.Any(c => !MGClipItem.IsAudio(c))).ToList();
                if (withVideo.Count == 0 || !group.Any(m => m.Items.Count > 0 && m.Items.All(MGClipItem.IsAudio)))
                    continue;
                foreach (XElement item in withVideo.SelectMany(m => m.Items).Where(MGClipItem.IsAudio))
                {
                    X.Set(item, "enabled", false);
                    replaced = true;
                }
            }

            mergedClips = null;
            if (replaced)
            {
                XElement copy = new XElement(m_sequence.E);
                copy.Descendants("clipitem").Where(c => X.Get(c, "enabled") == "FALSE").Remove();
                HashSet<string> kept = new HashSet<string>(copy.Descendants("clipitem").Select(X.Id));
                copy.Descendants("link").Where(l => !kept.Contains(X.Get(l, "linkclipref"))).Remove();
                foreach (XElement c in copy.Descendants("clipitem"))
                    c.SetAttributeValue("id", X.Id(c) + "-merged");
                foreach (XElement r in copy.Descendants("linkclipref"))
                    r.Value += "-merged";
                mergedClips = new MGSequence(copy);
                string uid = Guid.NewGuid().ToString();
                mergedClips.Id(uid);
                mergedClips.Uuid(uid);
            }
            return replaced;
        }

        // The media rendered for drift correction: the clip items of each uuid (and those linked
        // to them) take the rendered file's url, name and duration in frames.
        public void DriftCorrect(List<string> guids, List<string> pathUrls, List<string> renderNames, List<int> durations)
        {
            for (int i = 0; i < guids.Count; i++)
            {
                List<XElement> direct = Direct(guids[i]);
                if (direct.Count == 0)
                    MGXmeml.Warn(string.Format("Sequence \"{0}\": no clip item for drift corrected media {1}", m_sequence.Name(), guids[i]));
                foreach (XElement item in direct.Concat(direct.SelectMany(MGClipItem.Linked)).Distinct())
                {
                    X.Set(item, "duration", durations[i]);
                    XElement file = item.Element("file");
                    if (file == null)
                        continue;
                    XElement definition = MGSequence.FileDefinition(file) ?? file;
                    X.Set(definition, "name", renderNames[i]);
                    X.Set(definition, "pathurl", pathUrls[i]);
                    X.Set(definition, "duration", durations[i]);
                }
            }
        }
    }
}
