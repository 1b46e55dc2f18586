/*
 * A clip group is a set of media placed together on the project timeline: the group has its own
 * Start, and each member's Start is an offset inside the group, so changing the group Start moves
 * every member at once. The constructor registers the group with its project, and most reads and
 * edits lock on the project object, so they serialise with other work holding that lock. MediaSet
 * hands out a copy, so callers can loop over it while members change. compare orders two groups by
 * comparing every pair of their media, Overlaps and the MinGap methods test or measure spacing
 * against neighbouring clips, and MergeClipGroup moves another group's media into this one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using CMTimeManaged;
using WELSATROModel.Interfaces;
using PrileFen;

namespace WELSATROModel
{
    [Serializable]
    public class WELSATROClipGroup : WELSATROObservableObject, IPDNClipGroup
    {
        [NonSerialized]
        private string m_UUID;

        /// <summary>
        /// A null uuid gets a fresh Guid; a given uuid is used as is, with no check that it is
        /// unique.
        /// </summary>
        public WELSATROClipGroup( IPDNProject inProject, WELSATROClipGroupType clipGroupType, string uuid = null )
        {
            if( null == uuid )
            {
                m_UUID = Guid.NewGuid().ToString();
            }
            else
            {
                m_UUID = uuid;
            }

            Project = inProject;
            m_MediaSet = new List<IPDNMedia>();
            m_ClipGroupType = clipGroupType;
            m_Start = CMTime.kCMTimeZero;
            // Registering here, after every field is set, means building a group is enough to add
            // it to the project; a null project throws at this call.
            Project.AddClipGroup( this );
        }

        /// <summary>
        /// m_UUID is not serialized, so each deserialized group gets a new Guid here and loses the
        /// UUID it had before saving.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod( StreamingContext context )
        {
            if( null == m_UUID )
            {
                m_UUID = Guid.NewGuid().ToString();
            }
        }

        WELSATROClipGroupType m_ClipGroupType { get; set; }
        public WELSATROClipGroupType ClipGroupType
        {
            get { return m_ClipGroupType; }
            set
            {
                // Uses the same project lock as the media and timing members, so a type change
                // cannot interleave with them.
                lock( Project )
                {
                    m_ClipGroupType = value;
                }
            }
        }

        CMTime m_Start { get; set; }
        public CMTime Start
        {
            get { return m_Start; }
            set
            {
                lock( Project )
                {
                    // this test is used for exports success checks.
                    // but is external edits use zero insted of 86400
                    if ( value.value < 0 )
                    {
                        string message = string.Format( "Attempt to set negative start time ({0}s) on clip group", (decimal)value );
                        throw new System.Exception( message );
                    }

                    // Setting the same time again does nothing: no caches are cleared and no
                    // notification is raised.
                    if ( CMTime.CMTimeCompare( m_Start, value ) != 0 )
                    {
                        m_Start = value;

                        // medias are time-dependent, so they must clear their own internal
                        // time caches now that the timeline has shifted.
                        foreach ( IPDNMedia media in this.MediaSet )
                        {
                            media.ClearCachedTimeValues();
                        }                        
                        
                        // The notification is named TimelinePosition, not Start, so listeners must
                        // watch that name.
                        RaisePropertyChanged( "TimelinePosition" );
                    }
                }
            }
        }

        public int Index
        {
            get
            {
                // The position in the project's ClipGroups list, found by a linear search; a group
                // removed from the project reports -1.
                return Project.ClipGroups.IndexOf( this );
            }
        }

        public IPDNProject Project
        {
            get;
            internal set;
        }

        List<IPDNMedia> m_MediaSet { get; set; }
        public ReadOnlyCollection<IPDNMedia> MediaSet
        {
            get
            {
                lock( Project )
                {
                    // Copies the list under the lock, so the result is a snapshot that later adds
                    // and removes do not change, and each call allocates a new list.
                    return new List<IPDNMedia>( m_MediaSet ).AsReadOnly();
                }
            }
        }

        public string UUID
        {
            get
            {
                return m_UUID;
            }
        }

        public CMTime Duration
        {
            get
            {
		// An empty group has zero duration, so its End equals its Start.
		if( this.MediaSet.Count == 0 )
		{
		   return CMTime.kCMTimeZero;
		}

                ReadOnlyCollection<IPDNMedia> earliest = MediaSetSortedByStart();
                ReadOnlyCollection<IPDNMedia> latest = MediaSetSortedByEnd();

                // The span runs from the earliest member Start to the latest member End; members
                // spanning 2–5 s and 1–3 s give 5 − 1 = 4 s.
                CMTime min = earliest.First<IPDNMedia>().Start;
                CMTime max = latest.Last<IPDNMedia>().End;

                return CMTime.CMTimeSubtract( max, min );
            }
        }

        public CMTime End
        {
            get
            {
                return CMTime.CMTimeAdd( Start, Duration );
            }
        }

        public int TrackIndex
        {
            get
            {
                // Reports the bin index of the member that starts first; an empty group reports 0.
                lock( this )
                {
                    ReadOnlyCollection<IPDNMedia> sortedMedia = MediaSetSortedByStart();
                    if( 0 < sortedMedia.Count )
                    {
                        IPDNMedia firstMedia = sortedMedia.ElementAt( 0 );
                        return firstMedia.MediaBin.Index;
                    }
                }

                return 0;
            }
        }

        /// <summary>
        /// Sets hasClipsAfter when one of our media orders before one of theirs and hasClipsBefore
        /// for the reverse. Ascending means this group goes first and Descending means it goes
        /// after. When both flags are set, bothBeforeAndAfter is true: a single-clip group is
        /// placed after the other, and two multi-clip groups give Same.
        /// </summary>
        public WELSATROModelComparisonResult compare( IPDNClipGroup clipGroup, out bool bothBeforeAndAfter )
        {
            bool hasClipsBefore = false;
            bool hasClipsAfter = false;
            bothBeforeAndAfter = false;

            var ours = new List<IPDNMedia>( this.MediaSet );
            var theirs = new List<IPDNMedia>( clipGroup.MediaSet );

            // The loops cast every member to WELSATROMedia, so any other IPDNMedia implementation
            // in either group throws InvalidCastException.
            foreach( WELSATROMedia m in ours )
            {
                foreach( WELSATROMedia p in theirs )
                {
                    var result = m.Compare( p );
                    switch( result )
                    {
                        case WELSATROModelComparisonResult.NSOrderedAscending:
                            hasClipsAfter = true;
                            break;
                        case WELSATROModelComparisonResult.NSOrderedSame:
                            break;
                        case WELSATROModelComparisonResult.NSOrderedDescending:
                            hasClipsBefore = true;
                            break;
                    }
                }
            }

            // are we both before and after
            if (hasClipsAfter && hasClipsBefore)
            {
                bothBeforeAndAfter = true;
                if( this.MediaSet.Count == 1 )
                {
                    return WELSATROModelComparisonResult.NSOrderedDescending;
                }
                else if (clipGroup.MediaSet.Count == 1)
                {
                    return WELSATROModelComparisonResult.NSOrderedAscending;
                }

                return WELSATROModelComparisonResult.NSOrderedSame;
            }
            else
            {
                if( hasClipsAfter == true )
                {
                    return WELSATROModelComparisonResult.NSOrderedAscending;
                }
                else if( hasClipsBefore == true )
                {
                    return WELSATROModelComparisonResult.NSOrderedDescending;
                }
            }

            return WELSATROModelComparisonResult.NSOrderedSame;
        }

        public ReadOnlyCollection<IPDNMedia> MediaSetSortedByStart()
        {
            lock( Project )
            {
                // OrderBy is stable, so members with equal StartSeconds keep their MediaSet order.
                return MediaSet.OrderBy( media => media.StartSeconds ).ToList().AsReadOnly();
            }
        }

        public ReadOnlyCollection<IPDNMedia> MediaSetSortedByEnd()
        {
            lock( Project )
            {
                return MediaSet.OrderBy( media => media.EndSeconds ).ToList().AsReadOnly();
            }
        }

        public void AddMediaObject( IPDNMedia media )
        {
            lock( Project )
            {
                if( null != m_MediaSet )
                {
                    // Adding media that is already a member does nothing.
                    if( !m_MediaSet.Contains( media ) )
                    {
                        // A new member with a negative start shifts every existing member later by
                        // that amount and takes zero itself, so offsets stay relative and none is
                        // negative: members at 0 s and 2 s plus new media at −3 s become 3 s, 5 s
                        // and 0 s.
                        if ( media.Start.value < 0 )
                        {
                            foreach ( var clipInGroup in this.MediaSet )
                            {
                                clipInGroup.Start = CMTime.CMTimeSubtract( clipInGroup.Start, media.Start );
                            }

                            // this shift it because we just added content at 86400/h:m:s 
                            // knowing it would actually be at 0.
                            media.Start = CMTime.kCMTimeZero;
                        }


                        m_MediaSet.Add( media );
                    }
                }
            }
        }

        public void RemoveMediaObject( IPDNMedia value )
        {
            lock( Project )
            {
                if( null != m_MediaSet )
                {
                    if( m_MediaSet.Contains( value ) )
                    {
                        m_MediaSet.Remove( value );
                        // Only a member is removed; its ClipGroup is cleared so it no longer
                        // points at this group.
                        value.ClipGroup = null;
                    }
                }
            }
        }

        /// <summary>
        /// True if any member's timeline range intersects the tested range with positive length;
        /// ranges that only touch end to start do not overlap, and bins are not compared.
        /// </summary>
        public bool Overlaps( IPDNMedia mediaToTest )
        {
            var testTime = mediaToTest.TimeRangeUsingClipGroup;
            foreach( var media in MediaSet )
            {
                if( CMTimeRange.CMTimeRangeGetIntersection( media.TimeRangeUsingClipGroup, testTime ).duration.value > 0 )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the smallest gap between media objects in this group (WELSATROClipGroup) and 
        /// the media objects to the left of this group. If any media object in this group does not 
        /// have a media object to the left, the gap will be 0.  If clipGroupsMoving is not null,
        /// the method will skip any groups that are in the list mentioned.
        /// </summary>
        /// <returns>Computed gap.  This will never be less than 0.</returns>
        public CMTime MinGapToLeft( HashSet<IPDNClipGroup> clipGroupsMoving )
        {
            // Starts at positive infinity, so an empty group, or one whose every member is
            // skipped, returns infinity.
            CMTime returnVal = CMTime.kCMTimePositiveInfinity;

            foreach( var media in MediaSet )
            {
                var previousMedia = media.PreviousMedia();
                CMTime computeVal = CMTime.kCMTimeZero;
                if( null == previousMedia )
                {
                    // With no previous clip the gap is measured from timeline zero: a member at 4
                    // s with no predecessor and another at 10 s after a clip ending at 7 s give
                    // min(4, 3) = 3 s.
                    computeVal = media.StartUsingClipGroup;
                }
                else
                {
                    if( ( null != clipGroupsMoving && true == clipGroupsMoving.Contains( previousMedia.ClipGroup ) ) ||
                        previousMedia.ClipGroup == this )
                    {
                        // Neighbours in this group or in a group that is moving too are skipped,
                        // since they move along and leave the gap unchanged.
                        continue;
                    }

                    computeVal = CMTime.CMTimeSubtract( media.StartUsingClipGroup, previousMedia.EndUsingClipGroup );
                }

                if( CMTime.CMTimeCompare( computeVal, returnVal ) < 0 )
                {
                    returnVal = computeVal;
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Same as MinGapToLeft but to the right.
        /// </summary>
        /// <returns>Computed gap.  This will never be less than 0.</returns>
        public CMTime MinGapToRight( HashSet<IPDNClipGroup> clipGroupsMoving )
        {
            CMTime returnVal = CMTime.kCMTimePositiveInfinity;
            foreach( var media in MediaSet )
            {
                var nextMedia = media.NextMedia();
                CMTime computeVal = CMTime.kCMTimeZero;
                // A member with no next clip, or whose next clip is skipped, adds nothing, so a
                // group with nothing to its right returns infinity.
                if( ( null != nextMedia ) &&
                    ( null == clipGroupsMoving || false == clipGroupsMoving.Contains( nextMedia.ClipGroup ) ) &&
                    nextMedia.ClipGroup != this )
                {
                    computeVal = CMTime.CMTimeSubtract( nextMedia.StartUsingClipGroup, media.EndUsingClipGroup );
                    if( CMTime.CMTimeCompare( computeVal, returnVal ) < 0 )
                    {
                        returnVal = computeVal;
                    }
                }
            }

            return returnVal;
        }

        public void MergeClipGroup( IPDNClipGroup clipGroup, CMTime offset )
        {
            lock( Project )
            {
                foreach( var media in clipGroup.MediaSet )
                {
                    // The offset is added to each incoming media Start as is: a clip at 1 s merged
                    // with a 2 s offset lands at 3 s in this group.
                    media.Start = CMTime.CMTimeAdd( media.Start, offset );
                    media.ClipGroup = this;
                }

                // The emptied group is then taken out of the project while the project lock is
                // still held.
                Project.RemoveClipGroup( clipGroup );
            }
        }
    }
}
