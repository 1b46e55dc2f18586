/*
 * MVVM Light message carrying the export records selected for removal, available both as its
 * Content and as ExportRecords.
 */
using System.Windows.Controls;

using GalaSoft.MvvmLight.Messaging;
using PE3Export;

namespace PE3Export.Messages
{
    public class RemoveFromListMessage : GenericMessage<ExportRecord[]>
    {
        public RemoveFromListMessage(ExportRecord[] selectedExportRecords) : base(selectedExportRecords)
        {
            this.ExportRecords = selectedExportRecords;
        }

        public ExportRecord[] ExportRecords { get; set; }
    }
}
