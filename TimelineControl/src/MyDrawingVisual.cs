using System.Windows.Media;

namespace TimelineControl
{
    // the visual a segment's waveform bitmap is rendered from
    public class MyDrawingVisual : DrawingVisual
    {
    }
}
