/*
 * Declares the clip group contract: a timed set of media with start, duration and end, an index
 * and track index, and a sync state from WELSATROClipGroupType. Change notification comes through
 * INotifyPropertyChanged. Groups are ordered with WELSATROModelComparisonResult, and member media
 * can be listed sorted by start or end, added, removed or tested for overlap.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

using CMTimeManaged;

using System.Collections.ObjectModel;

namespace WELSATROModel.Interfaces
{

    //------------------------------------------------

    public enum WELSATROClipGroupType
    {
        kClipGroupTypeSynced,       // every medium in group has a match, i.e. is synchronized
        kClipGroupTypeUnexamined,   // has not yet been found where things match (can change on every reexamination)
        kClipGroupTypeUnSynced,     // every medium in group does not have a match => it must be highlighted in orange, if highlighted
        kWELSATROClipGroupType_Expert
    };

    //------------------------------------------------

    public enum WELSATROModelComparisonResult
    {
        /// <summary>
        /// Fixed values of minus one, zero and one let a result be read as the sign of a three-way
        /// comparison.
        /// </summary>
        NSOrderedAscending = -1,
        NSOrderedSame = 0,
        NSOrderedDescending = 1
    }

    //------------------------------------------------------------------------------------------

    public interface IPDNClipGroup : INotifyPropertyChanged
    {      
	    WELSATROClipGroupType ClipGroupType 
	    {
            get;
            set;
        }

        CMTime Start
        {
            get;
            set;
        }

        int Index { get; }

        IPDNProject Project { get; }

        ReadOnlyCollection<IPDNMedia> MediaSet
        {
            get;
        }

	    string UUID { get; }

        /// <summary>
        /// Returns one of the three ordering values and also sets the bothBeforeAndAfter flag, so
        /// every caller must supply a variable for it.
        /// </summary>
        WELSATROModelComparisonResult compare(IPDNClipGroup clipGroup, out bool bothBeforeAndAfter);

        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long")]
        CMTime Duration 
        { 
            get;
        }

	    CMTime End 
	    {
            get;
        }

        ReadOnlyCollection<IPDNMedia> MediaSetSortedByStart();

        ReadOnlyCollection<IPDNMedia> MediaSetSortedByEnd();

        void AddMediaObject(IPDNMedia value);

        void RemoveMediaObject(IPDNMedia value);

        bool Overlaps(IPDNMedia mediaToTest);

        /// <summary>
        /// Both gap queries take the set of clip groups that are moving together.
        /// </summary>
        CMTime MinGapToLeft(HashSet<IPDNClipGroup> clipGroupsMoving);

        CMTime MinGapToRight(HashSet<IPDNClipGroup> clipGroupsMoving);

        /// <summary>
        /// Takes the other group together with a CMTime offset.
        /// </summary>
        void MergeClipGroup(IPDNClipGroup clipGroup, CMTime offset);

        int TrackIndex 
        { 
            get;
        }
    }

}
