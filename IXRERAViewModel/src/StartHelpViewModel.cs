namespace IXRERAViewModel
{
    // What the start help dialog shows, and where the "don't show again" choice is kept.
    public class StartHelpViewModel
    {
        public string HelpTitle { get; set; }
        public string HelpText { get; set; }
        public string LinkText { get; set; }
        public string LinkURL { get; set; }
        public string CheckBoxText { get; set; }
        public string PreferenceKey { get; set; }
        public PersistentDictionary Preferences { get; set; }
    }
}
