// Stand-in for the RED camera SDK's managed wrapper (R3DManaged), which can't be had:
// every call reports failure, so R3D files stay unsupported.
namespace R3DManaged
{
    public static class R3DManaged
    {
        public static int R3DFrameSizeGet_Managed(string path, ref float width, ref float height)
        {
            return -1;
        }

        public static int R3DClipParametersGet_Managed(string path, ref float frameRate, ref int frameRateInt,
                                                       ref float maxVideoLength, ref int bitsPerSample, ref int audiosPerSegment)
        {
            return -1;
        }

        public static string R3DTimeCodeGet_Managed(string path)
        {
            return null;
        }
    }
}
