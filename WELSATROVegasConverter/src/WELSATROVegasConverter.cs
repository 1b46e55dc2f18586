/*
 * Converts a line-oriented text export of timeline events into an XML project document.
 * ConvertVegas2WELSATRO skips five header lines and then calls BuildMediaObject repeatedly until
 * the stream ends. It groups the resulting records by track index, sorts each group by event
 * index, and hands the map to WriteWELSATROXml before saving. Frame counts become rational time
 * values through interpretFrameFraction, which maps a timebase and NTSC flag to the length of one
 * frame. The shared reader position ties the steps together: each BuildMediaObject call must
 * consume exactly one whole record so the next call starts on a uuid line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Mathematics.RationalNumbers;
using System.Globalization;
using System.Numerics;

namespace WELSATROVegasConverter
{
    public class WELSATROVegasConverter
    {
        /// <summary>
        /// One parsed event record. In, Out, Start and End are frame counts at the rate given by
        /// Timebase and IsNTSC, and they are scaled to time only when the XML is written.
        /// </summary>
        private class Media
        {
            public int TrackIndex { get; set; }
            public int EventIndex { get; set; }
            public string Uuid { get; set; }
            public string Path { get; set; }
            public bool IsNTSC { get; set; }
            public int Timebase { get; set; }
            public bool IsAudio { get; set; }
            public long In { get; set; }
            public long Out { get; set; }
            public long Start { get; set; }
            public long End { get; set; }
        }

        /// <summary>
        /// Reads one record field by field in a fixed order: uuid, audio flag, an ignored line,
        /// path, NTSC flag, timebase, in, out, start, end, track index, event index, marker count,
        /// then three lines per marker. Any numeric or boolean field that fails to parse throws an
        /// exception naming the offending line. This includes the null that ReadLine returns when
        /// the stream ends partway through a record.
        /// </summary>
        private static void BuildMediaObject(StreamReader toHydraFile, out Media media)
        {
            media = new Media();
            string line = toHydraFile.ReadLine();
            media.Uuid = line;
            line = toHydraFile.ReadLine();
            bool isNumber;
            int outInt;
            isNumber = int.TryParse(line, out outInt);
            if (!isNumber) throw new Exception("Not a valid number of audio-only: " + line);
            // Any nonzero value marks the event as audio-only; 0 means it has video.
            media.IsAudio = (outInt == 0) ? false : true;
            line = toHydraFile.ReadLine();
            // This second read discards a line that is not stored anywhere.
            line = toHydraFile.ReadLine();
            media.Path = line;
            line = toHydraFile.ReadLine();
            bool outBool;
            // Boolean.TryParse accepts only "True" or "False" (case-insensitive), so a value of
            // "1" or "0" here throws.
            isNumber = Boolean.TryParse(line, out outBool);
            if (!isNumber) throw new Exception("Not a valid value of framerate/ntsc: " + line);
            media.IsNTSC = outBool;
            line = toHydraFile.ReadLine();
            isNumber = int.TryParse(line, out outInt);
            if (!isNumber) throw new Exception("Not a valid number of framerate/timebase: " + line);
            media.Timebase = outInt;
            line = toHydraFile.ReadLine();
            long outLong;
            isNumber = long.TryParse(line, out outLong);
            if (!isNumber) throw new Exception("Not a valid number of in: " + line);
            media.In = outLong;
            line = toHydraFile.ReadLine();
            isNumber = long.TryParse(line, out outLong);
            if (!isNumber) throw new Exception("Not a valid number of out: " + line);
            media.Out = outLong;
            line = toHydraFile.ReadLine();
            isNumber = long.TryParse(line, out outLong);
            if (!isNumber) throw new Exception("Not a valid number of start: " + line);
            media.Start = outLong;
            line = toHydraFile.ReadLine();
            isNumber = long.TryParse(line, out outLong);
            if (!isNumber) throw new Exception("Not a valid number of end: " + line);
            media.End = outLong;
            line = toHydraFile.ReadLine();
            isNumber = int.TryParse(line, out outInt);
            if (!isNumber) throw new Exception("Not a valid number of track index: " + line);
            media.TrackIndex = outInt;
            line = toHydraFile.ReadLine();
            isNumber = int.TryParse(line, out outInt);
            if (!isNumber) throw new Exception("Not a valid number of event index: " + line);
            media.EventIndex = outInt;
            line = toHydraFile.ReadLine();
            int markCount;
            isNumber = int.TryParse(line, out markCount);
            if (!isNumber) throw new Exception("Not a valid number of marker count: " + line);
            // Marker lines are read and thrown away only to keep the reader aligned with the next
            // record; a zero or negative count reads nothing.
            for (int i = 0; i < markCount; i++)
            {
                line = toHydraFile.ReadLine();
                line = toHydraFile.ReadLine();
                line = toHydraFile.ReadLine();
            }
        }

        /// <summary>
        /// Returns the duration of one frame in seconds. NTSC variants use 1001 over the timebase
        /// times 1000; for example, timebase 30 with NTSC gives 1001/30000, about 29.97 fps.
        /// Timebase 25 ignores the NTSC flag, and any unlisted timebase falls back to 1001/30000.
        /// </summary>
        private static Rational interpretFrameFraction(Media media)
        {
            bool isNTSC = media.IsNTSC;
            string timeBase = media.Timebase.ToString();
            if (String.Compare("24", timeBase) == 0 && isNTSC)
            {
                return new Rational(1001, 24000);
            }
            if (String.Compare("24", timeBase) == 0 && !isNTSC)
            {
                return new Rational(1, 24);
            }
            if (String.Compare("25", timeBase) == 0)
            {
                return new Rational(1, 25);
            }
            if (String.Compare("30", timeBase) == 0 && isNTSC)
            {
                return new Rational(1001, 30000);
            }
            if (String.Compare("30", timeBase) == 0 && !isNTSC)
            {
                return new Rational(1, 30);
            }
            if (String.Compare("50", timeBase) == 0 && !isNTSC)
            {
                return new Rational(1, 50);
            }
            if (String.Compare("50", timeBase) == 0 && isNTSC)
            {
                return new Rational(1001, 50000);
            }
            if (String.Compare("60", timeBase) == 0 && isNTSC)
            {
                return new Rational(1001, 60000);
            }
            if (String.Compare("60", timeBase) == 0 && !isNTSC)
            {
                return new Rational(1, 60);
            }
            //since NTSC is common and old project file will not record it, so I make it default to avoid exception
            return new Rational(1001, 30000);
        }

        /// <summary>
        /// Builds the document by appending one media element per event directly under the root,
        /// plus one mediabin per track inside a project element. The project element is named with
        /// the current local time and is added last, after all media elements.
        /// </summary>
        private static void WriteWELSATROXml(Dictionary<int, List<Media>> trackIndexMediaListMap, out XDocument welsatroXml)
        {
            XElement projectXml = new XElement("project",
                    new XAttribute("name",
                    string.Format("Vegas {0:yyyy-MMM-dd.HH.mm}", DateTime.Now)
                ));
            welsatroXml = new XDocument(
                    new XDeclaration("1.0", "utf-8", "no"),
                    new XElement("welsatro",
                        new XAttribute("version", "1")
                    )
                );

            // Tracks are visited in the dictionary's enumeration order, not sorted by track index.
            foreach (int trackIndex in trackIndexMediaListMap.Keys)
            {
                List<Media> mediaList = trackIndexMediaListMap[trackIndex];
                // Every list built by ConvertVegas2WELSATRO has at least one entry, so this
                // default is replaced at i == 0.
                Rational frameFraction = new Rational();
                bool videoTrack = false;
                for (int i = 0; i < mediaList.Count; i++)
                {
                    Media media = mediaList[i];
                    Rational currFrameFraction = interpretFrameFraction(media);
                    // The duration comes from the timeline Start and End, not from the source In
                    // and Out points.
                    long lclip = media.End - media.Start;
                    // Each time is written as a value and scale pair equal to frames times
                    // numerator over denominator; for example, 90 frames at NTSC 30 gives value
                    // 90090 and scale 30000, which is 3.003 seconds.
                    BigInteger dvalue = lclip * currFrameFraction.Numerator;
                    BigInteger dscale = currFrameFraction.Denominator;
                    BigInteger svalue = media.Start * currFrameFraction.Numerator;
                    BigInteger sscale = currFrameFraction.Denominator;
                    BigInteger invalue = media.In * currFrameFraction.Numerator;
                    BigInteger inscale = currFrameFraction.Denominator;
                    BigInteger outvalue = media.Out * currFrameFraction.Numerator;
                    BigInteger outscale = currFrameFraction.Denominator;
                    XElement mediaXml = new XElement("media",
                        new XAttribute("uuid", media.Uuid),
                        new XElement("durationValue", dvalue),
                        new XElement("durationTimeScale", dscale),
                        new XElement("subtrack",
                            new XElement("index", 0),
                            new XElement("subTrackType", media.IsAudio ? 2 : 0),
                            new XElement("subclip",
                                new XElement("index", 0),
                                new XElement("path", media.Path)
                            )
                        ),
                        new XElement("startValue", svalue),
                        new XElement("startTimeScale", sscale),
                        new XElement("inValue", invalue),
                        new XElement("inTimeScale", inscale),
                        new XElement("outValue", outvalue),
                        new XElement("outTimeScale", outscale),
                        new XElement("spanningScope", 2)
                    );

                    // A track counts as video if any of its events is not audio-only.
                    if (!media.IsAudio) videoTrack = true;
                    // The mediabin frame rate is taken from the first event in sorted order; later
                    // events may use a different rate.
                    if (i == 0) frameFraction = currFrameFraction;
                    welsatroXml.Root.Add(mediaXml);
                }
                // Frame rate is the reciprocal of the frame duration; for example, 1001/30000
                // becomes 30000/1001, about 29.97.
                double frameRate = (double) frameFraction.Denominator / (double) frameFraction.Numerator;
                // A fixed en-US culture keeps the decimal separator a period regardless of the
                // machine's regional settings.
                CultureInfo provider = new CultureInfo("en-US");
                XElement mediabinXml = new XElement("mediabin",
                        new XAttribute("index", trackIndex),
                        new XElement("frameRate", frameRate.ToString(provider)),
                        new XElement("mediaType", videoTrack ? "Camera" : "AudioRec")
                );
                projectXml.Add(mediabinXml);

                // Each mediaref index is the event's position in the sorted list, and its text is
                // the uuid of the matching media element.
                for (int i = 0; i < mediaList.Count; i++)
                {
                    Media media = mediaList[i];
                    mediabinXml.Add(
                        new XElement("mediaref",
                            new XAttribute("index", i),
                            new XText(media.Uuid)
                        )
                    );
                }
            }
            welsatroXml.Root.Add(projectXml);
        }

        /// <summary>
        /// Entry point. It reads the whole export at vegasPath and writes the XML document to
        /// welsatroPath; any parse error throws before anything is saved.
        /// </summary>
        public static void ConvertVegas2WELSATRO(string vegasPath, string welsatroPath)
        {
            Dictionary<int, List<Media>> trackIndexMediaListMap = new Dictionary<int, List<Media>>();
            using (StreamReader toHydraFile = new StreamReader(vegasPath))
            {
                // The five header counts are read and discarded, and the loop below stops at end
                // of stream instead of using these counts.
                toHydraFile.ReadLine(); //number of event
                toHydraFile.ReadLine(); //number of raw audio event
                toHydraFile.ReadLine(); //number of subclip
                toHydraFile.ReadLine(); //number of raw media
                toHydraFile.ReadLine(); //number of fx
                // A stray blank line at the end starts a new record and makes BuildMediaObject
                // throw when it reaches the audio flag.
                while (!toHydraFile.EndOfStream)
                {
                    Media media;
                    BuildMediaObject(toHydraFile, out media);
                    if (!trackIndexMediaListMap.ContainsKey(media.TrackIndex))
                    {
                        trackIndexMediaListMap.Add(media.TrackIndex, new List<Media>());
                    }
                    List<Media> mediaList = trackIndexMediaListMap[media.TrackIndex];
                    mediaList.Add(media);
                }
                foreach (List<Media> mediaList in trackIndexMediaListMap.Values)
                {
                    // Events are ordered by EventIndex within each track; List.Sort is not stable,
                    // so events with equal indices may end up in any order.
                    mediaList.Sort(delegate(Media x, Media y)
                    {
                        if (x.EventIndex < y.EventIndex)
                        {
                            return -1;
                        }
                        else if (x.EventIndex > y.EventIndex)
                        {
                            return 1;
                        }
                        else
                        {
                            return 0;
                        }
                    });
                }
                XDocument welsatroXml;
                WriteWELSATROXml(trackIndexMediaListMap, out welsatroXml);
                // The output is written while the input reader is still open, and only after every
                // record has been parsed.
                welsatroXml.Save(welsatroPath);
            }
        }
    }
}
