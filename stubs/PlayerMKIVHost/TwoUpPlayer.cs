// Stand-in for the maker's native GStreamer two-up player host (PlayerMKIVHost), which frees
// its memory when the program exits. There is nothing to free here.
namespace PlayerMKIVHost
{
    public static class TwoUpPlayer
    {
        public static void finished()
        {
        }
    }
}
