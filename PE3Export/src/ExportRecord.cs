/*
 * Describes one export: its type, time, output path, title and the events logged while it ran.
 * Events live in a HashSet, which keeps no order, so eventAdd numbers them and eventsString sorts
 * by that number to show them in the order added. save goes through the owning log, so exportLog
 * must be set first, either by recordAdd or by the log's deserialization hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Runtime.Serialization;

using PrileFen;

namespace PE3Export
{
    [DataContractAttribute(Name = "ExportRecord")]
    public class ExportRecord
    {
        public ExportRecord()
        {
            events = new HashSet<ExportEvent>();
        }

        /// <summary>
        /// Not a data member, so the XML never holds the link to the log; it is restored after
        /// loading.
        /// </summary>
        [NonSerialized]
        ExportLog mExportLog;

        public ExportLog exportLog
        {
            get { return mExportLog; }
            set { mExportLog = value; }
        }

        [DataMemberAttribute(Name = "events")]
        public HashSet<ExportEvent> events { get; set; }

        public ExportEvent eventAdd(ExportEventType type, string description)
        {
            ExportEvent ee = new ExportEvent();
            this.events.Add(ee);

            ee.type = type;
            ee.message = description;
            ee.record = this;
            // Numbered after insertion, so the first event gets 1 and the second gets 2.
            ee.addIndex = this.events.Count();

            return ee;
        }

        [OnDeserialized()]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            foreach (ExportEvent ee in events)
            {
                ee.record = this;
            }
        }

        [DataMemberAttribute(Name = "date")]
        public DateTime date { get; set; }

        [DataMemberAttribute(Name = "path")]
        public string path { get; set; }

        [DataMemberAttribute(Name = "title")]
        public string title { get; set; }

        [DataMemberAttribute(Name = "type")]
        public ExportRecordType type { get; set; }

        public void save()
        {
            this.exportLog.Save();
        }

        /// <summary>
        /// Builds the title line followed by the first line of each non-empty message in the order
        /// added, then strips the final newline. For example, title "a.aaf" with messages "Start"
        /// and "Failed\nDetails" gives "a.aaf\nStart\nFailed".
        /// </summary>
        public string eventsString
        {
            get
            {
                string eventsString = string.Empty;

                eventsString += string.Format("{0}\n", this.title);

                List<ExportEvent> exportEvents = this.events.ToList();

                exportEvents.Sort(delegate(ExportEvent x, ExportEvent y)
                {
                    if (x.addIndex < y.addIndex) return -1;
                    if (x.addIndex > y.addIndex) return 1;
                    return 0;
                });

                foreach (ExportEvent ee in exportEvents)
                {
                    String eventMessage = ee.message;
                    if (!String.IsNullOrEmpty(eventMessage))
                    {
                        int endOfLineIndex = eventMessage.IndexOf('\n');
                        eventsString += string.Format("{0}\n", endOfLineIndex < 0 ? eventMessage : eventMessage.Substring(0, eventMessage.IndexOf('\n')));
                    }
                }
                if (eventsString.EndsWith("\n"))
                {
                    eventsString = eventsString.Substring(0, eventsString.Length - 1);
                }
                return eventsString;
            }
        }

        /// <summary>
        /// True as soon as any event has the error type, whatever events came after it.
        /// </summary>
        public bool InError
        {
            get
            {
                foreach (ExportEvent ee in events)
                {
                    if (ExportEventType.ExportEventError == ee.type)
                        return true;
                }
                return false;
            }
        }
    }
}
