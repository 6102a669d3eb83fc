/*
 * Declares P/Invoke bindings to the native library in faxsend.dll, all using the cdecl calling
 * convention. A handle is an IntPtr returned by one of the two create calls, which marshal their
 * path and identity strings as ANSI. Completion, frame and two phase callbacks are registered on
 * that handle, each with an opaque userData pointer that is handed back to it. Audio moves as
 * arrays of 16-bit samples through faxsend_rx and faxsend_tx, and faxsend_free takes the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace HikariDenwaSimulator;

internal static class FaxSendNative
{
    /// <summary>
    /// Every DllImport below reads this constant, so changing it retargets all the bindings at
    /// once.
    /// </summary>
    private const string DllName = "faxsend.dll";

    /// <summary>
    /// Native code keeps only a function pointer, so a delegate instance passed to a setter must
    /// stay referenced from managed code while it can still be called, or the garbage collector may
    /// collect it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void CompletionCallback(IntPtr userData, int completionCode, int pagesTx, int bitRate);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void FrameCallback(IntPtr userData, int incoming, IntPtr msg, int len);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void PhaseCallback(IntPtr userData, int resultCode);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern IntPtr faxsend_create(string tiffPath, string localIdent);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern IntPtr faxsend_create_receiver(string tiffOutPath, string localIdent);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_completion_callback(IntPtr handle, CompletionCallback callback, IntPtr userData);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_frame_callback(IntPtr handle, FrameCallback callback, IntPtr userData);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_phase_b_callback(IntPtr handle, PhaseCallback callback, IntPtr userData);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_phase_d_callback(IntPtr handle, PhaseCallback callback, IntPtr userData);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_supported_modems(IntPtr handle, int supportedModems);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_set_supported_compressions(IntPtr handle, int supportedCompressions);

    /// <summary>
    /// The array is passed as a pointer to its first element, so count must not exceed
    /// samples.Length.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int faxsend_rx(IntPtr handle, short[] samples, int count);

    /// <summary>
    /// maxCount bounds the native writes into outBuffer, so it must not exceed outBuffer.Length.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int faxsend_tx(IntPtr handle, short[] outBuffer, int maxCount);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void faxsend_free(IntPtr handle);
}
