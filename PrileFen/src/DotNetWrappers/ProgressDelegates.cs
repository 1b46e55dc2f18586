using System;

namespace PrileFen.DotNetWrappers
{
    // Callbacks of the sync engine (HydraNativeMethods) and the audio leveller.
    public delegate int ProgressDelegate(float progress, IntPtr context);
    public delegate void ProgressStartPassDelegate(int pass);
    public delegate void ProgressStartMatchingDelegate(IntPtr szMediaGuid1, IntPtr szMediaGuid2);
    public delegate void ProgressDoneMatchingDelegate();
    public delegate void ProgressUpdateClipGroupUniverseDelegate(IntPtr szFromHydra);
}
