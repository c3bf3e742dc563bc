/*
 * Turns off WOW64 file system redirection for the calling thread while an instance is alive and
 * restores it on Dispose. It acts only when a 32-bit process runs on 64-bit Windows. Because
 * redirection is per thread, create and dispose an instance on the same thread.
 */
using System;
using System.Runtime.InteropServices;

namespace ControlPanelIntegrationCommon.Utilities.File
{
  /// <summary>
  /// When instantiated, disables FS redirection, the object should then be disposed when
  /// </summary>
  public class DisableWow64FsRedirection : IDisposable
  {
    private static bool? isEnabled;
    private bool local_isEnabled;
    private IntPtr fsRedirectionValue;

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr OldValue);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool Wow64RevertWow64FsRedirection(IntPtr OldValue);

    public DisableWow64FsRedirection()
    {
      // The platform test is computed once per process and then copied into each instance.
      if (!isEnabled.HasValue) isEnabled = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess;
      this.local_isEnabled = isEnabled.Value;

      // The previous redirection state is saved so Dispose can restore it; the return value is not
      // checked.
      if (this.local_isEnabled) Wow64DisableWow64FsRedirection(ref this.fsRedirectionValue);
    }

    private bool disposed = false;
    public void Dispose()
    {
      // The disposed flag ensures that redirection is reverted at most once.
      if (!this.disposed)
      {
        if (this.local_isEnabled) Wow64RevertWow64FsRedirection(this.fsRedirectionValue);

        this.disposed = true;
      }
    }
  }
}
