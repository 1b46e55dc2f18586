// Stands in for the video editor's scripting host API (Sony.Vegas): the host object, the command
// a script module adds to its menu, and the module entry interface. The host's own copy binds at
// run time; this one lets the plug-in build and run in a host stand-in.
using System;
using System.Collections;

namespace Sony.Vegas
{
  public class Vegas
  {
    public Vegas(Project project) { Project = project; }

    public Project Project { get; }

    // The stand-in has no render engine.
    public RenderStatus Render(string fileName, RenderTemplate template, Timecode start, Timecode length)
    {
      throw new NotSupportedException("The host stand-in cannot render.");
    }

    // The stand-in has no screen to refresh.
    public void UpdateUI() { }
  }

  public enum CommandCategory { Tools }

  public class CustomCommand
  {
    public CustomCommand(CommandCategory category, string name) { Category = category; Name = name; }

    public CommandCategory Category { get; }
    public string Name { get; }
    public string DisplayName { get; set; }
    public event EventHandler Invoked;

    // What the host does when the user picks the command from its menu.
    public void Invoke() { Invoked?.Invoke(this, EventArgs.Empty); }
  }

  public interface ICustomCommandModule
  {
    void InitializeModule(Vegas vegas);
    ICollection GetCustomCommands();
  }

  public class UndoBlock : IDisposable
  {
    public UndoBlock(string name) { Name = name; }

    public string Name { get; }
    // Set to discard the block's changes; the stand-in keeps no undo history, so nothing is rolled back.
    public bool Cancel { get; set; }
    public void Dispose() { }
  }

  public enum RenderStatus { Complete, Canceled }

  public class Renderer
  {
    public string FileTypeName { get; set; }
  }

  public class RenderTemplate
  {
    public string Name { get; set; }
  }
}
