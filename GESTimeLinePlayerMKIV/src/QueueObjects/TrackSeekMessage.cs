namespace GESTimeLinePlayerMKIV.QueueObjects
{
    public class TrackSeekMessage
    {
        public double Position;

        public TrackSeekMessage(double m_position)
        {
            Position = m_position;
        }
    }
}
