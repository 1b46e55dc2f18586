/*
 * Keeps a string-keyed dictionary of objects mirrored in a binary file at the given path. The
 * constructor loads the file if it exists, typed reads are served from memory, and every set
 * rewrites the whole file. Load and save failures are logged rather than thrown, so an unreadable
 * or missing file leaves the dictionary empty.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Runtime.Serialization.Formatters.Binary;


using PrileFen;


namespace IXRERAViewModel
{
    /// <summary>
    /// This class persists a copy of the field values
    /// it is asked to store in a dictionary file
    /// </summary>
    public class PersistentDictionary
    {
        private String m_pathToDictionary;

        private Dictionary<String, Object> m_dictionary;

        public PersistentDictionary(String path)
        {
            m_pathToDictionary = path;
            m_dictionary = new Dictionary<String, Object>();
            LoadDictionary();
        }


        // typed access to the dictionary values

        public TValue GetValueForKey<TValue>(String key)
        {
            if (m_dictionary.ContainsKey(key))
            {
                Object storedValue = m_dictionary[key];
                // The type must match exactly, so a stored int read as long, or a derived object
                // read as its base type, returns default instead of being cast.
                if (storedValue.GetType() == typeof(TValue))
                    return (TValue)storedValue;
                else
                    return default(TValue);
            }
            return default(TValue);
        }

        public void SetValueForKey<TValue>(TValue value, String key)
        {
            if (key == null)
                return;

            // A null value deletes the key, so later reads of that key return default.
            if (value == null)
                m_dictionary.Remove(key);
            else
                m_dictionary[key] = value;

            // The whole file is rewritten on each call, even when a remove found no key.
            SaveDictionary();
        }

        // load and save dictionary private methods

        private void LoadDictionary()
        {
            if (File.Exists(m_pathToDictionary))
            {
                try
                {
                    using (Stream stream = File.Open(m_pathToDictionary, FileMode.Open))
                    {
                        BinaryFormatter bf = new BinaryFormatter();
                        Object result = bf.Deserialize(stream);
                        // A file that holds some other type is ignored, and the dictionary stays
                        // empty.
                        if (result is Dictionary<String, Object>)
                            m_dictionary = (Dictionary<String, Object>)result;
                    }
                }
                catch (Exception ex)
                {
                    PLogUtil.PDatedLog("Error: unable to load {0}: {1}", m_pathToDictionary, ex.Message);
                }
            }
        }

        private void SaveDictionary()
        {
            try
            {
                BinaryFormatter bf = new BinaryFormatter();
                // File.Create replaces any existing file; every stored value must be serializable
                // by BinaryFormatter.
                using (Stream stream = File.Create(m_pathToDictionary))
                {
                    bf.Serialize(stream, m_dictionary);
                }
            }
            catch (Exception ex)
            {
                PLogUtil.PDatedLog("Error: unable to save {0}: {1}", m_pathToDictionary, ex.Message);
            }
        }
    }

    /// <summary>
    /// Marked serializable so BinaryFormatter can write instances stored as dictionary values.
    /// </summary>
    [Serializable]
    public class BoolAsObject
    {
        public bool Value;

        public BoolAsObject(bool value)
        {
            Value = value;
        }
    }

}
