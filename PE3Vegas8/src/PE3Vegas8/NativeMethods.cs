using System;
using System.Runtime.InteropServices;

namespace PE3Vegas8
{
  internal static class NativeMethods
  {
    [DllImport("kernel32.dll", EntryPoint = "IsWow64Process", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool Kernel32IsWow64Process(IntPtr hProcess, [MarshalAs(UnmanagedType.Bool)] out bool wow64Process);

    /// <summary>
    /// True on success. Only Windows runs 32-bit programs under WOW64; elsewhere wow64 is false.
    /// </summary>
    public static bool IsWow64Process(IntPtr hProcess, out bool wow64)
    {
      if (Environment.OSVersion.Platform == PlatformID.Win32NT)
      {
        return Kernel32IsWow64Process(hProcess, out wow64);
      }
      wow64 = false;
      return true;
    }

    /// <summary>
    /// Drift correction of an audio file in the sync engine: 0 done, 1 no correction needed, 2 too
    /// large, 3 error text in lastErrorMessage.
    /// </summary>
    [DllImport("hydra2.dll")]
    public static extern int CorrectDrift(string inPath, string outPath, double drift, byte[] lastErrorMessage);
  }
}
