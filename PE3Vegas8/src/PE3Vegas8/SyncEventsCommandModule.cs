using System.Collections;
using Sony.Vegas;

namespace PE3Vegas8
{
  /// <summary>
  /// The class the host loads: it hands the host to the worker and adds its command to the Tools menu.
  /// </summary>
  public class SyncEventsCommandModule : ICustomCommandModule
  {
    SyncEventsModule _module;

    public void InitializeModule(Vegas vegas)
    {
      _module = new SyncEventsModule();
      _module.SetVegas(vegas);
    }

    public ICollection GetCustomCommands()
    {
      CustomCommand command = new CustomCommand(CommandCategory.Tools, "IXRERACommand") { DisplayName = IXRERA.AppInfo.ProductName };
      return new[] { _module.SetHandler(command) };
    }
  }
}
