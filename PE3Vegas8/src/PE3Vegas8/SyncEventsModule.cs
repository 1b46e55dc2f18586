/*
 * Runs one audio synchronization pass over the current project each time a custom command fires.
 * HandleCommandInvoked tags each selected audio event with a fresh GUID in its custom data, writes
 * a line-based description of those events to a text file beside the project, and runs IXRERA.EXE
 * from the assembly's folder on that file. The tool's standard output names a results file, which
 * is parsed into sync groups of clips keyed by those GUIDs; FindEvent maps each GUID back to a
 * timeline event. The groups are then laid end to end, shifted so a locked event stays put,
 * trimmed or moved where they fall before zero, and finally positioned and marked, all inside one
 * undo block. SetVegas must supply the host object and SetHandler must attach the handler before
 * the command can run.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Globalization;
using Sony.Vegas;
using ApplicationData;
using NLog;

namespace PE3Vegas8
{
  public class SyncEventsModule : ILogable
  {
    /// <summary>
    /// Set up by HandleCommandInvoked for each run and read by CreateLogPath, so the log path
    /// depends on the current project's folder.
    /// </summary>
    protected string _audioFileName;
    protected string _baseName;
    protected bool _bNoneSelected = false;  // no audio events were selected
    protected bool _cancelByUser = false;
    /// <summary>
    /// Static, so the value is shared by every instance; HandleCommandInvoked refuses to start
    /// while it lies strictly between 0 and 1 and the user has not cancelled, and resets it to zero
    /// otherwise.
    /// </summary>
    protected static float _current = 0.0f;
    protected string _defaultBasePath;
    protected int _hydra2Status = 0;
    /// <summary>
    /// Fixed key under which each event's GUID tag is stored in and read back from
    /// TrackEvent.CustomData; writing and lookup must use the same key.
    /// </summary>
    protected Guid _idGuid = new Guid("61DAC80D-F776-4C80-B88A-E2360760D413"); // for saving audio event GUID in custom data
    /// <summary>
    /// True when pointers are 4 bytes, that is, when the current process is 32-bit.
    /// </summary>
    protected bool _is32BitOS = IntPtr.Size == 4;
    /// <summary>
    /// Filled in by the constructor through myIsWoW64.
    /// </summary>
    protected bool _isWoW64 = false; // are we running 32-bit VEGAS on a 64-bit OS?
    /// <summary>
    /// Passed to NativeMethods.CorrectDrift and decoded as UTF-8 for the error message box when
    /// that call returns 3.
    /// </summary>
    protected byte[] _lastErrorMessage = new byte[1024];
    protected string _logFilePath;
    protected bool _logAvailable = false;
    protected object _mainForm;
    private readonly CustomCommand _myToolCommand = new CustomCommand(CommandCategory.Tools, "PluralEyesCommand");
    protected int _numAudioSelected;
    protected Timecode _renderLength;
    protected Timecode _renderStart;
    protected byte[] _resultsFromHydra = new byte[10 * 1024 * 1024];
    string _resultsToString;
    /// <summary>
    /// Rebuilt from scratch by FindSelectedAudioEvents; SelectAllAudioEvents appends to it, so it
    /// must be created first.
    /// </summary>
    protected List<TrackEvent> _selectedEvents;
    protected bool _skipHydra2 = false;
    /// <summary>
    /// Null until SetVegas is called; almost every method here dereferences it.
    /// </summary>
    protected Vegas _vegas = null;

    public SyncEventsModule()
    {
      // If IsWow64Process reports failure, myIsWoW64 throws Win32Exception, so construction itself
      // fails.
      _isWoW64 = myIsWoW64();
    }


    /// <summary>
    /// Adds the same offset to the start of every sync group in every reachable set, so the spacing
    /// between groups is kept and only their common origin moves. HandleCommandInvoked uses it to
    /// pin a locked event to its current timeline position.
    /// </summary>
    public void AdjustGroupStarts(Partition P, Timecode adjust)
    {
      foreach (ReachableSet rs in P.members)
      {
        foreach (SyncGroup sg in rs.members)
        {
          sg.start += adjust;
        }
      }
    }

    /// <summary>
    /// Calculates the start of each sync group
    /// Result is in the start of each sync group
    /// Group starts are rounded up to the next video frame
    /// </summary>
    /// <param name="P"></param>
    public void CalculateSyncGroupStarts(Partition P)
    {
      // Groups are laid one after another: each group starts at the first frame boundary at or
      // after the latest end of any clip in the previous group. Example: group 1 starts at 0 with
      // clips at offset 0 for 10 s and offset 2 s for 12 s, so the latest end is 14 s and group 2
      // starts at 14 s rounded up to a frame.
      LogStringB(LogTimestamp() + "Calculating start offsets of sync groups\n");
      Timecode gap = new Timecode(0.0d); // seconds between clips
      Timecode start = new Timecode(0.0d);  // the start of the first clip
      // calculate the synchronization start of each group
      foreach (ReachableSet rs in P.members)
      {
        foreach (SyncGroup sg in rs.members)
        {
          sg.start = start;
          // Seeding gap with the group's own start means a group whose clips all end earlier still
          // leaves the next group starting no earlier than this one.
          gap = start;

          // Find end of last event (using maximum of video and audio)
          foreach (Clip clip in sg.members)
          {
            // Each clip is mapped back to its timeline event through the GUID tag; a clip whose
            // event can no longer be found aborts the whole calculation.
            TrackEvent evnt = FindEvent(clip.id);
            if (null == evnt)
            {
              throw new MyException("Could not find the event with ID: " + clip.id + "\n");
            }
            // Clip offsets are relative to the group start, so this is the clip's absolute
            // position in the laid-out sequence.
            Timecode eventStart = clip.offset + start;
            Timecode eventEnd = new Timecode(0.0d);
            // For a grouped event the longest member length is used, so a video and its audio are
            // both covered even when their lengths differ.
            if (evnt.IsGrouped)
            {
              TrackEventGroup theGroup = evnt.Group;
              foreach (TrackEvent member in theGroup)
              {
                if (member.Length > eventEnd)
                {
                  eventEnd = member.Length; // end is max(end of video, end of audio)
                }
              }
            }
            else
            {
              eventEnd = evnt.Length;
            }
            if ((eventStart + eventEnd) > gap)
            {
              gap = eventStart + eventEnd;
            }
          }
          // Rounding up keeps every group start on a whole frame and never lets it overlap the
          // previous group's last clip.
          start = QuantizeCeil(gap);
        }
      }
    }

    /// <summary>
    /// Shown when a render reports cancellation; HandleCommandInvoked calls it from its
    /// CancelException catch and then cancels the undo block.
    /// </summary>
    private static void CancelExceptionHandler()
    {
      MessageBox.Show("Cancelled", "PluralEyes", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // returns a log path of the form "Data/pluraleyes000.log"
    // where the suffix is one higher than the maximum in the data directory
    // if no files exist it returns pluraleyes000.log
    public string CreateLogPath()
    {
      // A new directory cannot contain earlier logs, so the first number is used at once.
      // _defaultBasePath must already be set and end in a separator, because the file name is
      // appended directly.
      if (!Directory.Exists(_defaultBasePath))
      {
        Directory.CreateDirectory(_defaultBasePath);
        return _defaultBasePath + @"pluraleyes000.log";
      }
      string[] files = Directory.GetFiles(_defaultBasePath, "pluraleyes???.log");
      int max = -1;
      foreach (string file in files)
      {
        string alpha = Path.GetFileNameWithoutExtension(file); // should be of the form pluraleyes000
        // Only names of at least 13 characters are parsed, so the three characters after the
        // ten-letter prefix are read as the number.
        if (alpha.Length > 12)
        {
          alpha = alpha.Substring(10, 3);
          int num;
          bool res = Int32.TryParse(alpha, out num);
          if (res)
          {
            // Example: logs numbered 003 and 010 give max 10, so the next path ends in 011.log;
            // names whose suffix does not parse are ignored.
            max = Math.Max(num, max);
          }
        }
      }
      max++;
      // Capped at 999, so once 999 exists the same file name is returned again.
      max = Math.Min(max, 999);
      return _defaultBasePath + "pluraleyes" + max.ToString("D3") + @".log";
    }


    /// <summary>
    /// Completion returns normally, cancellation becomes CancelException, and every other status
    /// throws an Exception whose message lists the file, renderer type, template, start and length.
    /// The renderer argument is used only in that message.
    /// </summary>
    public void DoRender(string fileName, Renderer renderer, RenderTemplate renderTemplate, Timecode start, Timecode length)
    {
      LogStringB(LogTimestamp() + "Rendering to: " + fileName + "\n");
      RenderStatus result = _vegas.Render(fileName, renderTemplate, start, length);

      if (RenderStatus.Complete == result)
      {
        return;
      }
      else if (RenderStatus.Canceled == result)
      {
        throw new CancelException();
      }

      StringBuilder errorMessage = new StringBuilder("Render failed:\n");
      errorMessage.Append("\n    file name: ");
      errorMessage.Append(fileName);
      errorMessage.Append("\n    Renderer: ");
      errorMessage.Append(renderer.FileTypeName);
      errorMessage.Append("\n    Template: ");
      errorMessage.Append(renderTemplate.Name);
      errorMessage.Append("\n    Start Time: ");
      errorMessage.Append(start);
      errorMessage.Append("\n    Length: ");
      errorMessage.Append(length);
      throw new Exception(errorMessage.ToString());
    }


    public void DumpGroups(string title, Partition P)
    {
      int reachableGroupCount = 0;
      foreach (ReachableSet rs in P.members)
      {
        int syncGroupCount = 0;
        foreach (SyncGroup sg in rs.members)
        {
          int clipCount = 0;
          foreach (Clip clip in sg.members)
          {
            TrackEvent evnt = FindEvent(clip.id);
            string filename = evnt.ActiveTake.MediaPath;
            clipCount++;
          }
          syncGroupCount++;
        }
        reachableGroupCount++;
      }
    }


    /// <summary>
    /// Returns null if event not found
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    private TrackEvent FindEvent(Guid id)
    {
      // Linear scan over the events of audio tracks only; events on video tracks are never
      // matched, and the first event carrying the GUID is returned.
      foreach (Track track in _vegas.Project.Tracks)
      {
        if (track.IsAudio())
        {
          foreach (TrackEvent evnt in track.Events)
          {
            Guid evntId = new Guid();
            // Events without a tag make GetId return false and are skipped instead of throwing.
            bool success = GetId(evnt, ref evntId);
            if (success && evntId == id)
            {
              return evnt;
            }
          }
        }
      }
      return null;
    }


    /// <summary>
    /// Collects the selected events of audio tracks in track order, replacing any earlier list.
    /// </summary>
    public void FindSelectedAudioEvents()
    {
      _selectedEvents = new List<TrackEvent>();
      foreach (Track track in _vegas.Project.Tracks)
      {
        if (track.IsAudio())
        {
          foreach (TrackEvent evnt in track.Events)
          {
            if (evnt.Selected)
            {
              _selectedEvents.Add(evnt);
            }
          }
  
        }
      }
    }

    /// <summary>
    /// Returns the containing directory with exactly one trailing backslash. Example: C:\p\show.veg
    /// gives C:\p\.
    /// </summary>
    public string GetBasePath(string fullPath)
    {
      FileInfo f = new FileInfo(fullPath);
      return f.DirectoryName.TrimEnd('\\') + "\\";
    }

    /// <summary>
    /// Use the first video stream of the active take of the event
    /// If not a video clip, use the project frame rate
    ///</summary>
    ///<param name="evnt"></param>
    ///<param name="projectNtsc"></param>
    ///<param name="projectTimebase"></param>
    ///<param name="ntsc"></param>
    ///<param name="timebase"></param>
    public void GetFrameRate(TrackEvent evnt, bool projectNtsc, Int32 projectTimebase, out bool ntsc, out int timebase)
    {
          // The project values are the defaults, so audio events, and video events with no active
          // take, report the project frame rate unchanged.
          ntsc = projectNtsc;
          timebase = projectTimebase;

          if (evnt.IsAudio()) return; // nothing to do

          if (evnt.IsVideo())
          {
            // Reads the first video stream of each active take; if several takes were active, the
            // last one's rate would win because the loop does not stop.
            foreach (Take es in evnt.Takes) if (es.IsActive)
            {
              double framerate = es.Media.GetVideoStreamByIndex(0).FrameRate;
              // The raw stream rate is reduced to an integer timebase plus an NTSC flag by the
              // same rule used for the project rate.
              NormalizeFramerate(framerate, out ntsc, out timebase);
            }
          }
    }

    /// <summary>
    ///  returns true if successful
    /// </summary>
    /// <param name="evnt"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    private bool GetId(TrackEvent evnt, ref Guid id)
    {
      // The stored bytes are expected to be the 16 bytes written by HandleCommandInvoked.
      byte[] b = evnt.CustomData.GetBytes(_idGuid);

      // There's lots of event in the wrong track index if we don't
      // check for null here.
      if (b == null || b.Length == 0)
      {
        return false;
      }

      // new Guid(byte[]) throws ArgumentException unless the array holds exactly 16 bytes.
      id = new Guid(b);
      return true;
    }

    /// <summary>
    /// see if the original media is subclip and be sure to get the event's
    /// length in case it is trimmed on the timeline
    /// retval in frames
    /// Return false if the event has been trimmed: length different than the source media
    /// </summary>
    public bool GetInOutPoints(TrackEvent evnt, out long inPoint, out long outPoint)
    {
      // All values are frame counts: the in point is the active take's offset into its media, plus
      // the subclip's start in its parent when the media is a subclip, and the out point adds the
      // event's timeline length. Example: take offset 100, subclip start 50 and length 200 give in
      // 150 and out 350.
      Media media = evnt.ActiveTake.Media;
      inPoint = evnt.ActiveTake.Offset.FrameCount;

      if (media.IsSubclip())
      {
        Subclip subclipMedia = (Subclip)media;
        inPoint += subclipMedia.Start.FrameCount;
      }
      outPoint = inPoint + evnt.Length.FrameCount;

      // True only when the event is as long as its media, which GetRenderPath uses to decide
      // whether the in and out points belong in the file name.
      return (evnt.Length == evnt.ActiveTake.Media.Length);
    }


    /// <summary>
    /// Builds a sibling path with _undrifted before the extension. Example: D:\a\take.wav becomes
    /// D:\a\take_undrifted.wav.
    /// </summary>
    public string GetCorrectDriftPath(string audioPath)
    {
      StringBuilder correctDriftPath = new StringBuilder();
      correctDriftPath.Append(Path.GetDirectoryName(audioPath));
      correctDriftPath.Append("\\");
      correctDriftPath.Append(Path.GetFileNameWithoutExtension(audioPath));
      correctDriftPath.Append("_undrifted");
      correctDriftPath.Append(Path.GetExtension(audioPath));
      return correctDriftPath.ToString();
    }

    /// <summary>
    /// Returns only a file name, without any directory, with _sb before the extension. Example:
    /// mix.wav becomes mix_sb.wav.
    /// </summary>
    public string GetLevelAudioPath(string renderpath)
    {
      StringBuilder levelAudioPath = new StringBuilder();
      levelAudioPath.Append(Path.GetFileNameWithoutExtension(renderpath));
      levelAudioPath.Append("_sb");
      levelAudioPath.Append(Path.GetExtension(renderpath));
      return levelAudioPath.ToString();
    }

    /// <summary>
    /// Returns the media path of the first active take, or an empty string when no take is active.
    /// </summary>
    public string GetMediaFilePath(TrackEvent evnt)
    {
      string path = "";
      foreach (Take es in evnt.Takes)
      {
        if (es.IsActive)
        {
          path = es.MediaPath;
          break;
        }
      }

      return path;
    }

    /// <summary>
    /// For a subclip the parent media file is used, so temporary files sit beside the real source
    /// rather than at a subclip path.
    /// </summary>
    public string GetRenderPath(TrackEvent evnt)
    {
      Media media = evnt.ActiveTake.Media;
      string fullPath;

      if (media.IsSubclip())
      {
        Subclip sub = (Subclip)media;
        fullPath = sub.ParentMedia.FilePath;
      }
      else
      {
        fullPath = GetMediaFilePath(evnt);
      }
      
      StringBuilder renderPath = new StringBuilder();
      renderPath.Append(Path.GetDirectoryName(fullPath));
      renderPath.Append("\\pluraleyes_synctemp\\");
      // Creates the temporary folder as a side effect so the returned path can be written to;
      // CreateDirectory does nothing if it already exists.
      Directory.CreateDirectory(renderPath.ToString());
      renderPath.Append(Path.GetFileName(fullPath));
      long inPoint, outPoint;
      // An untrimmed event gets name_synctemp.wav; a trimmed one embeds its frame range, for
      // example take.mov_150_350_synctemp.wav, so different ranges of one source get distinct
      // files.
      if (GetInOutPoints(evnt, out inPoint, out outPoint))
      {
        renderPath.AppendFormat("_synctemp.wav");
      }
      else
      {
        renderPath.AppendFormat("_{0}_{1}_synctemp.wav", inPoint, outPoint);
      }

      return renderPath.ToString();
    }


    /// <summary>
    /// Start and End in units of frames
    /// </summary>
    public void GetStartEndPoints(TrackEvent evnt, out long start, out long end)
    {
      // Both values are timeline frame counts: the event start and that start plus its length.
      start = evnt.Start.FrameCount;
      end = start + evnt.Length.FrameCount;
    }

    /// <summary>
    /// Runs the whole synchronization inside one undo block; any exception is caught at the end,
    /// reported and makes the block cancel, so a failure part way through does not leave a
    /// half-applied sync as a normal undo step.
    /// </summary>
    public void HandleCommandInvoked(object sender, EventArgs args)
    {
      _bNoneSelected = false;
      using (UndoBlock undo = new UndoBlock("PluralEyes Synchronization"))
      {
        try
        {
          // The working folder and the exchange files are derived from the project path, so an
          // unsaved project cannot be processed.
          if (_vegas.Project.FilePath == null)
          {
            throw new MyException("Please save the project first.");
          }
          _defaultBasePath = GetBasePath(_vegas.Project.FilePath) + "\\pluraleyes\\";

          // Logging starts only here; messages passed to LogStringB before _logAvailable is set
          // are dropped, and an error thrown above is shown but not logged.
          _logFilePath = CreateLogPath();
          VegasLogger.Init(_logFilePath);
          _logAvailable = true;
          LogStringB(LogTimestamp() + "Project path: " + _vegas.Project.FilePath + "\n");
          LogStringB(LogTimestamp() + "PluralEyes 3 version: " + IXRERA.AppInfo.Version() + "\n");
          LogStringB(LogTimestamp() + Environment.OSVersion.ToString() + "\n");
          LogStringB(LogTimestamp() + "Culture: " + CultureInfo.CurrentCulture.Name + "\n");
          LogStringB(LogTimestamp() + "_defaultBasePath: " + _defaultBasePath + "\n");
          LogStringB(LogTimestamp() + "Directory setup: start\n");
          if (_current > 0.0f && _current < 1.0f && false == _cancelByUser)
          {
            throw new MyException("Last operation is still in progress.");
          }

          _current = 0.0f;
          _cancelByUser = false;
          FindSelectedAudioEvents();

          // With zero or one selected audio event there is nothing to sync against, so every track
          // and event is selected and the selection is cleared again once the description has been
          // written.
          if (_selectedEvents.Count == 0 || _selectedEvents.Count == 1)
          {
            _bNoneSelected = true;
            SelectAllEvents(true);
          }

          // Counted after any automatic selection, so a project with two locked events and nothing
          // selected is rejected too.
          if (NumSelectedAndLocked() > 1)
          {
            throw new MyException("Found multiple locked events.  Only one event can be locked.");
          }

          LogStringB(LogTimestamp() + "_defaultBasePath: " + _defaultBasePath + "\n");
          LogStringB(LogTimestamp() + "Checking file\n");
          // FileInfo.Exists is true only for a file, so this catches a plain file occupying the
          // folder name, while an existing folder passes.
          FileInfo fileInfo = new FileInfo(_defaultBasePath);
          if (fileInfo.Exists)
          {
            throw new MyException("There is already a file called\n" + _defaultBasePath + "\nPlease rename it");
          }

          LogStringB(LogTimestamp() + "Checking directory\n");
          DirectoryInfo directoryInfo = new DirectoryInfo(_defaultBasePath);
          
          if (!directoryInfo.Exists)
          {
            directoryInfo.Create();
          }

          LogStringB(LogTimestamp() + "Directory setup: finish\n");

          LogStringB(LogTimestamp() + "resultsTo: start\n");

          // Header lines, in order: project path, two fixed identifier lines, the working folder,
          // the project NTSC flag as TRUE or FALSE, and the project integer timebase.
          StringBuilder resultsTo = new StringBuilder(512);
          resultsTo.Append(_vegas.Project.FilePath + "\n");
          resultsTo.Append("VEGAS\n");
          resultsTo.Append("smel\n");
          resultsTo.Append(_defaultBasePath + "\n");
          double projectRate = ((VideoProperties)_vegas.Project.Video).FrameRate;
          bool projectNtsc;
          Int32 projectTimebase;

          NormalizeFramerate(projectRate, out projectNtsc, out projectTimebase);
          string projectNtscString = projectNtsc ? @"TRUE" : @"FALSE";
          resultsTo.Append(projectNtscString + "\n");
          resultsTo.AppendFormat("{0}\n", projectTimebase);

          // Mute and solo states of every track are recorded here and written back after the event
          // loop below, so each track ends with the states it had before.
          Dictionary<Track, bool> mute = new Dictionary<Track, bool>();
          Dictionary<Track, bool> solo = new Dictionary<Track, bool>();
          foreach (Track track in _vegas.Project.Tracks)
          {
            mute.Add(track, track.Mute);
            solo.Add(track, track.Solo);
          }

          foreach (Track track in _vegas.Project.Tracks)
          {
            if (track.IsAudio())
            {
              foreach (TrackEvent evnt in track.Events)
              {
                if (evnt.Selected)
                {
                  // Tag each event with a new ID stored in its custom data.
                  Guid id = Guid.NewGuid();
                  // Any earlier tag is deleted first, so every selected event carries only the
                  // GUID from this run and the results can be matched only against this run.
                  byte[] idBytes = id.ToByteArray();
                  evnt.CustomData.DeleteData(_idGuid);
                  evnt.CustomData.SetBytes(_idGuid, idBytes);

                  // Per event, in order: GUID, 0 if the event or its group has video else 1,
                  // temporary render path, media path, NTSC flag, timebase, in and out frames,
                  // timeline start and end frames, track index and event index.
                  resultsTo.Append(id + "\n");
                  resultsTo.Append(HasVideo(evnt) ? "0\n" : "1\n");
                  string renderPath = GetRenderPath(evnt);
                  resultsTo.Append(renderPath + "\n");
                  resultsTo.Append(GetMediaFilePath(evnt) + "\n");

                  // get the in and out points
                  bool eventFramesNtsc;
                  int eventTimebase;

                  GetFrameRate(evnt, projectNtsc, projectTimebase, out eventFramesNtsc, out eventTimebase);
                  string eventNtscString = eventFramesNtsc ? @"TRUE" : @"FALSE";
                  resultsTo.Append(eventNtscString + "\n");
                  resultsTo.AppendFormat("{0}\n", eventTimebase);

                  long inPointTemp, outPointTemp, startFrameTemp, endFrameTemp;
                  GetInOutPoints(evnt, out inPointTemp, out outPointTemp);
                  resultsTo.AppendFormat("{0}\n", inPointTemp);
                  resultsTo.AppendFormat("{0}\n", outPointTemp);

                  GetStartEndPoints(evnt, out startFrameTemp, out endFrameTemp);

                  resultsTo.AppendFormat("{0}\n", startFrameTemp);
                  resultsTo.AppendFormat("{0}\n", endFrameTemp);

                  // add tracknumbers
                  resultsTo.AppendFormat("{0}\n", track.Index);
                  resultsTo.AppendFormat("{0}\n", evnt.Index);


                  // add markers
                  MediaMarkerList localMarkers = evnt.ActiveTake.Media.Markers;
                  // The marker count comes first so a reader knows how many marker records follow;
                  // each marker position is given relative to the event's in point.
                  resultsTo.AppendFormat("{0}\n", localMarkers.Count);
                  foreach (MediaMarker marker in localMarkers)
                  {
                    resultsTo.AppendFormat("{0}\n", marker.Label);
                    resultsTo.AppendFormat("{0}\n", (marker.Position.FrameCount - inPointTemp));
                    resultsTo.AppendFormat("{0}\n", (marker.Position.FrameCount - inPointTemp));
                  }
                }
              }
            }
          }

          foreach (Track track in _vegas.Project.Tracks)
          {
            track.Mute = mute[track];
            track.Solo = solo[track];
          }
          _vegas.UpdateUI();
          _resultsToString = resultsTo.ToString();

          // Only the selection made automatically above is cleared, and SelectAllEvents(false)
          // deselects every event and track rather than restoring an earlier selection.
          if (_bNoneSelected)
          {
            SelectAllEvents(false);
          }

          LogStringB("----- ResultsToFile begin -----\n");
          using (StringReader reader = new StringReader(_resultsToString))
          {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
              LogStringB(line);
            }
          }
          LogStringB("----- ResultsToFile end -----\n");

          LogStringB(LogTimestamp() + "resultsTo: finish\n");

          LogStringB(LogTimestamp() + "IXRERA: start\n");
          // Example: C:\p\show.veg becomes C:\p\show_pe3.txt.
          string resultsToPath = Path.Combine(Path.GetDirectoryName(_vegas.Project.FilePath), Path.GetFileNameWithoutExtension(_vegas.Project.FilePath) + "_pe3.txt");
          string resultPath = String.Empty;

          // The description file is written and closed before the tool starts, since the tool
          // receives its path as an argument.
          StreamWriter sw = new StreamWriter(resultsToPath);
          sw.Write(_resultsToString);
          sw.Flush();
          sw.Close();
          ////////////////// Hydra 2 is inserted here
          try
          {
            // IXRERA.EXE is expected in the same folder as this assembly.
            string moduleLocation = Assembly.GetAssembly(typeof(SyncEventsModule)).Location;
            string moduleFolder = Path.GetDirectoryName(moduleLocation);
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = moduleFolder + Path.DirectorySeparatorChar + "IXRERA.EXE";
            startInfo.Arguments = "-Vegas " + "\"" + resultsToPath + "\"";
            startInfo.RedirectStandardOutput = true;
            // Standard output can be redirected only with UseShellExecute off.
            startInfo.UseShellExecute = false;
            LogStringB(LogTimestamp() + String.Format("IXRERA.EXE: module location - {0}\n", moduleLocation));
            LogStringB(LogTimestamp() + String.Format("IXRERA.EXE: startInfo.FileName - {0}\n", startInfo.FileName));
            LogStringB(LogTimestamp() + String.Format("IXRERA.EXE: startInfo.Arguments - {0}\n", startInfo.Arguments));
            LogStringB(LogTimestamp() + "IXRERA.EXE: start\n");
            using (Process process = System.Diagnostics.Process.Start(startInfo))
            {
              // Output is read to its end while the tool runs, so a full pipe never blocks it.
              StringReader output = new StringReader(process.StandardOutput.ReadToEnd());
              process.WaitForExit();
              LogStringB(LogTimestamp() + "IXRERA.EXE: finish\n");
              // The first line starting with "-Vegas " names the results file, and its quotes are
              // stripped.
              while (output.Peek() >= 0)
              {
  
                string line = output.ReadLine();
                if (line.StartsWith("-Vegas "))
                {
                  // Example: the line -Vegas "C:\p\out.txt" yields C:\p\out.txt.
                  resultPath = line.Remove(0, "-Vegas ".Length).Trim();
                  resultPath = resultPath.Replace("\"", "");
                  break;
                }
              }
              LogStringB(LogTimestamp() + String.Format("results-from path returned by IXRERA: {0}\n", resultPath));
            }
          }
          catch (Exception e)
          {
            LogStringB(LogTimestamp() + "IXRERA: exception in module/entry point\n");
            LogStringWithTimestamp(e.Message);
          }
          LogStringB(LogTimestamp() + "IXRERA: finish\n");
          ////////////////// Hydra 2 output in file named in "results-from", which was returned by Hydra 2
          LogStringB(LogTimestamp() + "Post hydra: start\n");

          // No results path means nothing to apply, so the undo block is cancelled and the handler
          // returns without a message.
          if (String.IsNullOrEmpty(resultPath))
          {
            undo.Cancel = true;
            return;
          }

          LogStringB("----- ResultsFromFile2 begin -----\n");
          using (StreamReader fr = new StreamReader(resultPath))
          {
            string fileResults = fr.ReadToEnd();
            using (StringReader reader = new StringReader(fileResults))
            {
              string line;
              while ((line = reader.ReadLine()) != null)
              {
                LogStringB(line);
              }
            }
            LogStringB("----- ResultsFromFile2 end -----\n");
            // Results layout: a group count, then per group an event count and, per event, six
            // lines: GUID, one further line, track number, event number, start in milliseconds and
            // drift correction.
            List<SyncGroup> thisReachable = new List<SyncGroup>();
            using (StringReader sr = new StringReader(fileResults))
            {
              // A fixed en-US culture makes the parser accept a dot as decimal separator whatever
              // the user's locale, so 1234.5 parses as 1234.5 ms.
              CultureInfo ic = new CultureInfo("en-US");
              // Get the number of groups
              string s = sr.ReadLine();
              int numGroups;
              bool parsed = Int32.TryParse(s, out numGroups);
              if (!parsed)
              {
                throw new MyException("Not a valid number of groups: " + s);
              }

              for (int i = 0; i < numGroups; ++i)
              {
                s = sr.ReadLine();
                int numEvents;
                parsed = Int32.TryParse(s, out numEvents);
                if (!parsed)
                {
                  throw new MyException("Not a valid number of events: " + s);
                }

                // Groups with no events are skipped entirely, so no empty SyncGroup is created.
                if (0 != numEvents)
                {
                  SyncGroup sg = new SyncGroup();
                  for (int j = 0; j < numEvents; ++j)
                  {
                    Guid id;
                    s = sr.ReadLine();
                    try
                    {
                      id = new Guid(s);
                    }
                    catch (Exception ex)
                    {
                      throw new MyException("GUID error: " + ex.Message + ": " + s);
                    }
                    string whereToSync = sr.ReadLine();
                    s = sr.ReadLine();
                    int trackNumber, eventNumber;
                    parsed = Int32.TryParse(s, out trackNumber);
                    if (!parsed)
                    {
                      throw new MyException("Not a valid track number: " + s);
                    }
                    s = sr.ReadLine();
                    parsed = Int32.TryParse(s, out eventNumber);
                    if (!parsed)
                    {
                      throw new MyException("Not a valid event number: " + s);
                    }

                    s = sr.ReadLine();

                    float startTimecodeFromHydra2;
                    parsed = Single.TryParse(s, NumberStyles.Float, ic, out startTimecodeFromHydra2);
                    if (!parsed)
                    {
                      throw new MyException("Invalid ms string: " + s);
                    }
                    // The millisecond value is turned into a Timecode and passed to the Clip below
                    // together with the event's GUID and its track and event numbers.
                    Timecode startTimecode = Timecode.FromMilliseconds(startTimecodeFromHydra2);

                    s = sr.ReadLine();
                    double driftCorrection;
                    parsed = Double.TryParse(s, NumberStyles.Float, ic, out driftCorrection);
                    if (!parsed)
                    {
                      throw new MyException("Invalid float string: " + s);
                    }

                    // The audio path in the results-from file is not full!
                    // So trying to figure out the full path is just sending the users down the wrong path
                    // of troubleshooting.
                    bool _applyDriftCorrection = false;

                    TrackEvent evnt = FindEvent(id);
                    if (evnt.IsAudio())
                    {
                      if (_applyDriftCorrection && driftCorrection != 0)
                      {
                        string audioPath = GetMediaFilePath(evnt);
                        MessageBox.Show(audioPath + "\n" + GetCorrectDriftPath(audioPath));
                        Int32 err = NativeMethods.CorrectDrift(audioPath, GetCorrectDriftPath(audioPath), driftCorrection, _lastErrorMessage);
                        switch (err)
                        {
                          case 0:
                            break;   // CorrectDrift succeeded
                          case 1:
                            MessageBox.Show("Correct drift: no correction needed");
                            break;
                          case 2:
                            MessageBox.Show("Correct drift: requested correction is too large");
                            break;
                          case 3:
                            MessageBox.Show("Correct drift:" + Encoding.UTF8.GetString(_lastErrorMessage));
                            break;
                          default:
                            break;
                        }
                      }
                    }

                    sg.Add(new Clip(id, trackNumber, eventNumber, startTimecode));
                  }
                  thisReachable.Add(sg);
                }
              }
            }

            // Construct a Partition of SyncGroups from the List of SyncGroups.
            Partition thisPartition = new Partition();
            ReachableSet thisRS = new ReachableSet();
            foreach (SyncGroup thisSG in thisReachable)
            {
              thisRS.Add(thisSG);
            }
            thisPartition.Add(thisRS);

            // calculate the start offsets
            CalculateSyncGroupStarts(thisPartition);

            // If there are any locked events, add an offset to start values here
            // and all events in all groups recalculate these values.
            LogStringB(LogTimestamp() + "Looking for locked events: start\n");
            // Only the first locked clip found decides the shift. The shift moves every group so
            // that this clip's computed position equals its current start. Example: locked event
            // at 60 s, group start 14 s and clip offset 2 s give an adjustment of 44 s, and 14 +
            // 44 + 2 = 60 s.
            bool bLockedEventFound = false;
            Timecode zero = new Timecode(0.0d);
            foreach (ReachableSet rs in thisPartition.members)
            {
              foreach (SyncGroup sg in rs.members)
              {
                foreach (Clip clip in sg.members)
                {
                  TrackEvent evnt = FindEvent(clip.id);
                  if (null == evnt)
                  {
                    throw new MyException("Could not find the event with ID: " + clip.id + "\n");
                  }
                  // A grouped event counts as locked when any member of its group is locked, not
                  // only the tagged audio event.
                  if (evnt.IsGrouped)
                  {
                    TrackEventGroup theGroup = evnt.Group;
                    foreach (TrackEvent member in theGroup)
                    {
                      if (member.Locked)
                      {
                        bLockedEventFound = true;
                        break;
                      }
                    }
                  }
                  else if (evnt.Locked)
                  {
                    bLockedEventFound = true;
                  }
                  if (bLockedEventFound)
                  {
                    AdjustGroupStarts(thisPartition, evnt.Start - sg.start - clip.offset);
                    break;
                  }
                }
                if (bLockedEventFound) break;
              }
              if (bLockedEventFound) break;
            }
            LogStringB(LogTimestamp() + "Locked event was " + ((bLockedEventFound) ? "found\n" : "not found\n"));
            LogStringB(LogTimestamp() + "Looking for locked events: finish\n");
            bool bTruncateEventsBeforeZero = false;
            bool bMoveEvents = false;
            // Shifting toward a locked event can push clips before zero, which is only checked
            // after such a shift.
            if (bLockedEventFound)
            {
              LogStringB(LogTimestamp() + "Checking if events will be truncated or moved: start\n");
              foreach (ReachableSet rs in thisPartition.members)
              {
                foreach (SyncGroup sg in rs.members)
                {
                  foreach (Clip clip in sg.members)
                  {
                    TrackEvent evnt = FindEvent(clip.id);
                    if (null == evnt)
                    {
                      throw new MyException("Could not find the event with ID: " + clip.id + "\n");
                    }
                    // A clip ending before zero cannot be shortened onto the timeline and must be
                    // moved; a clip that starts before zero but ends after it is shortened
                    // instead.
                    if (sg.start + clip.offset + evnt.Length < zero)
                    {
                      bMoveEvents = true;
                    }
                    else if (sg.start + clip.offset < zero)
                    {
                      bTruncateEventsBeforeZero = true;
                    }
                  }
                }
              }
              if (bMoveEvents)
              {
                LogStringB(LogTimestamp() + "Event(s) will be moved\n");
              }
              if (bTruncateEventsBeforeZero)
              {
                LogStringB(LogTimestamp() + "Event(s) will be truncated\n");
              }
              LogStringB(LogTimestamp() + "Checking if events will be truncated or moved: finish\n");
            }
            if (bMoveEvents || bTruncateEventsBeforeZero)
            {
              // The two new tracks get the next free indices and are added to the project only if
              // events are moved.
              int nextTrackNo = _vegas.Project.Tracks.Count;
              Track movedEventsVideoTrack = new VideoTrack(nextTrackNo, "Moved Events");
              Track movedEventsAudioTrack = new AudioTrack(nextTrackNo + 1, "Moved Events");
              Timecode lastStart = zero;
              List<TrackEvent> movedEvents = new List<TrackEvent>();
              if (bTruncateEventsBeforeZero)
              {
                  StringBuilder messageText = new StringBuilder("Because an event is locked, ");
                
                messageText.Append("some other events will need to be shortened.\n\n");
                messageText.Append("Press OK to allow these changes, or Cancel to discard the sync results");
                // Choosing Cancel throws MyException, which the outer handler reports as an error
                // and which cancels the undo block.
                DialogResult truncateConfirm = MessageBox.Show(messageText.ToString(), "Event Changes", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);
                if (truncateConfirm == DialogResult.Cancel)
                {
                  throw new MyException("Cancelled");
                }
              }
              if (bMoveEvents)
              {
                StringBuilder messageText = new StringBuilder("Because an event is locked, ");

                messageText.Append("some other events will need to be moved to a new track.\n\n");
                messageText.Append("Press OK to allow these changes, or Cancel to discard the sync results");
                DialogResult moveConfirm = MessageBox.Show(messageText.ToString(), "Event Changes", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);
                if (moveConfirm == DialogResult.Cancel)
                {
                  throw new MyException("Cancelled");
                }
                _vegas.Project.Tracks.Add(movedEventsVideoTrack);
                _vegas.Project.Tracks.Add(movedEventsAudioTrack);
              }
              LogStringB(LogTimestamp() + "Moving/truncating events: start\n");
              foreach (ReachableSet rs in thisPartition.members)
              {
                foreach (SyncGroup sg in rs.members)
                {
                  foreach (Clip clip in sg.members)
                  {
                    TrackEvent evnt = FindEvent(clip.id);
                    if (null == evnt)
                    {
                      throw new MyException("Could not find the event with ID: " + clip.id + "\n");
                    }
                    // Events lying wholly before zero are copied onto the new tracks one after
                    // another from zero. Example: moved events of 5 s and 3 s land at 0 s and 5 s.
                    if (sg.start + clip.offset + evnt.Length < zero)
                    {
                      if (evnt.IsGrouped)
                      {
                        TrackEventGroup theGroup = evnt.Group;
                        foreach (TrackEvent member in theGroup)
                        {
                          if (member.IsVideo())
                          {
                            member.Copy(movedEventsVideoTrack, lastStart);
                            movedEvents.Add(member);
                          }
                          if (member.IsAudio())
                          {
                            member.Copy(movedEventsAudioTrack, lastStart);
                            movedEvents.Add(member);
                          }
                        }

                      }
                      else
                      {
                        if (evnt.IsVideo())
                        {
                          evnt.Copy(movedEventsVideoTrack, lastStart);
                          movedEvents.Add(evnt);
                        }
                        if (evnt.IsAudio())
                        {
                          evnt.Copy(movedEventsAudioTrack, lastStart);
                          movedEvents.Add(evnt);
                        }
                      }
                      // The clip leaves its group once this group's loop finishes, so later
                      // positioning does not touch the copied originals.
                      clip.markedForDeletion = true;
                      lastStart += evnt.Length;
                    }
                    else if (sg.start + clip.offset < zero)
                    {
                      // The new start is negative and floored to a frame, so newLength equals the
                      // old length minus the cut-off part. Example: start at -2 s and length 10 s
                      // give length 8 s.
                      Timecode newStart = QuantizeFloor(sg.start + clip.offset);
                      Timecode newLength = evnt.Length + newStart;
                      Timecode adjustEventStart = evnt.Start - newStart;
                      if (evnt.IsGrouped)
                      {
                        TrackEventGroup theGroup = evnt.Group;
                        foreach (TrackEvent member in theGroup)
                        {
                          member.AdjustStartLength(adjustEventStart, newLength, true);
                        }
                      }
                      else
                      {
                        evnt.AdjustStartLength(adjustEventStart, newLength, true);
                      }
                      // With offset set to minus the group start, the final positioning places
                      // this event exactly at zero.
                      clip.offset = zero - sg.start;
                    }
                  }
                  sg.members.RemoveAll(delegate(Clip C) { return C.markedForDeletion; });
                  // Originals of moved events are removed from whichever track holds them; the
                  // list accumulates across groups, but events already removed no longer match
                  // Contains.
                  foreach (TrackEvent thisEvent in movedEvents)
                  {
                    foreach (Track thisTrack in _vegas.Project.Tracks)
                    {
                      if (thisTrack.Events.Contains(thisEvent))
                      {
                        thisTrack.Events.Remove(thisEvent);
                      }
                    }
                  }
                }
              }
              LogStringB(LogTimestamp() + "Moving/truncating events: finish\n");
            }

            // Set the position of each event from its group's start and its offset,
            // and add a marker at the start of each group

            bool bFirst = true; // true if first sync group to process
            int groupCount = 0;
            bool bLastGroupSingleEvent = false;
            foreach (ReachableSet rs in thisPartition.members)
            {
              foreach (SyncGroup sg in rs.members)
              {
                LogStringB(LogTimestamp() + "Processing group " + groupCount + "\n");
                Timecode delta = sg.start;
                MarkerList markers = _vegas.Project.Markers;

                // Groups emptied by moving are skipped, so they get neither a marker nor a group
                // number.
                if (sg.members.Count != 0)
                {
                  String newLabel;
                  bool bAddMarker;

                  // A run of consecutive single-event groups gets only one marker with the
                  // unsynced label, and only multi-event groups advance the counter. Example:
                  // groups of 3, 1, 1 and 2 events give markers numbered 000, unsynced, none, then
                  // 001.
                  if (sg.members.Count == 1)
                  {
                    bAddMarker = (!bLastGroupSingleEvent);
                    newLabel = "pluraleyes unsynced";
                    bLastGroupSingleEvent = true;
                  }
                  else
                  {
                    newLabel = "pluraleyes " + (groupCount).ToString("D3");
                    bLastGroupSingleEvent = false;
                    bAddMarker = true;
                  }
                  if (bAddMarker)
                  {
                    Timecode markerPosition = delta;
                    // Markers are clamped to zero because a group start can still be negative
                    // after a shift toward a locked event.
                    if (markerPosition < zero)
                    {
                      markerPosition = zero;
                    }
                    markers.Add(new Marker(markerPosition, newLabel));
                  }

                  int eventCount = 0;
                  foreach (Clip clip in sg.members)
                  {
                    LogStringB(LogTimestamp() + "  Processing event " + eventCount + "\n");
                    TrackEvent evnt = FindEvent(clip.id);
                    if (null == evnt)
                    {
                      throw new MyException("Could not find the event with ID: " + clip.id + "\n");
                    }
                    Timecode newPosition = clip.offset + delta;
                    // Video members get the position rounded to the nearest frame; with bFirst
                    // true, audio members get that same rounded position.
                    Timecode quantizedNewPosition = Quantize(newPosition);
                    Timecode quantizedVideoNewPosition = quantizedNewPosition;
                    Timecode newAudioPosition = bFirst ? quantizedNewPosition : newPosition;
                    if (evnt.IsGrouped)
                    {
                      TrackEventGroup theGroup = evnt.Group;
                      // Every member of a grouped event gets the same new start, so video and its
                      // audio stay aligned.
                      foreach (TrackEvent member in theGroup)
                      {
                        member.Start = member.IsVideo() ? quantizedVideoNewPosition : newAudioPosition;
                      }

                    }
                    else
                    {
                      evnt.Start = evnt.IsVideo() ? quantizedVideoNewPosition : newAudioPosition;
                    }
                    ++eventCount;
                  }
                  if (!bLastGroupSingleEvent)
                  {
                    ++groupCount;
                  }
                }
              }
            }
            LogStringB(LogTimestamp() + "Post hydra: finish\n");
          }
        }
        catch (CancelException)
        {
          CancelExceptionHandler();
          undo.Cancel = true;
        }
        catch (Exception ex)
        {
          MyExceptionHandler(ex);
          undo.Cancel = true;
        }
      }
    }

    public bool HasVideo(TrackEvent evnt)
    {
      // An ungrouped event answers for itself; a grouped one counts as having video when any
      // member of its group is a video event.
      TrackEventGroup theGroup = evnt.Group;
      if (theGroup == null)
      {
        return evnt.IsVideo();
      }
      else
      {
        foreach (TrackEvent member in theGroup)
        {
          if (member.IsVideo())
          {
            return true;
          }
        }
        return false;
      }

    }

    public void LogStringB(string msg)
    {
      // Messages are silently dropped until HandleCommandInvoked has initialised the logger for
      // the current run.
      if (!_logAvailable) return;
      VegasLogger.Info(msg);
    }

    public void LogStringWithTimestamp(string msg)
    {
      LogStringB(LogTimestamp() + msg);
    }

    public void MyExceptionHandler(Exception e)
    {
      // The message box is shown even when logging is not available yet, so early errors still
      // reach the user.
      MessageBox.Show(e.Message, "PluralEyes Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
      if (_logAvailable)
      {
        LogStringB(LogTimestamp() + "Exception: " + e.Message + "\n");
      }
    }

    // MyGetString: convert a (possibly 0-terminated) UTF8 byte array to a .Net string
    public string MyGetString(byte[] buffer)
    {
      // Decodes the whole buffer as UTF-8 and cuts at the first NUL character. Example: bytes for
      // abc, a zero, then xyz give abc.
      string temp = Encoding.UTF8.GetString(buffer);
      int index = temp.IndexOf('\0');
      if (index >= 0)
      {
        temp = temp.Remove(index);
      }
      return temp;
    }

    /// <summary>
    /// Find out if we're running As Wow64.
    /// </summary>
    private bool myIsWoW64()
    {
      bool retVal = false;
      // Major plus minor divided by ten, so version 5.1 becomes 5.1M and 6.1 becomes 6.1M,
      // compared as decimals to avoid floating-point error.
      decimal osVersion = Environment.OSVersion.Version.Major + (Environment.OSVersion.Version.Minor / 10M);
      // IsWow64Process is only called on Windows XP (5.1) and later
      if (osVersion >= 5.1M)
      {
        using (Process p = Process.GetCurrentProcess())
        {
          IntPtr handle = p.Handle;
          // The process handle stays valid inside the using block; a false return becomes a
          // Win32Exception built from the last Win32 error.
          bool success = NativeMethods.IsWow64Process(handle, out retVal);
          if (!success)
          {
            throw new System.ComponentModel.Win32Exception();
          }
          return retVal;
        }
      }
      return retVal;
    }
    
    public string LogTimestamp()
    { //Second   as a decimal number, in the range 00 to 59.
      //Minute   as a decimal number, in the range 00 to 59.
      //Hour     as a decimal number, in the range 00 to 23 (24-hour clock).
      //Day      as a decimal number, in the range 01 to 31.
      //Month    as a decimal number, in the range 01 to 12. January is month 1. December is month 12.
      //Year     as a decimal number.
      DateTime now = DateTime.Now;
      // Fields are zero-padded except the year, and the trailing space lets the message follow
      // directly.
      return String.Format("{0:####}-{1:00}-{2:00} {3:00}:{4:00}:{5:00} ", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
    }


    /// <summary>
    /// Picks whichever of f and f times 1001/1000 lies closer to an integer. Example: 29.97 gives
    /// 29.99997, which is nearer 30 than 29.97 is, so the result is NTSC with timebase 30; 25 gives
    /// exactly 25, so it is non-NTSC with timebase 25. A tie chooses NTSC.
    /// </summary>
    public void NormalizeFramerate(double f, out bool ntsc, out int timebase)
    {
      double n = (1001.0 * f) / 1000.0;  // possible ntsc framerate, which may or may not be close to f
      double diffF = f - Math.Floor(f + (1.0 / 2.0));  // the difference from f to its nearest integer
      double diffN = n - Math.Floor(n + (1.0 / 2.0)); // the difference from n to its nearest integer
      if (Math.Abs(diffF) < Math.Abs(diffN))
      {
        // the given framerate f is closer to an integer value, so use it, and set ntsc = false
        ntsc = false;
        // Adding one half and flooring rounds to the nearest integer.
        timebase = (int)Math.Floor(f + (1.0 / 2.0));
      }
      else
      {
        // the given framerate is closer to an ntsc integer value, so use that, and set ntsc = true
        ntsc = true;
        timebase = (int)Math.Floor(n + (1.0 / 2.0));
      }
    }

    public int NumSelectedAndLocked()
    {
      // Each locked event in a group adds one over the number of locked members in its group, so a
      // grouped video and audio pair that are both locked and selected counts as one event, not
      // two.
      double selectedAndLocked = 0.0d;

      foreach (Track track in _vegas.Project.Tracks)
      {
        foreach (TrackEvent evnt in track.Events)
        {
          if (evnt.Selected && evnt.Locked)
          {
            if (evnt.IsGrouped)
            {
              double count = 0;
              foreach (TrackEvent member in evnt.Group)
              {
                if (member.Locked)
                {
                  count += 1.0;
                }
              }
              selectedAndLocked += 1.0 / count;
            }
            else
            {
              selectedAndLocked += 1.0;
            }
          }
        }
      }
      // Convert.ToInt32 rounds to the nearest integer, halves to even, so 1.5 becomes 2 and 0.5
      // becomes 0.
      return Convert.ToInt32(selectedAndLocked);
    }

    /// <summary>
    /// Unmutes and unsolos every audio track; video tracks are left as they are.
    /// </summary>
    public void PutTracksIntoGoodState()
    {
      foreach (Track track in _vegas.Project.Tracks)
      {
        if (track.IsAudio())
        {
          track.Mute = false;
          track.Solo = false;
        }
      }
    }

    /// <summary>
    /// Round to video frame
    /// </summary>
    /// <param name="timecode"></param>
    /// <returns></returns>
    private static Timecode Quantize(Timecode timecode)
    {
      // Rounds to the nearer frame boundary, with an exact midpoint going up. Example at 30 fps:
      // 50 ms lies between 33.3 ms and 66.7 ms, hits the midpoint, and becomes 66.7 ms.
      Timecode floor = QuantizeFloor(timecode);
      Timecode ceil = QuantizeCeil(timecode);
      long test = ((floor.Nanos + ceil.Nanos) / 2);
      return (timecode.Nanos < test) ? floor : ceil;
    }
    private static Timecode QuantizeFloor(Timecode timecode)
    {
      // Timecode.FrameCount drops the partial frame, so this rounds down to a frame boundary.
      return Timecode.FromFrames(timecode.FrameCount);
    }
    private static Timecode QuantizeCeil(Timecode timecode)
    {
      Timecode floor = Timecode.FromFrames(timecode.FrameCount);
      // A value already on a frame boundary is returned unchanged; anything past it moves to the
      // next frame.
      if (timecode.Nanos > floor.Nanos)
      {
        return Timecode.FromFrames(timecode.FrameCount + 1);
      }
      return floor;
    }

    public void SelectAllAudioEvents(bool select)
    {
      foreach (Track track in _vegas.Project.Tracks)
      {
        if (track.IsAudio())
        {
          foreach (TrackEvent evnt in track.Events)
          {
            // Only unselected audio events are changed and appended, so events already in
            // _selectedEvents are not added twice.
            if (!evnt.Selected)
            {
              evnt.Selected = select;
              _selectedEvents.Add(evnt);
            }
          }
        }
      }
    }

    public void SelectAllEvents(bool select)
    {
      foreach (Track track in _vegas.Project.Tracks)
      {
        // Changes every track and every event, video included, not only audio.
        track.Selected = select;
        foreach (TrackEvent evnt in track.Events)
        {
          evnt.Selected = select;
        }
      }
    }

    public CustomCommand SetHandler(CustomCommand aCommand)
    {
      // Returns the same command so the caller can register it after the handler is attached.
      aCommand.Invoked += new EventHandler(HandleCommandInvoked);
      return aCommand;
    }

    public void SetVegas(Vegas vegas)
    {
      _vegas = vegas;
    }
  }
}
