/*
 * Loads the main window's saved bounds and state from a PersistentDictionary when constructed, and
 * writes them back on Save. All five values are stored under one key as a double array.
 * HasPreference tells callers whether the loaded values can be used.
 */
using System.IO;
using System.Windows;
using IXRERAViewModel;

namespace IXRERA
{
    /// <summary>
    /// The main window's bounds and state, kept between runs in a preferences file beside the logs.
    /// </summary>
    public class WindowPreferences
    {
        private const string kBoundsKey = "MainWindowBounds";   // height, width, top, left, state

        private readonly PersistentDictionary dictionary;

        public WindowPreferences()
        {
            dictionary = new PersistentDictionary(IXRERAEnvironments.LocalAppDataFolder + Path.DirectorySeparatorChar + "IXRERA_window.dat");
            double[] bounds = dictionary.GetValueForKey<double[]>(kBoundsKey);
            // A missing entry, or an array of any other length, counts as no preference and leaves
            // the properties at their defaults.
            HasPreference = bounds != null && bounds.Length == 5;
            if (HasPreference)
            {
                WindowHeight = bounds[0];
                WindowWidth = bounds[1];
                WindowTop = bounds[2];
                WindowLeft = bounds[3];
                // The state is stored as its enum integer, so 2.0 comes back as Maximized.
                WindowState = (WindowState)(int)bounds[4];
            }
        }

        public bool HasPreference { get; private set; }
        public double WindowHeight { get; set; }
        public double WindowWidth { get; set; }
        public double WindowTop { get; set; }
        public double WindowLeft { get; set; }
        public WindowState WindowState { get; set; }

        public void Save()
        {
            // The element order must match the indexes the constructor reads.
            dictionary.SetValueForKey(new double[] { WindowHeight, WindowWidth, WindowTop, WindowLeft, (int)WindowState }, kBoundsKey);
        }
    }
}
