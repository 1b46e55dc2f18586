// The host's part for the Vegas plug-in (PE3Vegas8), in the host stand-in: a saved project with a camera
// file (video and audio events, grouped) and a sound recorder file, the plug-in loaded through its
// entry class, and its Tools command invoked.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Sony.Vegas;

static class Program
{
  static int Main()
  {
    string work = Path.Combine(Path.GetTempPath(), "vegasexample_" + Guid.NewGuid().ToString("N").Substring(0, 8));
    Directory.CreateDirectory(Path.Combine(work, "project"));
    Directory.CreateDirectory(Path.Combine(work, "media"));
    string camera = Path.Combine(work, "media", "camera.mov");
    string recorder = Path.Combine(work, "media", "recorder.wav");
    Ffmpeg("-f lavfi -i testsrc=size=320x240:rate=25:duration=6 -f lavfi -i sine=frequency=440:duration=6 -c:v mpeg4 -c:a pcm_s16le \"" + camera + "\"");
    Ffmpeg("-f lavfi -i sine=frequency=440:duration=8 \"" + recorder + "\"");

    Project project = new Project { FilePath = Path.Combine(work, "project", "Show.veg") };
    project.Video.FrameRate = 25;
    Media cameraMedia = new Media(camera, Timecode.FromMilliseconds(6000), 25);
    Media recorderMedia = new Media(recorder, Timecode.FromMilliseconds(8000), 0);
    Track video = new VideoTrack(0, "Camera"), cameraAudio = new AudioTrack(1, "Camera audio"), recorderAudio = new AudioTrack(2, "Recorder");
    project.Tracks.Add(video);
    project.Tracks.Add(cameraAudio);
    project.Tracks.Add(recorderAudio);
    TrackEventGroup cameraGroup = new TrackEventGroup();
    cameraGroup.Add(AddEvent(video, new VideoEvent(Timecode.FromMilliseconds(0), cameraMedia.Length), cameraMedia));
    cameraGroup.Add(AddEvent(cameraAudio, new AudioEvent(Timecode.FromMilliseconds(0), cameraMedia.Length), cameraMedia));
    AddEvent(recorderAudio, new AudioEvent(Timecode.FromMilliseconds(7000), recorderMedia.Length), recorderMedia);

    // Load the plug-in as the host does: find its ICustomCommandModule, initialise it, take its commands.
    Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PE3Vegas8.dll"));
    Type entry = plugin.GetTypes().Single(t => typeof(ICustomCommandModule).IsAssignableFrom(t));
    ICustomCommandModule module = (ICustomCommandModule)Activator.CreateInstance(entry);
    module.InitializeModule(new Vegas(project));
    CustomCommand tools = module.GetCustomCommands().Cast<CustomCommand>().Single(c => c.Category == CommandCategory.Tools);
    Console.WriteLine("Project " + project.FilePath + ": invoking Tools > " + tools.DisplayName);

    // The module may stop on a modal message box; an unattended run gives up after a minute.
    Thread run = new Thread(tools.Invoke) { IsBackground = true };
    run.SetApartmentState(ApartmentState.STA);
    run.Start();
    if (!run.Join(TimeSpan.FromMinutes(1)))
    {
      Console.WriteLine("The command still waits on a message box after a minute; stopping.");
      Environment.Exit(1);
    }

    string events = Path.Combine(work, "project", "Show_pe3.txt");
    if (!File.Exists(events))
    {
      Console.WriteLine("The command wrote no events file.");
      return 1;
    }
    Console.WriteLine("Events file for the main program (IXRERA.EXE -Vegas \"" + events + "\"):");
    Console.Write(File.ReadAllText(events));
    Console.WriteLine("Markers added to the project: " + project.Markers.Count);
    return 0;
  }

  static TrackEvent AddEvent(Track track, TrackEvent evnt, Media media)
  {
    evnt.Takes.Add(new Take(media, Timecode.FromMilliseconds(0), true));
    track.Events.Add(evnt);
    return evnt;
  }

  static void Ffmpeg(string arguments)
  {
    using (Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + arguments) { UseShellExecute = false }))
    {
      ffmpeg.WaitForExit();
      if (ffmpeg.ExitCode != 0) throw new Exception("ffmpeg failed: " + arguments);
    }
  }
}
