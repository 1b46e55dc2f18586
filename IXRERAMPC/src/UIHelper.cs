using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Interactivity;
using System.Windows.Media.Animation;

namespace IXRERA.MPC
{
    /// <summary>
    /// This class contains static methods which work with the MediaPlayerControl buried anywhere inside
    /// of some FrameworkElement.
    /// </summary>
    public class UIHelper
    {        
        /// <summary>
        /// Walks from the given element up through its ancestors, so the element itself counts if
        /// it is a MediaPlayerControl; the nearest match wins.
        /// </summary>
        public static MediaPlayerControl GetMediaPlayerControl(FrameworkElement frameworkElement)
        {
            foreach (var current in DependencyObjectHelper.GetSelfAndAncestors(frameworkElement))
            {
                if (current is MediaPlayerControl)
                {
                    return current as MediaPlayerControl;
                }
            }

            // Null when neither the element nor any ancestor is a MediaPlayerControl.
            return null;
        }
    }

    
}
