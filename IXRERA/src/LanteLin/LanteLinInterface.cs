/*
 * Wraps a native licensing library through P/Invoke and builds license checks and a status text on
 * top of its calls. CheckLicenseAndNetwork is the shared core. It queries the license, may show a
 * warning and the native serial-number dialog, then queries again, and it returns true only when
 * the product is licensed and not in use on another machine. CheckLicense runs that core
 * interactively and CheckNetwork runs it silently, while LicenseStatus only reads the state and
 * maps it to a short text.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace LanteLin
{
    public static class LanteLinInterface
    {
      [DllImport("hydra2.dll")]
        public static extern void InitLicensing([MarshalAs(UnmanagedType.I4)] AldaNoWindowsProductSelector product, int majorVersion, int minorVersion, IntPtr parentWindowHandle);
      [DllImport("hydra2.dll")]
        public static extern bool IsLicensed();
      [DllImport("hydra2.dll")]
        public static extern bool IsTimeoutLicense();
      [DllImport("hydra2.dll")]
        public static extern bool IsLimitedLicense();
      [DllImport("hydra2.dll")]
        public static extern int TrialDaysLeft();
      /// <summary>
      /// Returns a native pointer rather than a managed string. GetMachineIdentifier below is read
      /// as an ANSI string the same way.
      /// </summary>
      [DllImport("hydra2.dll")]
        public static extern IntPtr GetAppName();
      [DllImport("hydra2.dll")]
        public static extern bool IsRunningOnAnotherMachine();
      [DllImport("hydra2.dll")]
        public static extern IntPtr GetMachineIdentifier();
      [DllImport("hydra2.dll")]
        public static extern void FreeMachineIdentifier();
      [DllImport("hydra2.dll")]
        public static extern bool SerialNumberDialog();

        /// <summary>
        /// The silent flag matters only on the timeout-license path, where it returns true at once
        /// without any dialog. The unlicensed and other-machine cases still open the serial-number
        /// dialog.
        /// </summary>
        static bool CheckLicenseAndNetwork(bool silent)
        {
            bool licensed = IsLicensed();
            bool timeout = false;
            bool otherMachine = false;
            if (licensed)
            {
                timeout = IsTimeoutLicense();
                if (timeout)
                {
                    if (silent)
                    {
                        return true;
                    }
                    else
                    {
                        TrialDaysLeft();
                    }
                }
                else
                {
                    // The other-machine check runs only for non-timeout licenses. For a timeout
                    // license, otherMachine stays false until it is queried again after the
                    // dialog.
                    otherMachine = IsRunningOnAnotherMachine();
                }
                
                // A timeout license reaching this point (only when not silent) always goes through
                // the serial-number dialog, while a permanent license does so only when it is in
                // use elsewhere.
                if (timeout || otherMachine)
                {
                    if (otherMachine)
                    {
                        string name = Marshal.PtrToStringAnsi(GetMachineIdentifier());
                        // A null native pointer gives a null string, which is replaced by a fixed
                        // placeholder for the message.
                        if (name == null)
                        {
                            name = "(name unknown)";
                        }
                        System.Windows.MessageBox.Show("This product's serial number is being used on another computer: " + name, "PluralEyes 3.5", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    SerialNumberDialog();
                    // The state is read again after the dialog, since a serial number may have
                    // been entered there.
                    licensed = IsLicensed();
                    otherMachine = IsRunningOnAnotherMachine();
                }
            }
            else
            {
                SerialNumberDialog();
                licensed = IsLicensed();
                otherMachine = IsRunningOnAnotherMachine();
            }
            // Example: a licensed product whose serial is in use elsewhere, where the dialog is
            // closed without change, leaves otherMachine true, so the result is false.
            return licensed && !otherMachine;
        }

        /// <summary>
        /// Returns a description of the current license state.
        /// </summary>
        public static String LicenseStatus()
        {
            bool licensed = IsLicensed();
            if (licensed)
            {
                bool timeout = IsTimeoutLicense();
                if (timeout)
                {
                    int daysLeft = TrialDaysLeft();
                    // A timeout license with zero or fewer days left reports "Expired", the same
                    // text as no license at all. With 5 days left the text is "Trial: 5 days
                    // remaining".
                    if (daysLeft <= 0)
                    {
                        return "Expired";
                    }
                    else
                    {
                        return string.Format("Trial: {0} days remaining", daysLeft);
                    }
                }
                else
                {
                    // The limited (Express) check is made only for non-timeout licenses.
                    bool limited = IsLimitedLicense();
                    if (limited)
                    {
                        return "Licensed, Express Edition";
                    }
                    else
                    {
                        return "Licensed";
                    }
                }
            }
            else
            {
                return "Expired";
            }
        }

        /// <summary>
        /// Returns true if the license is valid.
        /// </summary>
        public static bool CheckLicense()
        {
            return CheckLicenseAndNetwork(false);
        }

        /// <summary>
        /// Same as CheckLicense, except that a timeout license passes at once without prompting.
        /// </summary>
        public static bool CheckNetwork()
        {
            return CheckLicenseAndNetwork(true);
        }
    }
}
