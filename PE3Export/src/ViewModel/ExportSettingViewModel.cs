/*
 * Wraps a project's export settings for a view and exposes which kind of import the project came
 * from and which media exports it allows. It listens for changes on the settings object and
 * reports each one as a HasExportDefined change. ValidateSettings narrows the settings to a single
 * export target.
 */
using WELSATROModel.Interfaces;

namespace PE3Export.ViewModel
{
  public class ExportSettingViewModel : GalaSoft.MvvmLight.ViewModelBase
  {
    IPDNProject m_project;
    IPDNExportSettings m_exportSetting;
    public bool ExportSelected { get; set; }

    public ExportSettingViewModel(IPDNProject project)
    {
      m_project = project;
      m_exportSetting = project.ExportSettings;
      // The weak-event manager with an empty property name listens to every property change on the
      // settings, without the settings keeping a strong reference to this view model.
      System.ComponentModel.PropertyChangedEventManager.AddHandler(m_exportSetting, this.OnExportPropertyChanged, string.Empty);
      this.ExportSelected = false;

    }

    /// <summary>
    /// Any settings property may change HasExportDefined, so that one notification is raised
    /// whichever property changed.
    /// </summary>
    private void OnExportPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      this.RaisePropertyChanged("HasExportDefined");
    }

    /// <summary>
    /// Reduces the four export flags to one target in a fixed precedence: an AAF import forces AAF,
    /// then an FCP7 XML import or an XMLPremiere flag that is already set forces XML, then an audio
    /// copy wins over a video copy. For example, with an AAF import and both copy flags on, only
    /// AAF stays set. If no branch matches, no flag changes.
    /// </summary>
    public void ValidateSettings()
    {
      if ((int)WELSATROImportType.kWELSATROImportAAF == m_project.ImportType)
      {
        m_exportSetting.AAFMediaComposer = true;
        m_exportSetting.XMLPremiere = false;
        m_exportSetting.MediaFiles_CopyOfAudioFiles = false;
        m_exportSetting.MediaFiles_CopyOfVideoFiles = false;
        return;
      }
      else if ((int)WELSATROImportType.kWELSATROImportFCP7XML == m_project.ImportType || m_exportSetting.XMLPremiere)
      {
        m_exportSetting.AAFMediaComposer = false;
        m_exportSetting.XMLPremiere = true;
        m_exportSetting.MediaFiles_CopyOfAudioFiles = false;
        m_exportSetting.MediaFiles_CopyOfVideoFiles = false;
        return;
      }

      if (m_exportSetting.MediaFiles_CopyOfAudioFiles)
      {

        m_exportSetting.AAFMediaComposer = false;
        m_exportSetting.XMLPremiere = false;
        m_exportSetting.MediaFiles_CopyOfAudioFiles = true;
        m_exportSetting.MediaFiles_CopyOfVideoFiles = false;
        return;
      }
      else if (m_exportSetting.MediaFiles_CopyOfVideoFiles)
      {

        m_exportSetting.AAFMediaComposer = false;
        m_exportSetting.XMLPremiere = false;
        m_exportSetting.MediaFiles_CopyOfAudioFiles = false;
        m_exportSetting.MediaFiles_CopyOfVideoFiles = true;
        return;
      }
    }

    public IPDNExportSettings ExportSetting
    {
      get { return m_exportSetting; }
    }

    public bool IsMediaComposerImport
    {
      get { return (null != m_project) && ((int)WELSATROImportType.kWELSATROImportAAF == m_project.ImportType); }
    }

    public bool CanExportVideoFiles
    {
      get { return (null != m_project) && WELSATROExport.CanExportVideoFiles(m_project); }
    }

    public bool CanExportAudioFiles
    {
      get { return (null != m_project) && WELSATROExport.CanExportAudioFiles(m_project); }
    }

    public bool IsPProImport
    {
      get { return (null != m_project) && ((int)WELSATROImportType.kWELSATROImportFCP7XML == m_project.ImportType); }
    }

    public bool HasExportDefined
    {
      get { return ExportSetting.HasExportDefined; }
    }

    ~ExportSettingViewModel()
    {
      m_exportSetting.PropertyChanged -= this.OnExportPropertyChanged;
    }
  }
}
