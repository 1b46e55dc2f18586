// Stands in for the video editor's scripting host API (Sony.Vegas): the open project held in
// memory, with its tracks, events, takes, media and markers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Sony.Vegas
{
  public class Project
  {
    // Null until the project has been saved.
    public string FilePath { get; set; }
    public Tracks Tracks { get; } = new Tracks();
    public VideoProperties Video { get; } = new VideoProperties();
    public MarkerList Markers { get; } = new MarkerList();
  }

  public class VideoProperties
  {
    public double FrameRate { get => Timecode.FrameRate; set => Timecode.FrameRate = value; }
  }

  public class Tracks : Collection<Track> { }

  public abstract class Track
  {
    protected Track(int index, string name) { Index = index; Name = name; Events = new TrackEvents(this); }

    /// <summary>
    /// In this stub Index is fixed when the track is constructed and does not follow the track's
    /// place in Project.Tracks. In Vegas, Index gives the track's current position in the project's
    /// track list.
    /// </summary>
    public int Index { get; }
    public string Name { get; }
    public TrackEvents Events { get; }
    public bool Mute { get; set; }
    public bool Solo { get; set; }
    public bool Selected { get; set; }
    public abstract bool IsAudio();
  }

  public class VideoTrack : Track
  {
    public VideoTrack(int index, string name) : base(index, name) { }
    public override bool IsAudio() => false;
  }

  public class AudioTrack : Track
  {
    public AudioTrack(int index, string name) : base(index, name) { }
    public override bool IsAudio() => true;
  }

  public class TrackEvents : Collection<TrackEvent>
  {
    readonly Track _track;
    internal TrackEvents(Track track) { _track = track; }

    protected override void InsertItem(int index, TrackEvent item)
    {
      base.InsertItem(index, item);
      item.Track = _track;
    }

    protected override void RemoveItem(int index)
    {
      this[index].Track = null;
      base.RemoveItem(index);
    }
  }

  public abstract class TrackEvent
  {
    protected TrackEvent(Timecode start, Timecode length) { Start = start; Length = length; }

    public Track Track { get; internal set; }
    // Position on its track.
    public int Index => Track == null ? -1 : Track.Events.IndexOf(this);
    public Timecode Start { get; set; }
    public Timecode Length { get; private set; }
    public bool Selected { get; set; }
    public bool Locked { get; set; }
    public TrackEventGroup Group { get; internal set; }
    public bool IsGrouped => Group != null;
    public Takes Takes { get; } = new Takes();
    public Take ActiveTake { get { foreach (Take take in Takes) if (take.IsActive) return take; return null; } }
    public CustomData CustomData { get; } = new CustomData();
    public abstract bool IsAudio();
    public bool IsVideo() => !IsAudio();

    // A copy of this event (same length and takes) at start on the destination track.
    public TrackEvent Copy(Track destination, Timecode start)
    {
      TrackEvent copy = IsAudio() ? (TrackEvent)new AudioEvent(start, Length) : new VideoEvent(start, Length);
      foreach (Take take in Takes) copy.Takes.Add(new Take(take.Media, take.Offset, take.IsActive));
      destination.Events.Add(copy);
      return copy;
    }

    // Moves and resizes the event; with adjustTakes the media stays where it was on the timeline.
    public void AdjustStartLength(Timecode start, Timecode length, bool adjustTakes)
    {
      if (adjustTakes)
      {
        Timecode shift = start - Start;
        foreach (Take take in Takes) take.Offset += shift;
      }
      Start = start;
      Length = length;
    }
  }

  public class VideoEvent : TrackEvent
  {
    public VideoEvent(Timecode start, Timecode length) : base(start, length) { }
    public override bool IsAudio() => false;
  }

  public class AudioEvent : TrackEvent
  {
    public AudioEvent(Timecode start, Timecode length) : base(start, length) { }
    public override bool IsAudio() => true;
  }

  // Events that move together, e.g. the video and audio of one camera file.
  public class TrackEventGroup : Collection<TrackEvent>
  {
    protected override void InsertItem(int index, TrackEvent item)
    {
      base.InsertItem(index, item);
      item.Group = this;
    }

    protected override void RemoveItem(int index)
    {
      this[index].Group = null;
      base.RemoveItem(index);
    }
  }

  public class CustomData
  {
    readonly Dictionary<Guid, byte[]> _data = new Dictionary<Guid, byte[]>();

    // Null when nothing is stored under the key.
    public byte[] GetBytes(Guid key) => _data.TryGetValue(key, out byte[] data) ? data : null;
    public void SetBytes(Guid key, byte[] data) { _data[key] = data; }
    public void DeleteData(Guid key) { _data.Remove(key); }
  }

  public class Takes : Collection<Take> { }

  public class Take
  {
    public Take(Media media, Timecode offset, bool isActive) { Media = media; Offset = offset; IsActive = isActive; }

    public Media Media { get; }
    public string MediaPath => Media.FilePath;
    // Where in the media the event starts.
    public Timecode Offset { get; internal set; }
    public bool IsActive { get; }
  }

  public class Media
  {
    readonly VideoStream _video;

    // videoFrameRate is 0 for media without a video stream.
    public Media(string filePath, Timecode length, double videoFrameRate)
    {
      FilePath = filePath;
      Length = length;
      if (videoFrameRate > 0) _video = new VideoStream(videoFrameRate);
    }

    public string FilePath { get; }
    public Timecode Length { get; }
    public MediaMarkerList Markers { get; } = new MediaMarkerList();
    public virtual bool IsSubclip() => false;
    // Null when the media has no such stream.
    public VideoStream GetVideoStreamByIndex(int index) => index == 0 ? _video : null;
  }

  // A named part of another media file.
  public class Subclip : Media
  {
    public Subclip(Media parentMedia, Timecode start, Timecode length)
      : base(parentMedia.FilePath, length, parentMedia.GetVideoStreamByIndex(0)?.FrameRate ?? 0)
    {
      ParentMedia = parentMedia;
      Start = start;
    }

    public Media ParentMedia { get; }
    public Timecode Start { get; }
    public override bool IsSubclip() => true;
  }

  public class VideoStream
  {
    public VideoStream(double frameRate) { FrameRate = frameRate; }
    public double FrameRate { get; }
  }

  public class MediaMarkerList : Collection<MediaMarker> { }

  public class MediaMarker
  {
    public MediaMarker(Timecode position, string label) { Position = position; Label = label; }
    public Timecode Position { get; }
    public string Label { get; }
  }

  public class MarkerList : Collection<Marker> { }

  public class Marker
  {
    public Marker(Timecode position, string label) { Position = position; Label = label; }
    public Timecode Position { get; }
    public string Label { get; }
  }
}
