using System;
using System.Collections.Generic;
using System.Linq;
using CMTimeManaged;
using WELSATROModel.Interfaces;

namespace LayoutManager
{
    public delegate void LogMessageT(string message);

    /// <summary>
    /// Timeline layout: places the clip groups on the timeline (sets each group's Start) so that
    /// no two clips of one bin overlap. The media starts inside a group (the sync offsets) are kept.
    /// </summary>
    public static class WELSATROLayout
    {
        static LogMessageT m_LogMessage;

        public static void LogMessageCallBackSet(LogMessageT logMessage)
        {
            m_LogMessage = logMessage;
        }

        static void Log(string message)
        {
            if (m_LogMessage != null)
            {
                m_LogMessage(message);
            }
        }

        /// <summary>
        /// Keeps the clip order of every bin: the groups are taken in the project's clip group order
        /// (see WELSATROHydraInterface.determineClipGroupOrdering) and each one is put as early as the
        /// clips already placed in its bins allow.
        /// </summary>
        public static void refreshTimelineLayout_GraphAlgorithm(IPDNProject project)
        {
            var placed = new List<IPDNMedia>();
            foreach (IPDNClipGroup group in project.ClipGroups)
            {
                CMTime start = CMTime.kCMTimeZero;
                foreach (IPDNMedia media in group.MediaSet)
                {
                    foreach (IPDNMedia other in placed)
                    {
                        if (other.MediaBin != media.MediaBin)
                        {
                            continue;
                        }
                        CMTime earliest = CMTime.CMTimeSubtract(other.EndUsingClipGroup, media.Start);
                        if (CMTime.CMTimeCompare(earliest, start) > 0)
                        {
                            start = earliest;
                        }
                    }
                }
                group.Start = start;
                placed.AddRange(group.MediaSet);
            }
            Log(String.Format("Layout (clip order kept): {0} clip groups placed, timeline ends at {1:0.000}s", project.ClipGroups.Count, CMTime.CMTimeGetSeconds(project.End)));
        }

        /// <summary>
        /// Packs the groups without keeping the clip order: groups with more clips first, each one at
        /// the earliest time where none of its clips overlaps a clip already placed in the same bin.
        /// </summary>
        public static void refreshTimelineLayout_PackingAlgorithm(IPDNProject project)
        {
            var placed = new List<IPDNMedia>();
            var groups = project.ClipGroups.OrderByDescending(g => g.MediaSet.Count).ToList();
            foreach (IPDNClipGroup group in groups)
            {
                var members = group.MediaSet;
                var candidates = new List<CMTime> { CMTime.kCMTimeZero };
                foreach (IPDNMedia media in members)
                {
                    foreach (IPDNMedia other in placed)
                    {
                        if (other.MediaBin == media.MediaBin)
                        {
                            CMTime candidate = CMTime.CMTimeSubtract(other.EndUsingClipGroup, media.Start);
                            if (candidate.value > 0)
                            {
                                candidates.Add(candidate);
                            }
                        }
                    }
                }
                candidates.Sort(CMTime.CMTimeCompare);

                foreach (CMTime candidate in candidates)
                {
                    bool fits = true;
                    foreach (IPDNMedia media in members)
                    {
                        var range = new CMTimeRange(CMTime.CMTimeAdd(candidate, media.Start), media.ClipDuration);
                        if (placed.Any(other => other.MediaBin == media.MediaBin &&
                            CMTimeRange.CMTimeRangeGetIntersection(range, other.TimeRangeUsingClipGroup).duration.value > 0))
                        {
                            fits = false;
                            break;
                        }
                    }
                    if (fits)
                    {
                        group.Start = candidate;
                        break;
                    }
                }
                placed.AddRange(members);
            }
            Log(String.Format("Layout (packed): {0} clip groups placed, timeline ends at {1:0.000}s", groups.Count, CMTime.CMTimeGetSeconds(project.End)));
        }
    }

    /// <summary>
    /// Orders the project's clip groups so that, in every bin, the group of a clip comes after the
    /// groups of the clips before it (IPDNClipGroup.compare). Groups whose clips interleave with
    /// each other (a cycle) are taken in their current order.
    /// </summary>
    public static class WELSATROHydraInterface
    {
        public static void determineClipGroupOrdering(IPDNProject project)
        {
            List<IPDNClipGroup> groups = project.ClipGroups.ToList();
            int n = groups.Count;
            var successors = new List<int>[n];
            var predecessorCount = new int[n];
            for (int i = 0; i < n; i++)
            {
                successors[i] = new List<int>();
            }
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    bool bothBeforeAndAfter;
                    WELSATROModelComparisonResult result = groups[i].compare(groups[j], out bothBeforeAndAfter);
                    if (result == WELSATROModelComparisonResult.NSOrderedAscending)
                    {
                        successors[i].Add(j);
                        predecessorCount[j]++;
                    }
                    else if (result == WELSATROModelComparisonResult.NSOrderedDescending)
                    {
                        successors[j].Add(i);
                        predecessorCount[i]++;
                    }
                }
            }

            var ordered = new List<IPDNClipGroup>(n);
            var done = new bool[n];
            while (ordered.Count < n)
            {
                int next = -1;
                for (int i = 0; i < n && next < 0; i++)
                {
                    if (!done[i] && predecessorCount[i] == 0)
                    {
                        next = i;
                    }
                }
                if (next < 0)
                {
                    // interleaved groups: take the first one left
                    next = Array.IndexOf(done, false);
                }
                done[next] = true;
                ordered.Add(groups[next]);
                foreach (int j in successors[next])
                {
                    predecessorCount[j]--;
                }
            }
            project.SetClipGroups(ordered);
        }
    }
}
