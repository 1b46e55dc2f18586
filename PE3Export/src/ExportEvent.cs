/*
 * Describes one export event as a data contract holding a message, its kind (status, warning or
 * error) and an index, while the linked ExportRecord is kept in memory only and is left out of
 * serialized output.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using PrileFen;

namespace PE3Export
{
    public enum ExportEventType
    {
        ExportEventStatus,
        ExportEventWarning,
        ExportEventError
    }

    [DataContractAttribute(Name="ExportEvent")]
    public class ExportEvent
    {
        [NonSerialized]
        private ExportRecord mRecord;
        [DataMemberAttribute(Name = "message")]
        public string message { get; set; }
        [DataMemberAttribute(Name = "type")]
        public ExportEventType type { get; set; }
        [DataMemberAttribute(Name = "addIndex")]
        public int addIndex { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so the record never goes into the data contract.
        /// </summary>
        public ExportRecord record
        {
            get
            {
                return mRecord;
            }
            set
            {
                mRecord = value;
            }
        }
    }
}
