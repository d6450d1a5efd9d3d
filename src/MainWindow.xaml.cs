using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using CalroTra.Services;

namespace CalroTra
{
    public partial class MainWindow : Window
    {
        // Reply userdata of the two observed properties, so change events tell them apart.
        private const ulong TimePosId = 1;
        private const ulong DurationId = 2;

        private readonly CommandLineArgs _args;
        private IntPtr _mpv;
        private Thread? _eventThread;
        private volatile bool _running;
        private double _time;
        private double _duration;
        private string? _lutPath;
        private string _lastSaveDir = "";

        public MainWindow(CommandLineArgs args)
        {
            _args = args;
            _lutPath = args.LutPath;
            InitializeComponent();
            LutToggleItem.IsChecked = _lutPath != null;
            BuildLutMenu();
        }

        private void BuildLutMenu()
        {
            // One submenu a folder, in the order the scan found them.
            foreach (var folder in LutScanner.Scan(_args.LutFolders).GroupBy(l => l.Folder))
            {
                var folderItem = new MenuItem { Header = folder.Key };
                foreach (var lut in folder)
                {
                    var lutItem = new MenuItem { Header = lut.Name, Tag = lut.FullPath };
                    lutItem.Click += LutItem_Click;
                    folderItem.Items.Add(lutItem);
                }
                LutMenu.Items.Add(folderItem);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The host has made the panel's window by now, and mpv draws into it through wid.
            _mpv = MpvInterop.mpv_create();
            MpvInterop.mpv_set_option_string(_mpv, "wid", VideoPanel.Handle.ToInt64().ToString(CultureInfo.InvariantCulture));
            MpvInterop.mpv_set_option_string(_mpv, "vo", "gpu-next");
            MpvInterop.mpv_set_option_string(_mpv, "keep-open", "yes");
            // libmpv turns mpv's own controls and keys off, and the player has no buttons of its
            // own.
            MpvInterop.mpv_set_option_string(_mpv, "osc", "yes");
            MpvInterop.mpv_set_option_string(_mpv, "input-default-bindings", "yes");
            MpvInterop.mpv_set_option_string(_mpv, "input-vo-keyboard", "yes");
            MpvInterop.mpv_initialize(_mpv);
            MpvInterop.mpv_observe_property(_mpv, TimePosId, "time-pos", MpvInterop.MPV_FORMAT_DOUBLE);
            MpvInterop.mpv_observe_property(_mpv, DurationId, "duration", MpvInterop.MPV_FORMAT_DOUBLE);
            if (_lutPath != null) ApplyLut();

            _running = true;
            _eventThread = new Thread(EventLoop) { IsBackground = true, Name = "MpvEvents" };
            _eventThread.Start();
            MpvInterop.Command(_mpv, "loadfile", _args.FilePath ?? "");

            // Commands need mpv, so stdin is read only from here on.
            JsonProtocol.StartStdinReader(OnCommand, () => Application.Current.Shutdown());
        }

        private void EventLoop()
        {
            while (_running)
            {
                var ev = Marshal.PtrToStructure<MpvInterop.MpvEvent>(MpvInterop.mpv_wait_event(_mpv, -1));
                switch (ev.EventId)
                {
                    case MpvInterop.MPV_EVENT_FILE_LOADED:
                        JsonProtocol.SendEvent("ready");
                        break;
                    case MpvInterop.MPV_EVENT_PROPERTY_CHANGE:
                        var prop = Marshal.PtrToStructure<MpvInterop.MpvEventProperty>(ev.Data);
                        // A property that is unavailable, such as before a file is loaded, comes
                        // with MPV_FORMAT_NONE and no data.
                        if (prop.Format != MpvInterop.MPV_FORMAT_DOUBLE) break;
                        double value = Marshal.PtrToStructure<double>(prop.Data);
                        if (ev.ReplyUserdata == TimePosId) _time = value;
                        else _duration = value;
                        JsonProtocol.SendTime(_time, _duration);
                        break;
                    case MpvInterop.MPV_EVENT_SHUTDOWN:
                        return;
                }
            }
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // mpv is stopped while the panel it draws into still exists.
            // mpv_wakeup makes the waiting mpv_wait_event return, so the loop sees the flag.
            _running = false;
            MpvInterop.mpv_wakeup(_mpv);
            _eventThread?.Join();
            MpvInterop.mpv_terminate_destroy(_mpv);
        }

        private void OnCommand(string cmd, Dictionary<string, JsonElement> json)
        {
            if (cmd != "seek") return;
            double time = json["time"].GetDouble();
            // mpv reads numbers with a dot, whatever the system's culture.
            MpvInterop.Command(_mpv, "seek", time.ToString(CultureInfo.InvariantCulture), "absolute+exact");
            JsonProtocol.SendEvent("seek-completed");
        }

        private void LutItem_Click(object sender, RoutedEventArgs e)
        {
            _lutPath = (string)((MenuItem)sender).Tag;
            LutToggleItem.IsChecked = true;
            ApplyLut();
        }

        /// <summary>The item is checkable, so WPF has already flipped IsChecked.</summary>
        private void LutToggle_Click(object sender, RoutedEventArgs e) => ApplyLut();

        private void ApplyLut()
            => MpvInterop.mpv_set_property_string(_mpv, "lut", LutToggleItem.IsChecked ? _lutPath ?? "" : "");

        private async void StillEdit_Click(object sender, RoutedEventArgs e)
        {
            MpvInterop.mpv_set_property_string(_mpv, "pause", "yes");
            string? ffmpeg = FrameExtractor.FindFfmpeg();
            if (ffmpeg == null)
            {
                JsonProtocol.SendError("ffmpeg.exe not found beside the executable");
                return;
            }

            double time = _time;
            // mpv writes numbers with a dot, whatever the system's culture. A stream without a frame
            // rate has no container-fps, and 0 then names every still frame 00f.
            double fps = double.Parse(MpvInterop.GetPropertyString(_mpv, "container-fps") ?? "0", CultureInfo.InvariantCulture);
            string framePath;
            try
            {
                // The still is extracted with the LUT as it is seen in the player.
                framePath = await FrameExtractor.ExtractAsync(ffmpeg, _args.FilePath ?? "", time, fps, _lutPath ?? "", LutToggleItem.IsChecked);
            }
            catch (Exception ex)
            {
                JsonProtocol.SendError(ex.Message);
                return;
            }

            var editor = new StillEditorWindow(framePath, FrameExtractor.DefaultFileName(time, fps),
                _args.OriginalPath ?? "", time, fps, _lastSaveDir, this);
            editor.OnSaved += dir => _lastSaveDir = dir;
            editor.Show();
        }
    }
}
