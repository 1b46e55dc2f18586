/*
 * Holds one IPDNMedia reference, which the constructor stores unchanged; null isn't rejected.
 */
using WELSATROModel.Interfaces;

namespace GESTimeLinePlayerMKIV.QueueObjects
{
    public class AddMediaMessage
    {
        public IPDNMedia media;

        public AddMediaMessage(IPDNMedia _media)
        {
            media = _media;
        }
    }
}
