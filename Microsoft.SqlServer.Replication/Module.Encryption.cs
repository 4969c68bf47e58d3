/*
 * Declares the native entry points that the managed code calls: a debugger break in kernel32 and
 * several functions in two native libraries, which take raw pointers to 16-bit character buffers.
 */
using System.Security;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

partial class Module
{
  /// <summary>
  /// DebugUtilities.Break calls this; because SetLastError is false, no Win32 error code is saved
  /// after the call.
  /// </summary>
  [DllImport("kernel32.dll", SetLastError=false)]
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
  public static extern void DebugBreak();
  /// <summary>
  /// The replspmanaged.dll imports use cdecl, so the caller clears the arguments. Any pointer into
  /// managed memory must stay fixed until the call returns.
  /// </summary>
  [DllImport("replspmanaged.dll", CallingConvention=CallingConvention.Cdecl)]
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
  public static unsafe extern void ReplDecrypt(ushort* p0);
  [DllImport("replspmanaged.dll", CallingConvention=CallingConvention.Cdecl)]
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
  public static unsafe extern void ReplEncryptInternal(ushort* p0, int p1);
  [DllImport("replspmanaged.dll", CallingConvention=CallingConvention.Cdecl)]
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
  public static unsafe extern ushort* wcsncpy(ushort* p0, ushort* p1, uint p2);
  [DllImport("replspmanaged.dll", CallingConvention=CallingConvention.Cdecl)]
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
  public static unsafe extern void ReplEncrypt(ushort* p0);
  /// <summary>
  /// Imported from AutoThrow.dll with the same cdecl and pointer conventions.
  /// </summary>
  [DllImport("AutoThrow.dll", CallingConvention=CallingConvention.Cdecl)]
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl(MethodImplOptions.Unmanaged|MethodImplOptions.PreserveSig)]
  public static unsafe extern int g(void* p0, uint p1, void* p2);
}
