/*
 * Declares the unmanaged entry points in replspmanaged.dll that the replication code calls through
 * P/Invoke, all with the cdecl calling convention, preserved signatures and the runtime's
 * unmanaged-code security stack walk suppressed. NativeResourceStringLoader calls InitSharedBins
 * and then SharedLoadResourceDLL to get a module handle, reads strings through LoadStringW with
 * that handle, and releases it with FreeLibrary.
 */
using System.Runtime.CompilerServices;
using System.Security;
using System.Runtime.InteropServices;

internal partial class Module
{
    /// <summary>
    /// Returns the module handle that the loader stores; the loader treats a null result as a
    /// failed load.
    /// </summary>
    [DllImport("replspmanaged.dll", CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe HINSTANCE__* SharedLoadResourceDLL();
    [DllImport("replspmanaged.dll", CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int StringVPrintfWorkerW(ushort* p0, uint p1, ushort* p2, sbyte* p3);
    [DllImport("replspmanaged.dll", CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int LoadStringW(HINSTANCE__* p0, uint p1, ushort* p2, int p3);
    [DllImport("replspmanaged.dll", CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int FreeLibrary(HINSTANCE__* p0);
    [DllImport("replspmanaged.dll", CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe ushort* wcsncat(ushort* p0, ushort* p1, uint p2);
    [DllImport("replspmanaged.dll", CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int InitSharedBins();
    [DllImport("replspmanaged.dll", CallingConvention=CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int k(void* p0, uint p1, void* p2);
}
