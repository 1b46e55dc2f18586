/*
 * Wraps native licensing entry points and decides whether the application may run. Both public
 * checks go through one routine that reads the licence state. It shows a trial form when the
 * licence is missing or expired, or is in use on another machine, or when it is a timeout licence
 * and reminders are not suppressed. From that form the user can enter a serial number, and the
 * check then runs again.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace LanteLin {
  public static class LanteLinInterface {
    [DllImport("hydra2.dll", EntryPoint = "InitLicensing")]
    public static extern void InitLicensing(
        [MarshalAs(UnmanagedType.I4)] AldaNoWindowsProductSelector product,
        int majorVersion, int minorVersion, IntPtr parentWindowHandle);

    [DllImport("hydra2.dll", EntryPoint = "IsLicensed")]
    public static extern bool IsLicensed();

    [DllImport("hydra2.dll", EntryPoint = "IsTimeoutLicense")]
    public static extern bool IsTimeoutLicense();

    [DllImport("hydra2.dll", EntryPoint = "TrialDaysLeft")]
    public static extern int TrialDaysLeft();

    [DllImport("hydra2.dll", EntryPoint = "GetAppName")]
    public static extern IntPtr GetAppName();

    [DllImport("hydra2.dll", EntryPoint = "IsRunningOnAnotherMachine")]
    public static extern bool IsRunningOnAnotherMachine();

    [DllImport("hydra2.dll", EntryPoint = "GetMachineIdentifier")]
    public static extern IntPtr GetMachineIdentifier();

    [DllImport("hydra2.dll", EntryPoint = "FreeMachineIdentifier")]
    public static extern void FreeMachineIdentifier();

    [DllImport("hydra2.dll", EntryPoint = "SerialNumberDialog")]
    public static extern bool SerialNumberDialog();

    private static bool CheckLicenseAndNetwork(bool silentForTrial) {

      var isLicensed = LanteLinInterface.IsLicensed();
      var isTimeout = false;
      var daysLeft = (long)0;
      var dialogNeeded = false;
      var runningOtherMachine = false;

      // Trial days are read only for a timeout licence, and the other-machine check only for a
      // non-timeout one, so those two flags are never both set.
      if (isLicensed) {
        isTimeout = LanteLinInterface.IsTimeoutLicense();
        if (isTimeout) {
          daysLeft = LanteLinInterface.TrialDaysLeft();
          // With 0 days left the dialog is needed. With 5 days left it is not, though the reminder
          // still shows unless silentForTrial is set.
          if (daysLeft <= 0) {
            dialogNeeded = true;
          }
        }
        else {
          runningOtherMachine = LanteLinInterface.IsRunningOnAnotherMachine();
        }
      }
      else
        dialogNeeded = true;

      // Because && binds tighter than ||, silentForTrial suppresses only the timeout reminder and
      // never the missing, expired or other-machine dialog.
      if (dialogNeeded || runningOtherMachine || isTimeout && !silentForTrial) {
        var trial = new LanteLinTrialForm(isLicensed, isTimeout, daysLeft, runningOtherMachine);
        var result = trial.ShowDialog();

        // Choosing Retry opens the serial number dialog, and the whole check then runs again
        // recursively. Its result replaces dialogNeeded.
        if (result == DialogResult.Retry) {
          LanteLinInterface.SerialNumberDialog();
          // need to re-check after dialog has completed
          dialogNeeded = !CheckLicenseAndNetwork(silentForTrial);
        }
      }

      return (!dialogNeeded && !runningOtherMachine);
    }

    public static bool CheckLicense() {
      return CheckLicenseAndNetwork(false); // false - trial reminder pops up on lauch
    }

    public static bool CheckNetwork() {
      return CheckLicenseAndNetwork(true); // true - no trial reminder pop up
    }
  }
}
