using System.Reflection;
using WELSATROModel.Interfaces;
using PrileFen;


namespace WELSATROModel
{
    [System.Serializable]
    public class WELSATROExportSettings : WELSATROObservableObject, IPDNExportSettings
    {
        WELSATROExportSettings memento;

        public static string ExportSectionName
        {
            get
            {
                return "WELSATROExportSettings";
            }
        }

        #region XMLPremiere

        /// <summary>
        /// If true export XML for Premiere
        /// </summary>
        private bool m_XMLPremiere;

        /// <summary>
        /// Gets or sets XMLPremiere.  If true export XML for Premiere
        /// </summary>
        public bool XMLPremiere
        {
            get
            {
                return m_XMLPremiere;
            }
            set
            {
                m_XMLPremiere = value;
                this.RaisePropertyChanged( "XMLPremiere" );
            }
        }

        /// <summary>
        /// Gets or sets XMLPremiere_ReplaceAudio.  If true Replace audio in Premiere XML
        /// </summary>
        public bool XMLPremiere_ReplaceAudio
        {
            get;
            set;
        }
        #endregion

        #region Copy of source files
        #region CopyOfAudioFiles
        /// <summary>
        /// If true Create copys of media files of all clips
        /// </summary>
        private bool m_MediaFiles_CopyOfAudioFiles;

        /// <summary>
        /// Gets or sets MediaFiles_CopyOfAudioFiles.  If true Create copys of media files of all clips
        /// </summary>
        public bool MediaFiles_CopyOfAudioFiles
        {
            get
            {
                return m_MediaFiles_CopyOfAudioFiles;
            }
            set
            {
                m_MediaFiles_CopyOfAudioFiles = value;
                this.RaisePropertyChanged( "MediaFiles_CopyOfAudioFiles" );
            }
        }
        #endregion

        #region CopyOfVideoFiles
        /// <summary>
        /// If true Create copys of media files of all clips
        /// </summary>
        private bool m_MediaFiles_CopyOfVideoFiles;

        /// <summary>
        /// Gets or sets MediaFiles_CopyOfVideoFiles.  If true Create copys of media files of all clips
        /// </summary>
        public bool MediaFiles_CopyOfVideoFiles
        {
            get
            {
                return m_MediaFiles_CopyOfVideoFiles;
            }
            set
            {
                m_MediaFiles_CopyOfVideoFiles = value;
                this.RaisePropertyChanged( "MediaFiles_CopyOfVideoFiles" );
            }
        }
        #endregion

        #region MediaFiles_ExportPath
        /// <summary>
        /// Export path to copy media to
        /// </summary>
        public string MediaFiles_ExportPath { get; set; }
        #endregion
        #endregion

        #region AAFMediaComposer
        /// <summary>
        /// If true export AAF for MediaComposer
        /// </summary>
        private bool m_AAFMediaComposer;

        /// <summary>
        /// Gets or sets MediaComposer.  If true export AAF for MediaComposer
        /// </summary>
        public bool AAFMediaComposer
        {
            get
            {
                return m_AAFMediaComposer;
            }
            set
            {
                m_AAFMediaComposer = value;
                this.RaisePropertyChanged( "AAFMediaComposer" );
            }
        }
        #endregion

        #region Vegas
        /// <summary>
        /// If true export XML for vegas
        /// </summary>
        private bool m_Vegas;

        /// <summary>
        /// Gets or sets Vegas.  If true export XML for vegas
        /// </summary>
        public bool Vegas
        {
            get
            {
                return m_Vegas;
            }
            set
            {
                m_Vegas = value;
                this.RaisePropertyChanged( "Vegas" );
            }
        }
        #endregion

        #region HasExportDefined
        /// <summary>
        /// Gets HasExportDefined.
        /// </summary>
        public bool HasExportDefined
        {
            get
            {
                return this.AAFMediaComposer || 
                        this.MediaFiles_CopyOfAudioFiles || 
                        this.MediaFiles_CopyOfVideoFiles ||
                        this.Vegas ||
                        this.XMLPremiere;
            }
        }
        #endregion


        public void checkpoint()
        {
            this.memento = (WELSATROExportSettings)MemberwiseClone();
        }

        public void restore()
        {
            this.ShallowCopy( this.memento );
        }

        public bool changedFromCheckpoint()
        {
            System.Type type = this.GetType();
 
            foreach (PropertyInfo prop in type.GetProperties()) 
            {
                if( prop.CanWrite ) 
                {
                     object currentObject = type.GetProperty(prop.Name).GetValue(this, null);
                     object checkObject = type.GetProperty(prop.Name).GetValue(this.memento, null);
                     if( currentObject != null || checkObject != null ) 
                     {
                         if( false == object.Equals( currentObject, checkObject ) )
                         {
                             return true;
                         }
                     }
                }
            }

            return false;            
        }

        public void setToDefaults( IPDNProject currentProject )
        {
            System.Type type = this.GetType();
 
            foreach (PropertyInfo prop in type.GetProperties()) 
            {
                if( prop.CanWrite ) 
                {
                    string fieldName = prop.Name;
                    string userSetting = UserSettingsUtil.GetUserSetting(WELSATROExportSettings.ExportSectionName, fieldName);
                    if( false == string.IsNullOrEmpty( userSetting ) )
                    {
                        if ( prop.PropertyType == typeof(System.String) )
                        {
                            prop.SetValue(this, userSetting, null);
                        }
                        else if (prop.PropertyType == typeof(System.Boolean))
                        {
                            prop.SetValue(this, bool.Parse(userSetting), null);
                        }
                    }
                }
            }

            // Don't allow the use of non-AAF formats if the current save format is *.pdazz (AAF)
            if(null == currentProject)
            {
                this.AAFMediaComposer = false; 
            }
            else if( (int)WELSATROImportType.kWELSATROImportAAF != currentProject.ImportType )
            {
                this.AAFMediaComposer = false;
            }
            else
            {
                bool holdAAF = this.AAFMediaComposer;
                resetSetting();
                this.AAFMediaComposer = holdAAF;
            }
        }

        public void setDefaultsTo( )
        {
            System.Type type = this.GetType();
 
            foreach (PropertyInfo prop in type.GetProperties()) 
            {
                if( prop.CanWrite ) 
                {
                    string fieldName = prop.Name;
                    object value = type.GetProperty(prop.Name).GetValue(this, null);

                    UserSettingsUtil.SetUserSetting(WELSATROExportSettings.ExportSectionName, fieldName, value);
                }
            }
        }

        public void configureForPremiere()
        {
            resetSetting();
            this.XMLPremiere = true;
            this.XMLPremiere_ReplaceAudio = true;
        }

        public void configureForEdius()
        {
            resetSetting();
            this.XMLPremiere = true;         // they are using the Premiere select for ious as well
            this.XMLPremiere_ReplaceAudio = false;
        }

        public void configureForVegas()
        {
            resetSetting();
            this.Vegas = true;
        }

        public bool NoEditorSelected
        {
            get
            {
                bool result = ( false == XMLPremiere && 
                                false == AAFMediaComposer &&
                                false == Vegas );

                return result;
            }
        }

        protected void ShallowCopy(object obj)
        {
            System.Type type = obj.GetType();
            foreach (PropertyInfo prop in type.GetProperties())
            {
                if (prop.CanWrite)
                {
                    prop.SetValue(this, type.GetProperty(prop.Name).GetValue(obj, null), null);
                }
            }
        }

        public void resetSetting()
        {
            System.Type type = this.GetType();
 
            foreach (PropertyInfo prop in type.GetProperties())
            {
                if (prop.CanWrite && prop.PropertyType == typeof(System.Boolean) )
                {
                    prop.SetValue(this, false, null);
                }
            }
        }
    }
}
