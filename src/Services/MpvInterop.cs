/*
 * Declares the libmpv entry points the program calls, plus the constants and structs used to read
 * its events, all with the C calling convention. Handles and pointers stay IntPtr, and strings
 * passed in are marshalled as UTF-8. Command builds the null-terminated array of UTF-8 strings
 * that mpv_command expects and frees it afterwards. GetPropertyString copies mpv's returned string
 * into managed memory and then releases mpv's copy. Events from mpv_wait_event are read by mapping
 * the returned pointer onto MpvEvent and, for property changes, its Data onto MpvEventProperty.
 */
using System;
using System.Runtime.InteropServices;

namespace CalroTra.Services;

/// <summary>
/// P/Invoke wrappers for libmpv-2.dll.
/// mpv_create returns an opaque handle (IntPtr), so all pointer-typed
/// arguments and return values are IntPtr here.
/// </summary>
internal static class MpvInterop
{
    private const string MpvDll = "libmpv-2.dll";

    // mpv format constants
    internal const int MPV_FORMAT_NONE = 0;
    /// <summary>
    /// These values must match libmpv's mpv_format enum, which is why they aren't listed in numeric
    /// order.
    /// </summary>
    internal const int MPV_FORMAT_STRING = 1;
    internal const int MPV_FORMAT_DOUBLE = 5;
    internal const int MPV_FORMAT_FLAG = 3;
    internal const int MPV_FORMAT_INT64 = 4;

    // mpv event IDs
    internal const int MPV_EVENT_NONE = 0;
    /// <summary>
    /// These are compared against MpvEvent.EventId and must equal libmpv's mpv_event_id values.
    /// </summary>
    internal const int MPV_EVENT_SHUTDOWN = 1;
    internal const int MPV_EVENT_FILE_LOADED = 8;
    internal const int MPV_EVENT_PROPERTY_CHANGE = 22;
    internal const int MPV_EVENT_IDLE = 7;

    // ---- Create / Destroy ----

    [DllImport(MpvDll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr mpv_create();

    [DllImport(MpvDll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mpv_initialize(IntPtr ctx);

    /// <summary>
    /// Options set through this call are the ones applied before mpv_initialize, while
    /// mpv_set_property_string changes properties at runtime.
    /// </summary>
    [DllImport(MpvDll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mpv_set_option_string(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    [DllImport(MpvDll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mpv_set_property_string(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    [DllImport(MpvDll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr mpv_get_property_string(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(MpvDll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mpv_free(IntPtr data);

    [DllImport(MpvDll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mpv_command(IntPtr ctx, IntPtr[] args);

    /// <summary>mpv_command_string parses the string via mpv's internal parser (mp_parse_cmd_str): quotes supported, backslash is escape — NOT literal on Windows. Use the array overload for untrusted path arguments.</summary>
    [DllImport(MpvDll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mpv_command_string(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string args);

    [DllImport(MpvDll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int mpv_observe_property(IntPtr ctx, ulong replyUserdata, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format);

    /// <summary>
    /// This blocks for up to timeout seconds and returns a pointer to an MpvEvent; mpv_wakeup from
    /// another thread makes it return early.
    /// </summary>
    [DllImport(MpvDll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr mpv_wait_event(IntPtr ctx, double timeout);

    [DllImport(MpvDll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mpv_terminate_destroy(IntPtr ctx);

    [DllImport(MpvDll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void mpv_wakeup(IntPtr ctx);

    // ---- Command execution helper ----

    internal static int Command(IntPtr ctx, params string[] args)
    {
        // The extra slot holds the IntPtr.Zero terminator that mpv_command uses to find the end of
        // the argument list.
        var argsPtr = new IntPtr[args.Length + 1];
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                // If allocation fails partway, the later slots are still zero from array creation,
                // and the cleanup loop skips them.
                argsPtr[i] = Marshal.StringToCoTaskMemUTF8(args[i]);
            }
            argsPtr[args.Length] = IntPtr.Zero;
            return mpv_command(ctx, argsPtr);
        }
        finally
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (argsPtr[i] != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(argsPtr[i]);
            }
        }
    }

    // ---- Property get helpers ----

    internal static string? GetPropertyString(IntPtr ctx, string name)
    {
        IntPtr ptr = mpv_get_property_string(ctx, name);
        if (ptr == IntPtr.Zero) return null;
        var result = Marshal.PtrToStringUTF8(ptr);
        // The string was allocated by mpv, so after copying it is released with mpv_free rather
        // than Marshal's free.
        mpv_free(ptr);
        return result;
    }

    // ---- Event struct marshalling ----

    [StructLayout(LayoutKind.Sequential)]
    internal struct MpvEvent
    {
        /// <summary>
        /// Field order and types mirror the C mpv_event struct, so the pointer from mpv_wait_event
        /// can be mapped onto it.
        /// </summary>
        public int EventId;
        public int Error;
        public ulong ReplyUserdata;
        public IntPtr Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MpvEventProperty
    {
        /// <summary>
        /// Name points at a UTF-8 property name, and Data at a value encoded per Format, for
        /// example a double when Format is MPV_FORMAT_DOUBLE.
        /// </summary>
        public IntPtr Name;
        public int Format;
        public IntPtr Data;
    }
}
