/*
 * Holds one double Position, which the constructor stores unchanged with no range check.
 */
namespace GESTimeLinePlayerMKIV.QueueObjects
{
    public class TrackSeekMessage
    {
        public double Position;

        public TrackSeekMessage(double position)
        {
            Position = position;
        }
    }
}
