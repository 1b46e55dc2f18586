using System.Drawing;

namespace WELSATROModel
{
    /// <summary>
    /// The thumbnails the media shows before or instead of a frame of its own: blank placeholder
    /// images. Every get makes a new Image, which its holder disposes.
    /// </summary>
    internal static class Resources
    {
        const int kThumbnailWidth = 120;
        const int kThumbnailHeight = 90;

        static Image Placeholder(Color color)
        {
            Bitmap bitmap = new Bitmap(kThumbnailWidth, kThumbnailHeight);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(color);
            }
            return bitmap;
        }

        internal static Image WELSATRO_thumbnail_blank
        {
            get { return Placeholder(Color.Black); }
        }

        internal static Image WELSATRO_thumbnail_missing
        {
            get { return Placeholder(Color.DarkRed); }
        }

        internal static Image WELSATRO_thumbnail_audio
        {
            get { return Placeholder(Color.DarkGreen); }
        }

        internal static Image WELSATRO_thumbnail_audio_drift_corrected
        {
            get { return Placeholder(Color.DarkBlue); }
        }
    }
}
