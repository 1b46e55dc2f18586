/*
 * Keeps one process-wide set of export records and stores it as indented XML with
 * DataContractSerializer. Init must run first. It loads the log from the given path when that file
 * exists and parses; otherwise it creates an empty log and writes it at once. GetInstance returns
 * null before Init and after Terminate. Records made by recordAdd or read back from XML point back
 * to the log so they can save it, and Terminate undoes those links before dropping the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Timers;
using System.Runtime.Serialization;

using PrileFen;

namespace PE3Export
{
    [DataContractAttribute(Name = "ExportLog")]
    public class ExportLog
    {
        public ExportLog()
        { }

        /// <summary>
        /// Target of the parameterless Save; it is not a data member, so it is not written to the
        /// XML, and Init sets it again after loading.
        /// </summary>
        string exportLogPath;

        /// <summary>
        /// Used by Init for a fresh log, giving it an empty record set to add to.
        /// </summary>
        ExportLog(string exportLogPath)
        {
            this.exportLogPath = exportLogPath;
            exportRecords = new HashSet<ExportRecord>();
        }

        static ExportLog instance;

        public static ExportLog GetInstance()
        {
            return instance;
        }

        [DataMemberAttribute(Name = "exportRecords")]
        public HashSet<ExportRecord> exportRecords { get; set; }

        /// <summary>
        /// Runs after ReadObject fills exportRecords and restores each record's link to this log,
        /// which the XML does not hold; without it record.save would hit a null log.
        /// </summary>
        [OnDeserialized()]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            foreach (ExportRecord er in exportRecords)
            {
                er.exportLog = this;
            }
        }

        public static void Init(string exportLogPath)
        {
            StreamReader sr = null;
            try
            {
                if (System.IO.File.Exists(exportLogPath))
                {
                    
                    DataContractSerializer ds = new DataContractSerializer(typeof(ExportLog));
                    sr = new StreamReader(exportLogPath);

                    instance = (ExportLog)ds.ReadObject(sr.BaseStream);
                    instance.exportLogPath = exportLogPath;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    if (sr != null)
                    {
                        sr.Close();
                    }
                }
                catch
                {
                }
            }
            // A missing or unreadable file leaves instance as it was; when it is still null, a new
            // empty log is written to the same path, replacing any file there that failed to load.
            if (instance == null)
            {
                instance = new ExportLog(exportLogPath);
                instance.Save();
            }
        }

        /// <summary>
        /// Needs Init to have run, since instance is read without a null check.
        /// </summary>
        public static void Terminate()
        {
            ExportLog log = instance;
            foreach (ExportRecord record in log.exportRecords)
            {
                foreach (ExportEvent evt in record.events)
                {
                    evt.record = null;
                }
                record.events.Clear();
                record.exportLog = null;
            }
            log.exportRecords.Clear();

            instance = null;

            GC.Collect();
        }

        /// <summary>
        /// Overwrites the file at the path; the writer is closed even when writing throws, and the
        /// exception still reaches the caller.
        /// </summary>
        public void Save(string exportLogPath)
        {
            DataContractSerializer ds = new DataContractSerializer(this.GetType());
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            XmlWriter w = null;
            try
            {
                w = XmlWriter.Create(exportLogPath, settings);
                ds.WriteObject(w, this);
                w.Flush();
            }
            finally
            {
                if (w != null)
                {
                    w.Close();
                }
            }
        }

        public void Save()
        {
            this.Save(exportLogPath);
        }

        /// <summary>
        /// Adds a record stamped with local time but does not write it; callers persist it through
        /// ExportRecord.save.
        /// </summary>
        public ExportRecord recordAdd(ExportRecordType type)
        {
            ExportRecord record = new ExportRecord();
            record.exportLog = this;
            record.type = type;
            record.date = DateTime.Now;
            exportRecords.Add(record);
            return record;
        }
    }
}
