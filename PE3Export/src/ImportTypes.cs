using WELSATROModel.Interfaces;

namespace WELSATROModel.Objects
{
    // Import types as the exporters compare them with IPDNProject.ImportType (WELSATROImportType numbering).
    public static class WELSATROMediaImportType
    {
        public const int AAFSplice = (int)WELSATROImportType.kWELSATROImportAAF;
        public const int EDIUSTimeLine = (int)WELSATROImportType.kWELSATROImportEdius;
    }
}

namespace PE3Import
{
    // Import types as the export settings compare them with IPDNProject.ImportType (WELSATROImportType numbering).
    public static class WELSATRO_IMPORTTYPE
    {
        public const int WELSATRO_IMPORTTYPE_XMLPPRO = (int)WELSATROImportType.kWELSATROImportFCP7XML;
        public const int WELSATRO_IMPORTTYPE_AAFMEDIACOMPOSER = (int)WELSATROImportType.kWELSATROImportAAF;
    }
}
