/*
 * Drives libmpv through MpvInterop with no video or audio output, loads the test clip and reads
 * events until the file is loaded and its duration has arrived, then checks the duration and
 * width. The context is destroyed in finally whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CalroTra.Services;
using Xunit;

namespace CalroTra.Tests;

public class MpvInteropTests
{
    // The code names the Windows library; Debian's libmpv2 holds the same API.
    static MpvInteropTests() => NativeLibrary.SetDllImportResolver(typeof(MpvInterop).Assembly,
        (name, _, _) => name == "libmpv-2.dll" ? NativeLibrary.Load("libmpv.so.2") : IntPtr.Zero);

    [Fact]
    public void LoadsAClipAndReportsItsDuration()
    {
        IntPtr ctx = MpvInterop.mpv_create();
        try
        {
            MpvInterop.mpv_set_option_string(ctx, "vo", "null");
            MpvInterop.mpv_set_option_string(ctx, "ao", "null");
            Assert.Equal(0, MpvInterop.mpv_initialize(ctx));
            // Userdata 7 tags this observation, so every property-change event must carry 7 back
            // in ReplyUserdata.
            MpvInterop.mpv_observe_property(ctx, 7, "duration", MpvInterop.MPV_FORMAT_DOUBLE);
            Assert.Equal(0, MpvInterop.Command(ctx, "loadfile", TestMedia.Clip));

            bool loaded = false;
            double? duration = null;
            var clock = Stopwatch.StartNew();
            // Each wait returns after at most one second, and the loop gives up after 20 seconds
            // so a stalled player fails the asserts instead of hanging.
            while ((!loaded || duration == null) && clock.Elapsed.TotalSeconds < 20)
            {
                var ev = Marshal.PtrToStructure<MpvInterop.MpvEvent>(MpvInterop.mpv_wait_event(ctx, 1));
                if (ev.EventId == MpvInterop.MPV_EVENT_FILE_LOADED) loaded = true;
                if (ev.EventId != MpvInterop.MPV_EVENT_PROPERTY_CHANGE) continue;
                var prop = Marshal.PtrToStructure<MpvInterop.MpvEventProperty>(ev.Data);
                Assert.Equal(7ul, ev.ReplyUserdata);
                Assert.Equal("duration", Marshal.PtrToStringUTF8(prop.Name));
                // Only a double payload is read; a change in any other format leaves duration null
                // and the loop keeps waiting.
                if (prop.Format == MpvInterop.MPV_FORMAT_DOUBLE)
                    duration = Marshal.PtrToStructure<double>(prop.Data);
            }

            Assert.True(loaded);
            Assert.Equal(TestMedia.Seconds, duration!.Value, 1);
            Assert.Equal($"{TestMedia.Width}", MpvInterop.GetPropertyString(ctx, "width"));
        }
        finally
        {
            MpvInterop.mpv_terminate_destroy(ctx);
        }
    }
}
