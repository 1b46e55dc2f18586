/*
 * Holds the data used to group clips into sync groups and sync groups into reachable sets, plus a
 * partition of those sets. Equivalent decides overlap from tracks alone: two groups overlap when
 * any clip pair shares a track, and a group overlaps a set when it overlaps any of its groups.
 * Adding a group to a set stamps the group with that set's id. MergeIntoParent later uses that id
 * to find the parent set in a partition and absorb another set into it. Absorbed sets stay in
 * their lists and are only flagged through markedForDeletion, so callers must skip or remove
 * flagged entries.
 */
using System;
using System.Collections.Generic;


namespace PE3_5Vegas8
{
    public class AdjacencyData
    {
        public AdjacencyData()
        {
            incoming = new List<int>();
            outgoing = new List<int>();
            isMinimal = false;
            markedForDeletion = false;
        }
        public List<int> incoming;
        public List<int> outgoing;
        public bool isMinimal;
        public bool markedForDeletion;
    }

    public class MyException : Exception
    {
        public MyException(String msg)
            : base(msg)
        {
        }
    }

    public class CancelException : Exception
    {
        public CancelException()
            : base()
        {

        }
    }

    public class SkipHydra2Exception : Exception
    {
        public SkipHydra2Exception()
        {

        }
    }

    public class Equivalent
    {
        /// <summary>
        /// Clips count as equivalent only by track number; id, ordinal and offset are ignored.
        /// </summary>
        public static bool ClipClip(Clip C, Clip D)
        {
            return (C.track == D.track);
        }

        /// <summary>
        /// Returns true at the first clip pair sharing a track, so an empty group always gives
        /// false; cost grows with the product of both member counts.
        /// </summary>
        public static bool GroupGroup(SyncGroup G, SyncGroup H)
        {
            foreach (Clip c in G.members)
            {
                foreach (Clip d in H.members)
                {
                    if (Equivalent.ClipClip(c, d)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when G overlaps at least one group of B, so an empty set gives false.
        /// </summary>
        public static bool GroupSet(SyncGroup G, ReachableSet B)
        {
            foreach (SyncGroup H in B.members)
            {
                if (Equivalent.GroupGroup(G, H)) return true;
            }
            return false;
        }
    }
    public class Clip
    {
        public Guid id { get; set; }
        public int track { get; set; }
        public int ordinal { get; set; }
        public Sony.Vegas.Timecode offset { get; set; }
        public bool markedForDeletion;
        public Clip(Guid _id, int _track, int _ordinal, Sony.Vegas.Timecode _offset)
        {
            id = _id;
            track = _track;
            ordinal = _ordinal;
            offset = _offset;
            markedForDeletion = false;
        }
    }
    public class SyncGroup
    {
        public List<Clip> members;
        public bool hasParent;
        public Guid parentID;
        public Sony.Vegas.Timecode start;
        public SyncGroup()
        {
            members = new List<Clip>();
            hasParent = false;
            parentID = Guid.Empty;
        }
        public void Add(Clip c)
        {
            members.Add(c);
        }
        /// <summary>
        /// Finds the set in P whose id equals this group's parentID and moves B's groups into it;
        /// the parent's id must therefore be set before groups are added.
        /// </summary>
        public void MergeIntoParent(Partition P, ReachableSet B)
        {
            bool gotParent = false;
            foreach (ReachableSet p in P.members)
            {
                if (this.parentID == p.id)
                {
                    gotParent = true;
                    p.Merge(B);
                    break;
                }
            }
            if (!gotParent)
            {
                // Reached when no set in P has this group's parentID.
                throw new MyException("Could not find parent for merge");
            }
        }

    }
    public class ReachableSet
    {
        public List<SyncGroup> members;
        public Guid id { get; set; }
        public bool markedForDeletion { get; set; }
        public ReachableSet()
        {
            members = new List<SyncGroup>();
            markedForDeletion = false;
            id = Guid.Empty;
        }
        /// <summary>
        /// Each moved group goes through Add, so it is reparented to this set's id. B's own list is
        /// left unchanged, so its groups appear in both sets until flagged sets are dropped.
        /// </summary>
        public void Merge(ReachableSet B)
        {
            foreach (SyncGroup g in B.members)
            {
                this.Add(g);
            }
            B.markedForDeletion = true;
        }
        public void Add(SyncGroup g)
        {
            // Overwrites any earlier parent, so a group points at the set that added it last.
            g.parentID = this.id;
            g.hasParent = true;
            members.Add(g);
        }
    }

    public class Partition
    {
        public List<ReachableSet> members;
        public Partition()
        {
            members = new List<ReachableSet>();
        }
        public void Add(ReachableSet gg)
        {
            members.Add(gg);
        }
    }
}
