using System;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32.SafeHandles;
using Seagull.Framework.Extensions;

namespace Seagull.Integrations
{
  /// <summary>
  /// Owns a Windows token handle, where 0 and -1 count as invalid. CloseHandle runs once, from
  /// Dispose or the finalizer.
  /// </summary>
  internal sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
  {
    /// <summary>
    /// Passing true to base marks the handle as owned, so ReleaseHandle will close it.
    /// </summary>
    internal SafeTokenHandle(IntPtr handle)
      : base(true)
    {
      this.handle = handle;
    }

    protected override bool ReleaseHandle()
    {
      // Calling this API closes the handle.
      // The close helps provide a sporadic effect that will ensure the finalizer is not always necessary, 
      // but is available for times when the code is not able to close the handle for other exceptional 
      // reasons.

      return ImpersonatationNativeMethods.CloseHandle(handle);
    }
  }
}
