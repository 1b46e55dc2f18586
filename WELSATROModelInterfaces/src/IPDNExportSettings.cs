/*
 * Declares the export settings contract. It holds boolean flags for Premiere XML (with audio
 * replacement), AAF, Vegas and copying audio or video media files, plus a string export path. It
 * also declares operations named for checkpointing and restoring, for defaults and for configuring
 * each editor. Extending INotifyPropertyChanged lets bindings observe the settable flags. Only
 * setToDefaults takes an argument, the current IPDNProject.
 */
using System.ComponentModel;

namespace WELSATROModel.Interfaces
{
    public interface IPDNExportSettings : INotifyPropertyChanged
    {
	    bool XMLPremiere {
            get;
            set;
        }
	    bool XMLPremiere_ReplaceAudio {
            get;
            set;
        }

	    bool MediaFiles_CopyOfAudioFiles {
            get;
            set;
        }
	    bool MediaFiles_CopyOfVideoFiles {
            get;
            set;
        }
        string MediaFiles_ExportPath {
            get;
            set;
        }

	    bool AAFMediaComposer {
            get;
            set;
        }
	    bool Vegas {
            get;
            set;
        }

        void checkpoint();
	    bool HasExportDefined
        {
            get;
        }

        void restore();

        bool changedFromCheckpoint();

        void setToDefaults(IPDNProject currentProject);
        
        void setDefaultsTo();
        
        void configureForPremiere();
        
        void configureForEdius();
        
        void configureForVegas();
        
        bool NoEditorSelected
        {
            get;
        }

        void resetSetting();
    }
}
