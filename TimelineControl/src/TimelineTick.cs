/*
 * Holds one timeline ruler tick: its label text and the major tick spacing given when it was
 * created.
 */
namespace TimelineControl
{
    public class TimelineTick
    {
        public TimelineTick(string s, double majorTickSpacing)
        {
            Label = s;
            MajorTickSpacing = majorTickSpacing;
        }
        public string Label { get; set; }
        public double MajorTickSpacing { get; set; }
    }
}
