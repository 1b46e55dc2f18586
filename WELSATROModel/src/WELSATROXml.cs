/*
 * Classes that XmlSerializer fills from the welsatro XML, plus their conversion into model
 * projects. WELSATRORoot holds top-level media records keyed by a uuid attribute, and projects
 * whose mediabins hold mediarefs whose text is a media uuid. The converter first indexes all media
 * by uuid. It then walks each project's bins, refs, subtracks and subclips in ascending index
 * order, creating each model object with its parent passed to the constructor. Times arrive as
 * value and timescale pairs and are turned into CMTime values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using CMTimeManaged;
using WELSATROModel.Interfaces;

namespace WELSATROModel
{
    /// <summary>
    /// The intermediate "welsatro" XML that the importers write (root welsatro: the media, then one
    /// project of bins referring to the media by uuid) and its conversion into the model.
    /// </summary>
    public static class WELSATROXml
    {
        [XmlRoot("welsatro")]
        public class WELSATRORoot
        {
            [XmlElement("media")]
            public List<WELSATROXmlMedia> media = new List<WELSATROXmlMedia>();

            [XmlElement("project")]
            public List<WELSATROXmlProject> projects = new List<WELSATROXmlProject>();
        }

        public class WELSATROXmlMedia
        {
            [XmlAttribute("uuid")]
            public string uuid;

            /// <summary>
            /// Fields without an Xml attribute are serialized by XmlSerializer as child elements
            /// named after the field, such as durationValue, and each value forms one CMTime with
            /// the timescale field that follows it.
            /// </summary>
            public long durationValue;
            public int durationTimeScale;

            [XmlElement("subtrack")]
            public List<WELSATROXmlSubTrack> subtracks = new List<WELSATROXmlSubTrack>();

            public long startValue;
            public int startTimeScale;
            public long inValue;
            public int inTimeScale;
            public long outValue;
            public int outTimeScale;
        }

        public class WELSATROXmlSubTrack
        {
            public int index;
            public int subTrackType;

            [XmlElement("subclip")]
            public List<WELSATROXmlSubClip> subclips = new List<WELSATROXmlSubClip>();
        }

        public class WELSATROXmlSubClip
        {
            public int index;
            public string path;
        }

        public class WELSATROXmlProject
        {
            [XmlAttribute("name")]
            public string name;

            [XmlElement("mediabin")]
            public List<WELSATROXmlMediaBin> mediabins = new List<WELSATROXmlMediaBin>();
        }

        public class WELSATROXmlMediaBin
        {
            [XmlAttribute("index")]
            public int index;

            public double frameRate;
            public string mediaType;

            [XmlElement("mediaref")]
            public List<WELSATROXmlMediaRef> mediarefs = new List<WELSATROXmlMediaRef>();
        }

        public class WELSATROXmlMediaRef
        {
            [XmlAttribute("index")]
            public int index;

            /// <summary>
            /// XmlText makes the element's text content the uuid, which must equal some media uuid
            /// attribute for the converter's lookup to succeed.
            /// </summary>
            [XmlText]
            public string uuid;
        }

        /// <summary>
        /// Builds one project per project element: a bin per mediabin (in index order) holding its
        /// media in mediaref order, each media in a clip group of its own placed at the media's start,
        /// with its in and out points and the subtracks and subclips the XML names.
        /// </summary>
        public static List<WELSATROProject> ConvertWELSATROXmlToWELSATROModel(WELSATRORoot root, WELSATROImportType importType)
        {
            // ToDictionary throws if two media share a uuid or one is null, so uuids must be
            // unique across the whole document, not just within a project.
            Dictionary<string, WELSATROXmlMedia> mediaByUUID = root.media.ToDictionary(m => m.uuid);
            List<WELSATROProject> projects = new List<WELSATROProject>();

            foreach (WELSATROXmlProject xmlProject in root.projects)
            {
                WELSATROProject project = new WELSATROProject();
                project.Name = xmlProject.name;
                project.ImportType = (int)importType;

                // OrderBy is stable, so bins with equal index keep their document order, and the
                // same holds for refs, subtracks and subclips below.
                foreach (WELSATROXmlMediaBin xmlBin in xmlProject.mediabins.OrderBy(b => b.index))
                {
                    // The bin is not added to the project here; it only receives the project
                    // through its constructor, as media, subtracks and subclips receive their
                    // parents below.
                    WELSATROMediaBin bin = new WELSATROMediaBin(project, WELSATROMediaBin.MediaTypeStringToMediaType(xmlBin.mediaType).Value);
                    bin.FrameRate = xmlBin.frameRate;

                    foreach (WELSATROXmlMediaRef mediaRef in xmlBin.mediarefs.OrderBy(r => r.index))
                    {
                        // The indexer throws KeyNotFoundException when a mediaref names a uuid
                        // missing from the root media list; a media referenced twice yields two
                        // separate model media, each with its own clip group.
                        WELSATROXmlMedia xmlMedia = mediaByUUID[mediaRef.uuid];

                        // Every media gets a fresh clip group marked unexamined, and that group's
                        // start is taken from the media's start fields.
                        WELSATROClipGroup clipGroup = new WELSATROClipGroup(project, WELSATROClipGroupType.kClipGroupTypeUnexamined, null);
                        clipGroup.Start = new CMTime(xmlMedia.startValue, xmlMedia.startTimeScale);

                        WELSATROMedia media = new WELSATROMedia(bin, uuid: xmlMedia.uuid, clipGroup: clipGroup);
                        foreach (WELSATROXmlSubTrack xmlSubTrack in xmlMedia.subtracks.OrderBy(s => s.index))
                        {
                            // The integer is cast straight to the enum, so any number in the XML
                            // is accepted.
                            WELSATROSubTrack subTrack = new WELSATROSubTrack(media, (WELSATROSubTrackType)xmlSubTrack.subTrackType);
                            foreach (WELSATROXmlSubClip xmlSubClip in xmlSubTrack.subclips.OrderBy(c => c.index))
                            {
                                // The new object is not stored; it is reachable only through the
                                // subTrack its constructor receives, and true is passed for every
                                // XML subclip.
                                new WELSATROSubClip(subTrack, xmlSubClip.path, true);
                            }
                        }

                        // Duration, in and out are assigned only after all subtracks and subclips
                        // of this media have been created.
                        media.MediaDuration = new CMTime(xmlMedia.durationValue, xmlMedia.durationTimeScale);
                        media.In = new CMTime(xmlMedia.inValue, xmlMedia.inTimeScale);
                        media.Out = new CMTime(xmlMedia.outValue, xmlMedia.outTimeScale);
                    }
                }
                // A project with no bins is still added, as an empty project.
                projects.Add(project);
            }
            return projects;
        }
    }
}
