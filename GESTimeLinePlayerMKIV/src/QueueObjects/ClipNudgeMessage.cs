/*
 * Holds one IPDNMedia reference; with no constructor, media starts null.
 */
using WELSATROModel.Interfaces;

namespace GESTimeLinePlayerMKIV.QueueObjects
{
    public class ClipNudgeMessage
    {
        public IPDNMedia media;
    }
}
