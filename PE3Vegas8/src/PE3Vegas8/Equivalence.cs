using System;
using System.Collections.Generic;
using Sony.Vegas; // For Timecode
using NLog;

namespace PE3Vegas8
{
    public class MyException : Exception
    {
        public MyException(string msg) : base(msg)
        {
        }
    }
    public class CancelException:Exception
    {
        public CancelException() : base()
        { }
    }
    public class SkipHydra2Exception : Exception {
        public SkipHydra2Exception():base()
        { }
    }
    public class Equivalent
    {
            // The following functions test equivalancy, viz. RFC = E (G,x)
            // Note that the implementation of E depends on ClipClip in that
            // other aspects of the implementation of the algorithm still work
            // This allows the addition of extraneous stuff in future
        public static bool ClipClip(Clip C, Clip D)
        {
            // Clips are equivalent only on the same track; id, ordinal and offset play no part.
            return (C.track == D.track);
        }

        /// <summary>
        /// True if any clip of G shares a track with any clip of H, so an empty group never
        /// matches.
        /// </summary>
        public static bool GroupGroup (SyncGroup G, SyncGroup H)
        {
            foreach ( Clip c in G.members )
                foreach (Clip d in H.members)
                    if (ClipClip(c, d))
                        return true;
            return false;
        }
        /// <summary>
        /// True if G matches some group in B; an empty B gives false.
        /// </summary>
        public static bool GroupSet(SyncGroup G, ReachableSet B)
        {
            foreach ( SyncGroup g in B.members)
                if (GroupGroup(G, g))
                    return true;
            return false;
        }
    }
    public class Clip
    {
        public Guid id {get;set;}
        public int track { get; set; }
        public int ordinal {get;set;} // Used for keeping track of Reachable sets and partitions.
        public Timecode offset {get; set; }
        public bool markedForDeletion;
        public Clip(Guid _id, int _track, int _ordinal, Timecode _offset)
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
        public Guid parentID; // parent is a reachable set (for min) or if a ReachableSet, itself.
        public Timecode start;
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
        /// Merges B into the set in P whose id equals parentID; B stays in P, only flagged. Throws
        /// MyException when no set in P has that id.
        /// </summary>
        public void MergeIntoParent(Partition P,ReachableSet B)
        {
            bool foundit = false;
            foreach ( ReachableSet gg in P.members)
                if (parentID == gg.id)
                {
                    foundit = true;
                    gg.Merge(B);
                    break;
                }
            if (!foundit)
                throw new MyException("Could not find parent for merge");
        }
    }
    public class ReachableSet
    {
        public Guid id { get; set; }
        public List<SyncGroup> members;
        public bool markedForDeletion { get; set; }
        /// <summary>
        /// Each set gets a fresh Guid, which SyncGroup.parentID is matched against.
        /// </summary>
        public ReachableSet() // long guid = 32 hex digits.
        {
            members = new List<SyncGroup>();
            markedForDeletion = false;
            id = Guid.NewGuid();
        }
        /// <summary>
        /// Every group of B is repointed to this set; B keeps its list and is only flagged, so
        /// callers must drop it.
        /// </summary>
        public void Merge(ReachableSet B)
        {
            foreach (SyncGroup g in B.members)
                Add(g);
            B.markedForDeletion = true;
        }

        // Adding a SyncGroup is what sets its hasParent == true and parentID
        public void Add(SyncGroup g)  // So this way any SyncGroup can increment the estimated count of Clips in the ReachableSet
        {
            g.parentID = id;
            g.hasParent = true;
            // No duplicate check: adding a group twice lists it twice.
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
        public void Add(ReachableSet gg) { members.Add(gg); }
    }
}
