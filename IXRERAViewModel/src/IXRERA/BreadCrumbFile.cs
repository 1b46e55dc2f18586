/*
 * Keeps one binary-serialized object in a fixed file inside the log folder as a marker for a
 * running session. DropBreadCrumb writes the object only when no file exists yet; otherwise it
 * signals the existing file through a callback. GetBreadCrumb reads the object back, and Dispose
 * deletes the file so the next drop writes afresh.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using IXRERAViewModel;


namespace IXRERA
{   
    public class BreadCrumbFile : IDisposable
    {

        private string m_pathToBreadCrumb;

        public BreadCrumbFile()
        {
            // Reading ExportLogFolder creates that folder if needed; the file name is fixed, so
            // every instance shares the same file.
            m_pathToBreadCrumb = IXRERAEnvironments.ExportLogFolder + "\\IXRERA_restore_session.dat";
        }

        public void DropBreadCrumb(object objectToSave, Action callback)
        {
            if(!File.Exists(m_pathToBreadCrumb))
            {
                // no bread crumb is present
                UpdateBreadCrumb(objectToSave);
                return;
            }

            // Invoke the callback (indicating presence of bread crumb), then perform
            // no more work after this.
            try
            {
                // An existing file is left as is, keeping the earlier object readable by
                // GetBreadCrumb; exceptions thrown by the callback are swallowed.
                if (callback != null)
                    callback();
            }
            catch (Exception)
            {
            }
        }

        public void UpdateBreadCrumb(object objectToSave)
        {
            BinaryFormatter bytesSerializer = new BinaryFormatter();
            try
            {
                // File.Create truncates any existing file, so this overwrites unconditionally,
                // unlike DropBreadCrumb; failures are discarded without telling the caller.
                using (FileStream outFile = File.Create(m_pathToBreadCrumb))
                {
                    bytesSerializer.Serialize(outFile, objectToSave);
                }
            }
            catch (Exception)
            {

            }
        }

        public object GetBreadCrumb()
        {
            object restoreObject;
            // FileMode.Open throws when the file is missing, and nothing here catches it, so the
            // caller must expect that case.
            using (Stream restoreFileStream = File.Open(m_pathToBreadCrumb, FileMode.Open))
            {
                BinaryFormatter bytesFormatter = new BinaryFormatter();
                restoreObject = bytesFormatter.Deserialize(restoreFileStream);
            }
            return restoreObject;
        }

        public void Dispose()
        {
            try
            {
                File.Delete(m_pathToBreadCrumb);
            }
            catch
            {
            }
        }

    }
}
