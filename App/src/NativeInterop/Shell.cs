/*
 * Runs a tray app that opens a radial menu when Shift is pressed during a drag, and converts the
 * dragged files or runs a tool on them. It also provides a set of one-shot command-line modes that
 * convert, render or screenshot something and then exit. Main first applies theme, language and
 * size options taken from anywhere in the arguments. It then either dispatches a mode and returns
 * its exit code, or starts the resident app: a single-instance mutex, a named quit event, a WPF
 * Application, input hooks and a tray icon. Hook callbacks and background tasks all post their
 * window work through the shared `ui` dispatcher. A pick on the ring flows through OnPicked to a
 * conversion, or through RunTool to a tool, editor, shelf or clipboard copy, and each reports
 * through a toast.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using App.Onboarding;
using Forms = System.Windows.Forms;
using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace App.NativeInterop;

/// <summary>
/// Shared static state. `hooks`, `ring` and `tray` are set only on Main's resident path, so
/// OnTrigger, BuildTrayMenu and UpdateTrayText depend on that path having run. `app` and `ui` are
/// also reassigned by RunToolCommand and LiveShot.
/// </summary>
internal static class Shell {
    /// <summary>
    /// The same name is created and waited on by the resident instance and opened and set by
    /// `--quit`, so both sides must agree on it.
    /// </summary>
    const string QuitEvent = "ShiftConvert.Quit";
    static InputHookMonitor hooks;
    static RadialMenuWindow ring;
    static Forms.NotifyIcon tray;
    /// <summary>
    /// Every background task posts toast and window updates through this dispatcher, because WPF
    /// windows belong to the thread that created them.
    /// </summary>
    static Dispatcher ui;
    static Application app;
    /// <summary>
    /// The Settings window currently on screen, or null. OpenSettings swaps it, and the window's
    /// Closed handler clears it.
    /// </summary>
    static SettingsWindow settings;
    /// <summary>
    /// Evaluated on every call, so tray text rebuilt after a language change uses the new language.
    /// </summary>
    static string AppName() { return Localization.Translate("Конвертер по Shift", "Shift Convert"); }

    [STAThread]
    static int Main(string[] args) {
        // Loaded first, so the `ru`, `en` and `lang=` arguments below override the stored
        // language.
        Localization.LoadLanguage();
        // When both `dark` and `light` are given, `dark` wins because it is checked first.
        if (args.Contains("dark")) ThemePalette.Force = 2; else if (args.Contains("light")) ThemePalette.Force = 1;
        // When both `ru` and `en` are given, `ru` wins because it is checked first.
        if (args.Contains("ru")) Localization.IsEnglish = false; else if (args.Contains("en")) Localization.IsEnglish = true;
        // Parsed with int.Parse, so a non-numeric value throws before any mode runs. When the
        // argument repeats, the last one wins.
        foreach (string arg in args) if (arg.StartsWith("lang=")) Localization.Lang = int.Parse(arg.Substring(5));
        // These options are matched anywhere in the arguments, so the last occurrence of each
        // wins. The numbers are parsed with the invariant culture, so "1.5" reads the same under a
        // comma-decimal locale.
        foreach (string arg in args) {
            if (arg.StartsWith("stroke=")) ThemePalette.LightStroke = arg.Substring(7);
            if (arg.StartsWith("fsize=")) RadialMenuWindow.FormatSize = double.Parse(arg.Substring(6), CultureInfo.InvariantCulture);
            if (arg.StartsWith("tsize=")) RadialMenuWindow.ToolSize = double.Parse(arg.Substring(6), CultureInfo.InvariantCulture);
            if (arg.StartsWith("isize=")) RadialMenuWindow.IconSize = double.Parse(arg.Substring(6), CultureInfo.InvariantCulture);
            if (arg.StartsWith("ibold=")) RadialMenuWindow.IconBold = double.Parse(arg.Substring(6), CultureInfo.InvariantCulture);
            if (arg.StartsWith("label=")) RadialMenuWindow.PreviewLabel = arg.Substring(6);
            // The path is made absolute first, because a file Uri needs an absolute path.
            if (arg.StartsWith("back=")) RadialMenuWindow.PreviewBack = new BitmapImage(new Uri(Path.GetFullPath(arg.Substring(5))));
        }
        // Each mode checks its argument count before indexing and returns an exit code. Any
        // argument list that matches no mode, such as `--convert a.png` with only two arguments,
        // falls through to the resident app below.
        if (args.Length >= 3 && args[0] == "--convert") {
            // A background thread ticks 400 times about 30 ms apart while the conversion runs. It
            // is a background thread, so it stops when Main returns. The 200 ms sleep lets the
            // ticking start before the conversion begins.
            if (args.Contains("withsound")) { SoundPlayer.LoadSettings(); new Thread(() => { for (int i = 0; i < 400; i++) { SoundPlayer.PlayTick(); Thread.Sleep(30); } }) { IsBackground = true }.Start(); Thread.Sleep(200); }
            return SelfTestConvert(args[1], args[2]);
        }
        if (args.Length >= 3 && args[0] == "--render") return RenderRing(args);                                // internal: the ring, rendered into a PNG
        if (args.Length >= 3 && args[0] == "--tool") return RunToolCommand(args);
        if (args.Length >= 2 && args[0] == "--toast") return RenderToast(args);                                // internal: just the toast card
        if (args.Length >= 4 && args[0] == "--live") return LiveShot(args);                                    // internal: a live window, screenshotted
        if (args.Length >= 2 && args[0] == "--welcome") { ToolCatalog.SavePng(new OnboardingWindow().RenderToBitmap(), Path.GetFullPath(args[1])); return 0; }
        if (args.Length >= 2 && args[0] == "--icon") { WriteIcoFile(Path.GetFullPath(args[1])); return 0; }
        // The optional args[2] picks the Settings tab, defaulting to 0. Both callbacks are no-op
        // delegates, since only a bitmap is produced.
        if (args.Length >= 2 && args[0] == "--settings") { ToolCatalog.SavePng(new SettingsWindow(args.Length > 2 ? int.Parse(args[2]) : 0, delegate { }, delegate { }).RenderToBitmap(), Path.GetFullPath(args[1])); return 0; }
        // Plays 40 ticks 12 ms apart, then the flip sound. The process then stays alive for 2.6 s
        // before returning.
        if (args.Length >= 1 && args[0] == "--sound") { SoundPlayer.LoadSettings(); for (int i = 0; i < 40; i++) { SoundPlayer.PlayTick(); Thread.Sleep(12); } SoundPlayer.PlayFlip(); Thread.Sleep(2600); return 0; }
        // Writes a single "fullpath|TARGET" line to test.txt and signals the event that a resident
        // instance started with `--testhook` waits on. Exit code 3 means no such event exists.
        if (args.Length >= 3 && args[0] == "--test-running") {
            File.WriteAllLines(Path.Combine(Logger.Dir, "test.txt"), new[] { Path.GetFullPath(args[1]) + "|" + args[2].ToUpperInvariant() });
            if (EventWaitHandle.TryOpenExisting("ShiftConvert.Test", out var be)) { be.Set(); be.Dispose(); return 0; }
            return 3;
        }
        // Signals a running instance to quit if its event exists, and returns 0 whether or not one
        // was found.
        if (args.Length >= 1 && args[0] == "--quit") { if (EventWaitHandle.TryOpenExisting(QuitEvent, out var eq)) { eq.Set(); eq.Dispose(); } return 0; }

        // The mutex is created with initial ownership, and `first` is true only for the process
        // that created it. Any later start exits with 0 and does nothing. The `using` and the
        // GC.KeepAlive call below keep the mutex held until app.Run returns.
        using var mutex = new Mutex(true, "ShiftConvert.SingleInstance", out bool first);
        if (!first) return 0;
        // Auto-reset and named, so the `--quit` mode in another process can open and set it.
        var quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitEvent);
        AppDomain.CurrentDomain.UnhandledException += (o, e) => Logger.WriteLog("FATAL " + e.ExceptionObject);
        // OnExplicitShutdown is used because the app starts with no window, and closing Settings,
        // a toast or an editor must not end it. Only app.Shutdown, from the Quit menu item or the
        // quit event, makes app.Run return.
        app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // UI exceptions are logged and marked handled, so the resident app keeps running after
        // one.
        app.DispatcherUnhandledException += (o, e) => { Logger.WriteLog("UI error " + e.Exception); e.Handled = true; };
        ui = app.Dispatcher;
        Logger.WriteLog("start; ffmpeg=" + (MediaConverter.FindFfmpeg() ?? "NOT FOUND"));
        // This thread blocks until the quit event is set, then posts Shutdown to the dispatcher
        // instead of calling it from this thread.
        new Thread(() => { quit.WaitOne(); ui.BeginInvoke(new Action(() => app.Shutdown())); }) { IsBackground = true }.Start();
        if (args.Contains("--testhook")) {
            // Feeds each "file|target" line of test.txt through the converter and logs what happened.
            var test = new EventWaitHandle(false, EventResetMode.AutoReset, "ShiftConvert.Test");
            // Each signal re-reads the whole file. An exception while reading or converting is
            // logged and the loop goes back to waiting.
            new Thread(() => { while (true) { test.WaitOne(); try { foreach (string line in File.ReadAllLines(Path.Combine(Logger.Dir, "test.txt"))) {
                var parts = line.Split('|'); if (parts.Length < 2) continue;
                // A file with no conversion plan is logged and skipped.
                var pl = ConversionPlanner.PlanConversion(new[] { parts[0] }); if (pl == null) { Logger.WriteLog("HOOK " + Path.GetFileName(parts[0]) + " : no plan"); continue; }
                // "*" converts to every target the plan offers. Any other value is passed through
                // as given, which `--test-running` has already upper-cased.
                foreach (string tg in parts[1] == "*" ? pl.Targets : new[] { parts[1] }) {
                    var sw = Stopwatch.StartNew();
                    var made = MediaConverter.ConvertFile(parts[0], pl.Kind, tg, null, out var why);
                    // Logs the file name and size in bytes of each output, or FAILED with the
                    // reason, plus the elapsed milliseconds.
                    Logger.WriteLog("HOOK " + Path.GetFileName(parts[0]) + " -> " + tg + " : " + (made == null ? "FAILED " + why : "OK " + string.Join(" | ", made.Select(fi => Path.GetFileName(fi) + " " + new FileInfo(fi).Length + "b"))) + " (" + sw.ElapsedMilliseconds + " ms)");
                }
            } Logger.WriteLog("HOOK done"); } catch (Exception ex) { Logger.WriteLog("testhook: " + ex.Message); } } }) { IsBackground = true }.Start();
        }
        SoundPlayer.LoadSettings();

        // Creates the ring's native window handle up front without showing the window.
        ring = new RadialMenuWindow(); new WindowInteropHelper(ring).EnsureHandle();
        ring.Picked += OnPicked;
        // Hook callbacks are queued onto the UI dispatcher rather than run where the hook calls
        // them. The trigger fires on Shift during a drag, LeftUp when a drag ends.
        hooks = new InputHookMonitor(); hooks.AddTriggerHandler((x, y) => ui.BeginInvoke(new Action(() => OnTrigger(x, y))));
        hooks.AddLeftUpHandler(() => ui.BeginInvoke(new Action(() => ring.StartHideTimer())));

        // The tray must exist before BuildTrayMenu, which reads `tray.ContextMenuStrip`. The hooks
        // must exist too, because the menu reads `hooks.Paused`.
        tray = new Forms.NotifyIcon { Icon = CreateTrayIcon(), Visible = true };
        BuildTrayMenu();
        // A missing ffmpeg shows a warning balloon instead of the welcome. In that case the
        // Welcomed flag stays 0, so the welcome waits for a run where ffmpeg is found.
        if (MediaConverter.FindFfmpeg() == null) tray.ShowBalloonTip(6000, AppName(), Localization.Translate("Не найден ffmpeg.exe — положи его рядом с программой.", "ffmpeg.exe not found — put it next to the app."), ToolTipIcon.Warning);
        else if (RegistrySettings.ReadSetting("Welcomed", 0) == 0) { RegistrySettings.WriteSetting("Welcomed", 1); ui.BeginInvoke(new Action(() => ShowWelcome())); }

        // Blocks until Shutdown. The cleanup below removes the hooks and the tray icon after that.
        app.Run();
        hooks.Dispose();
        tray.Visible = false; tray.Dispose();
        GC.KeepAlive(mutex);
        return 0;
    }

    // Shift was tapped during a drag: while the ring is open this switches its page, otherwise it opens the ring.
    static void OnTrigger(int x, int y) {
        // The capture window's class is read first, so every trigger gets logged with it,
        // including those that end up doing nothing.
        string capture = NativeMethods.GetCaptureWindowClass();
        Logger.WriteLog("trigger at " + x + "," + y + " capture=" + capture + (ring.IsOpen ? " -> switch" : ""));
        // The open-ring check comes before the capture check, so Shift while the ring is
        // showing always switches its page, whoever holds capture.
        if (ring.IsOpen) { ring.ToggleToolsMode(); return; }
        // The ring opens only while mouse capture belongs to a window of this class, as during an
        // OLE drag-and-drop. Any other trigger with the ring closed does nothing.
        if (capture == "CLIPBRDWNDCLASS") ring.ShowAt(x, y);
    }

    /// <summary>
    /// Creates a new onboarding window on each call, shows it and brings it to the front.
    /// </summary>
    static void ShowWelcome() { var w = new OnboardingWindow(); w.Show(); w.Activate(); }

    // Re-opening Settings never stacks windows, and reopening one already on screen keeps it where you had moved it.
    static void OpenSettings(int tab) {
        var old = settings;
        // The field points at the new window before the old one closes. The window receives
        // OpenSettings itself, so it can reopen on another tab, and BuildTrayMenu, so it can
        // refresh the tray strings.
        var w = settings = new SettingsWindow(tab, OpenSettings, BuildTrayMenu);
        if (old != null) { w.WindowStartupLocation = WindowStartupLocation.Manual; w.Left = old.Left; w.Top = old.Top; }
        // The field is cleared only if it still points at this window, so the old window closing
        // after the swap leaves the new one recorded.
        w.Closed += (o, e) => { if (settings == w) settings = null; };
        // The old window is closed only once the new one has rendered its content.
        if (old != null) w.ContentRendered += (o, e) => old.Close();
        w.Show(); w.Activate();
    }

    /// <summary>
    /// Rebuilds the whole menu on each call, so every label follows the current language. It needs
    /// `hooks` and `tray` to be set.
    /// </summary>
    static void BuildTrayMenu() {
        var m = new Forms.ContextMenuStrip();
        var pause = new Forms.ToolStripMenuItem(Localization.Translate("Пауза", "Pause")) { CheckOnClick = true, Checked = hooks.Paused };
        pause.CheckedChanged += (o, e) => { hooks.Paused = pause.Checked; UpdateTrayText(); };
        m.Items.Add(pause);
        // The autostart state is read fresh on each rebuild rather than cached.
        var auto = new Forms.ToolStripMenuItem(Localization.Translate("Запускать вместе с Windows", "Start with Windows")) { CheckOnClick = true, Checked = Autostart.IsAutostartEnabled() };
        auto.CheckedChanged += (o, e) => Autostart.SetAutostart(auto.Checked);
        m.Items.Add(auto);
        m.Items.Add(new Forms.ToolStripSeparator());
        m.Items.Add(Localization.Translate("Настройки", "Settings"), null, (o, e) => OpenSettings(0));
        m.Items.Add(Localization.Translate("Как это работает", "How it works"), null, (o, e) => ShowWelcome());
        // Shutdown makes app.Run in Main return, after which Main disposes the hooks and the tray.
        m.Items.Add(Localization.Translate("Выход", "Quit"), null, (o, e) => app.Shutdown());
        m.Items.Add(new Forms.ToolStripSeparator());
        m.Items.Add(new Forms.ToolStripMenuItem("Made by Solvolor") { Enabled = false });
        // The new strip is attached before the old one is disposed, so the tray never points at a
        // disposed menu.
        var old = tray.ContextMenuStrip;
        tray.ContextMenuStrip = m;
        if (old != null) old.Dispose();
        UpdateTrayText();
    }

    static void UpdateTrayText() {
        // For example: the app name, followed by " — paused" while the hooks are paused.
        tray.Text = AppName() + (hooks.Paused ? Localization.Translate(" — на паузе", " — paused") : "");
    }

    // ── icons, drawn on the spot rather than shipped as assets
    // Tray icon: six arc segments around the centre, the second one blue.
    static Icon CreateTrayIcon() {
        // Draws a ring of radius 10.5 centred in a 32×32 bitmap with a 7.5-wide pen. Segment i
        // runs 46° from -113 + 60i, leaving 14° gaps; segment 1 spans -53° to -7°.
        const float cx = 16, cy = 16, r = 10.5f, g = 7.5f;
        using (var bmp = new Bitmap(32, 32))
        using (var gfx = Graphics.FromImage(bmp)) {
            gfx.SmoothingMode = SmoothingMode.AntiAlias;
            gfx.Clear(Color.Transparent);
            for (int i = 0; i < 6; i++)
                using (var pen = new Pen(i == 1 ? Color.FromArgb(0x01, 0x71, 0xE3) : Color.White, g))
                    gfx.DrawArc(pen, cx - r, cy - r, 2 * r, 2 * r, -120 + i * 60 + 7, 46);
            // GetHicon creates an unmanaged icon handle. The clone is what gets returned, and that
            // handle is released with DestroyIcon.
            IntPtr h = bmp.GetHicon();
            Icon ic = (Icon)Icon.FromHandle(h).Clone();
            NativeMethods.DestroyIcon(h);
            return ic;
        }
    }

    // The .ico, written at Windows' own sizes.
    static void WriteIcoFile(string dest) {
        // Entries are written in this order, largest first.
        var sizes = new[] { 256, 64, 48, 32, 24, 16 };
        var pngs = new List<byte[]>();
        foreach (int s in sizes) {
            using (var bmp = new Bitmap(s, s, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (var gfx = Graphics.FromImage(bmp)) {
                // A touch of margin around the squircle.
                float c = s / 256f, safe = 8 * c, size = 116 * c, w = s - safe * 2;
                gfx.SmoothingMode = SmoothingMode.AntiAlias;
                gfx.PixelOffsetMode = PixelOffsetMode.HighQuality;
                gfx.Clear(Color.Transparent);
                using (var path = new GraphicsPath()) {
                    // Four quarter-arcs run clockwise from the top-left corner. AddArc joins
                    // consecutive arcs with straight lines, and CloseFigure closes the last edge.
                    path.AddArc(safe, safe, size, size, 180, 90);
                    path.AddArc(safe + w - size, safe, size, size, 270, 90);
                    path.AddArc(safe + w - size, safe + w - size, size, size, 0, 90);
                    path.AddArc(safe, safe + w - size, size, size, 90, 90);
                    path.CloseFigure();
                    using (var frame = new SolidBrush(Color.FromArgb(0x1C, 0x1E, 0x24))) gfx.FillPath(frame, path);
                }
                // The ring has radius 66c and pen width 44c. Each of the six segments spans 48°,
                // starting at -114 + 60i, which leaves 12° gaps.
                float r = 66 * c, mid = s / 2f;
                for (int i = 0; i < 6; i++)
                    using (var pen = new Pen(i == 1 ? Color.FromArgb(0x0A, 0x84, 0xFF) : Color.White, 44 * c))
                        gfx.DrawArc(pen, mid - r, mid - r, 2 * r, 2 * r, -120 + i * 60 + 6, 48);
                // Each size is stored as PNG-encoded bytes, which the ICO container holds as-is.
                using (var ms = new MemoryStream()) { bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); pngs.Add(ms.ToArray()); }
            }
        }
        using (var w = new BinaryWriter(File.Create(dest))) {
            // ICONDIR header: a reserved zero, type 1 for an icon, and the image count.
            w.Write((short)0); w.Write((short)1); w.Write((short)sizes.Length);
            // Image data starts after the 6-byte header and one 16-byte entry per image. For 6
            // sizes that is 6 + 96 = 102.
            int offset = 6 + 16 * sizes.Length;
            for (int i = 0; i < sizes.Length; i++) {
                // Width and height are single bytes, so 256 does not fit and is written as 0, as
                // the ICO format uses for 256.
                w.Write((byte)(sizes[i] == 256 ? 0 : sizes[i])); w.Write((byte)(sizes[i] == 256 ? 0 : sizes[i]));
                // Then come a colour count of 0, a reserved byte, 1 plane and 32 bits per pixel.
                w.Write((byte)0); w.Write((byte)0); w.Write((short)1); w.Write((short)32);
                // Byte length and offset for the entry. The offset advances by each PNG's length,
                // so the data below must be written in the same order as the entries.
                w.Write(pngs[i].Length); w.Write(offset); offset += pngs[i].Length;
            }
            foreach (var p in pngs) w.Write(p);
        }
    }

    // ── something was picked on the ring
    // A tool pick runs that tool; a format pick converts every file to it behind a toast.
    static void OnPicked(ScanResult plan, string target, bool instant, int sx, int sy) {
        // `instant` marks a tool pick, which is handed to RunTool.
        if (instant) { RunTool(plan, target, sx, sy); return; }
        Logger.WriteLog("picked " + target + " for " + plan.Files.Length + " file(s)");
        // The toast's colour comes from ResultKind, so it reflects the output's kind rather than
        // the source's.
        var toast = new ToastWindow(sx, sy, target, ThemePalette.BrushFor(ResultKind(plan.Kind, target)));
        toast.Show();
        int n = plan.Files.Length;
        // Conversions run on the thread pool, and every toast update is posted back through `ui`.
        Task.Run(() => {
            int ok = 0, made = 0; long bytes = 0; string last = null, lastError = null;
            // Each reported byte count replaces the toast's right-hand text with a formatted size.
            MediaConverter.BytesSink = b => ui.BeginInvoke(new Action(() => toast.SetRightText(ConversionPlanner.FormatFileSize(b))));
            for (int k = 0; k < n; k++) {
                // `idx` is copied on each pass because the queued lambdas run later, and capturing
                // `k` would make them see a later value.
                int idx = k;
                ui.BeginInvoke(new Action(() => toast.ShowLoading(Path.GetFileName(plan.Files[idx]), ConversionPlanner.GetNormalizedExtension(plan.Files[idx]) + " → " + target + (n > 1 ? "  ·  " + (idx + 1) + Localization.Translate(" из ", " of ") + n : ""))));
                var outs = MediaConverter.ConvertFile(plan.Files[idx], plan.Kind, target, v => ui.BeginInvoke(new Action(() => toast.SetProgress(v, true))), out string why);
                // `ok` counts inputs that succeeded and `made` counts outputs, since one input can
                // yield several files. `last` is the first output of the latest success. Sizes
                // that cannot be read are skipped.
                if (outs != null && outs.Length > 0) { ok++; made += outs.Length; last = outs[0]; foreach (var o in outs) try { bytes += new FileInfo(o).Length; } catch { } }
                else lastError = why;
            }
            ui.BeginInvoke(new Action(() => {
                // Example: 3 files, of which 2 succeed with one output each, give made = 2 and a
                // title of "2 <noun> WEBP" with "Done: 2 of 3". A single output shows its own file
                // name instead.
                if (ok == 0) toast.ShowError(Localization.Translate("Не получилось", "Couldn't convert"), lastError ?? Localization.Translate("Неизвестная ошибка", "Unknown error"));
                else if (made == 1) toast.ShowSuccess(Path.GetFileName(last), Localization.Translate("Готово", "Done"), ConversionPlanner.FormatFileSize(bytes), last);
                else toast.ShowSuccess(made + " " + Localization.FileNoun(made) + " " + target, ok == n ? Localization.Translate("Готово", "Done") : Localization.Translate("Готово: ", "Done: ") + ok + Localization.Translate(" из ", " of ") + n, ConversionPlanner.FormatFileSize(bytes), last);
            }));
        });
    }
    // The kind whose colour the toast takes for a given target.
    static MediaKind ResultKind(MediaKind dest, string target) {
        // Example: a Video source converted to MP3 takes the Audio colour, and a PDF source
        // converted to JPG falls to Image through the last line.
        if (target == "PDF") return MediaKind.Pdf;
        if (target == "MP3" || target == "WAV" || target == "FLAC" || target == "M4A" || target == "OGG" || target == "AIFF") return MediaKind.Audio;
        return dest == MediaKind.Pdf ? MediaKind.Image : dest;
    }

    // ── a tool was picked on the ring
    // Crop and background open their editor window for the file; the rest run behind a toast.
    static void RunTool(ScanResult plan, string target, int px, int py) {
        Logger.WriteLog("tool " + target + " for " + plan.Files.Length + " file(s)");
        // The editors open only the first file, even when several were dropped.
        if (target == "crop" || target == "bg") { OpenImageEditor(plan.Files[0], target, px, py); return; }
        if (target == "float") { new ShelfWindow(plan.Files, px, py).Show(); return; }
        if (target == "copy" || target == "path") { CopyToClipboard(plan, target == "path", px, py); return; }
        // Any target that is not compress, enhance or upscale falls through to RemoveAudio below.
        bool compress = target == "compress", enhance = target == "enhance", upscale = target == "upscale";
        // The badge shows the first file's extension, except when compressing video or audio,
        // which shows the output format MP4 or MP3.
        string head = !compress ? ConversionPlanner.GetNormalizedExtension(plan.Files[0]) : plan.Kind == MediaKind.Video ? "MP4" : plan.Kind == MediaKind.Audio ? "MP3" : ConversionPlanner.GetNormalizedExtension(plan.Files[0]);
        var toast = new ToastWindow(px, py, head, ThemePalette.BrushFor(plan.Kind));
        toast.Show();
        int n = plan.Files.Length;
        Task.Run(() => {
            // `was` and `now` sum the source and result sizes of successful files only.
            int ok = 0; long was = 0, now = 0; string last = null, lastError = null;
            MediaConverter.BytesSink = b => ui.BeginInvoke(new Action(() => toast.SetRightText(ConversionPlanner.FormatFileSize(b))));
            for (int k = 0; k < n; k++) {
                int idx = k;
                var src = plan.Files[idx];
                ui.BeginInvoke(new Action(() => toast.ShowLoading(Path.GetFileName(src), (compress ? Localization.Translate("Сжимаю", "Compressing") : enhance ? Localization.Translate("Улучшаю", "Enhancing") : upscale ? Localization.Translate("Увеличиваю", "Upscaling") : Localization.Translate("Убираю звук", "Removing audio")) + (n > 1 ? "  ·  " + (idx + 1) + Localization.Translate(" из ", " of ") + n : ""))));
                Action<double> v = u => ui.BeginInvoke(new Action(() => toast.SetProgress(u, true)));
                // The same chain picks the operation. Each branch writes `why`, and each returns
                // null on failure.
                string dst = compress ? ToolCatalog.CompressFile(src, plan.Kind, v, out string why) : enhance ? ImageEnhancer.EnhanceImage(src, v, out why) : upscale ? ToolCatalog.UpscaleFile(src, v, out why) : ToolCatalog.RemoveAudio(src, v, out why);
                if (dst != null) { ok++; last = dst; try { was += new FileInfo(src).Length; now += new FileInfo(dst).Length; } catch { } }
                else lastError = why;
            }
            ui.BeginInvoke(new Action(() => {
                if (ok == 0) toast.ShowError(compress ? Localization.Translate("Не сжалось", "Couldn't compress") : Localization.Translate("Не получилось", "Couldn't do it"), lastError ?? Localization.Translate("Неизвестная ошибка", "Unknown error"));
                else if (compress) toast.ShowSuccess(ok == 1 ? Path.GetFileName(last) : ok + " " + Localization.FileNoun(ok), ConversionPlanner.FormatFileSize(was) + " → " + ConversionPlanner.FormatFileSize(now), "−" + Math.Round(100.0 * (was - now) / Math.Max(1, was)) + "%", last);
                else toast.ShowSuccess(Path.GetFileName(last), enhance ? Localization.Translate("Улучшено", "Enhanced") : upscale ? Localization.Translate("Увеличено ×2", "Upscaled ×2") : Localization.Translate("Звук убран", "Audio removed"), ConversionPlanner.FormatFileSize(now), last);
            }));
        });
    }

    /// <summary>
    /// Runs synchronously on the UI thread. The badge shows the extension for one file, or the
    /// count for several.
    /// </summary>
    static void CopyToClipboard(ScanResult plan, bool justPath, int px, int py) {
        int n = plan.Files.Length;
        var toast = new ToastWindow(px, py, n == 1 ? ConversionPlanner.GetNormalizedExtension(plan.Files[0]) : n.ToString(), ThemePalette.BrushFor(plan.Kind));
        toast.Show();
        string lead = n == 1 ? Path.GetFileName(plan.Files[0]) : n + " " + Localization.FileNoun(n);
        try {
            var data = new DataObject();
            // In path mode, the text is the full paths joined one per line.
            if (justPath) data.SetText(string.Join(Environment.NewLine, plan.Files));
            else {
                var drop = new StringCollection(); drop.AddRange(plan.Files);
                data.SetFileDropList(drop);
                // One image also carries the image itself, so Ctrl+V in a chat pastes the picture, not a path.
                if (n == 1 && plan.Kind == MediaKind.Image) try {
                    // OnLoad decodes the whole image during EndInit. If decoding fails, the copy
                    // goes ahead with only the file list.
                    var bmp = new BitmapImage(); bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.UriSource = new Uri(plan.Files[0]); bmp.EndInit();
                    data.SetImage(bmp);
                } catch { }
            }
            Clipboard.SetDataObject(data, true);              // true = stays on the clipboard after the app exits
            // No size text and no result path, since nothing was written to disk.
            toast.ShowSuccess(lead, justPath ? Localization.Translate("Путь скопирован", "Path copied") : Localization.Translate("Скопировано", "Copied"), "", null);
        } catch (Exception ex) { Logger.WriteLog("copy failed: " + ex); toast.ShowError(Localization.Translate("Не скопировалось", "Couldn't copy"), ex.Message); }
    }

    // ── edit windows hand their result back over the same toast the conversions use ──
    // A loading toast appears only if decoding the picture takes longer than 900 ms.
    static void OpenImageEditor(string file, string id, int px, int py) {
        // `wait` and `loaded` are shared by the timer tick and the completion callback, and both
        // run on the dispatcher thread.
        ToastWindow wait = null; bool loaded = false;
        var slow = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        // If the image has already loaded, the tick does nothing. The badge reads PNG for `bg`
        // because that editor saves PNG.
        slow.Tick += (s, ev) => { slow.Stop(); if (loaded) return; wait = new ToastWindow(px, py, id == "bg" ? "PNG" : ConversionPlanner.GetNormalizedExtension(file), ThemePalette.BrushFor(MediaKind.Image)); wait.Show(); wait.ShowLoading(Path.GetFileName(file), Localization.Translate("Открываю…", "Opening…")); };
        slow.Start();
        Task.Run(() => {
            string err;
            // Decoding happens off the UI thread. On failure it returns null and fills `err`.
            BitmapSource bmp = ToolCatalog.LoadFramePreview(file, out err);
            ui.BeginInvoke(new Action(() => {
                // Marks the load done and stops the timer, so a tick that has not fired yet shows
                // no loading toast.
                loaded = true; slow.Stop();
                // Reuses the loading toast if one is showing; otherwise it creates one just to
                // show the error.
                if (bmp == null) { if (wait == null) { wait = new ToastWindow(px, py, id == "bg" ? "PNG" : ConversionPlanner.GetNormalizedExtension(file), ThemePalette.BrushFor(MediaKind.Image)); wait.Show(); } wait.ShowError(Localization.Translate("Не открылось", "Couldn't open"), err ?? Localization.Translate("Не удалось прочитать картинку", "Couldn't read the image")); return; }
                // `crop` opens CropDialog and any other id opens BackgroundPicker. Each receives a
                // callback that saves its result next to the source.
                Window w = id == "crop" ? (Window)new CropDialog(bmp, r => SaveCrop(file, r, px, py)) : new BackgroundPicker(bmp, b => SaveBackground(file, b, px, py));
                w.Show(); w.Activate();
                // The loading toast closes only after the editor is on screen.
                if (wait != null) wait.Close();
            }));
        });
    }

    /// <summary>
    /// Shows the toast, crops on the thread pool, then reports the result. The output's size is
    /// read on the UI thread.
    /// </summary>
    static void SaveCrop(string src, Int32Rect r, int px, int py) {
        var toast = new ToastWindow(px, py, ConversionPlanner.GetNormalizedExtension(src), ThemePalette.BrushFor(MediaKind.Image));
        toast.Show();
        toast.ShowLoading(Path.GetFileName(src), Localization.Translate("Обрезаю", "Cropping"));
        Task.Run(() => {
            var dst = ToolCatalog.CropFile(src, r.X, r.Y, r.Width, r.Height, out var why);
            ui.BeginInvoke(new Action(() => {
                if (dst == null) toast.ShowError(Localization.Translate("Не получилось", "Couldn't crop"), why ?? Localization.Translate("Неизвестная ошибка", "Unknown error"));
                else toast.ShowSuccess(Path.GetFileName(dst), r.Width + " × " + r.Height + " px", ConversionPlanner.FormatFileSize(new FileInfo(dst).Length), dst);
            }));
        });
    }

    static void SaveBackground(string src, BitmapSource result, int px, int py) {
        var toast = new ToastWindow(px, py, "PNG", ThemePalette.BrushFor(MediaKind.Image));
        toast.Show();
        toast.ShowLoading(Path.GetFileName(src), Localization.Translate("Сохраняю", "Saving"));
        Task.Run(() => {
            // The output path is built from the source with a suffix and a .png extension.
            string dst = ToolCatalog.BuildOutputPath(src, Localization.Translate("с фоном", "bg"), ".png");
            string why = null;
            // A save exception is logged, and its message becomes the error text on the toast.
            try { ToolCatalog.SavePng(result, dst); } catch (Exception ex) { Logger.WriteLog("bg save failed: " + ex); why = ex.Message; }
            ui.BeginInvoke(new Action(() => {
                if (why != null) { toast.ShowError(Localization.Translate("Не получилось", "Couldn't save"), why); return; }
                toast.ShowSuccess(Path.GetFileName(dst), result.PixelWidth + " × " + result.PixelHeight + " px", ConversionPlanner.FormatFileSize(new FileInfo(dst).Length), dst);
            }));
        });
    }

    // Self-check: convert one file synchronously, with no UI.
    // Exit code 0 = it produced a file, 1 = the conversion failed, 2 = unsupported target.
    static int SelfTestConvert(string file, string target) {
        // The full path is needed because the planner and the converter receive it as-is.
        file = Path.GetFullPath(file);
        var plan = ConversionPlanner.PlanConversion(new[] { file });
        // The target is upper-cased before the check, so "webp" passes when the plan lists "WEBP".
        if (plan == null || !plan.Targets.Contains(target.ToUpperInvariant())) { Logger.WriteLog("selftest: unsupported " + file + " -> " + target); return 2; }
        var made = MediaConverter.ConvertFile(file, plan.Kind, target.ToUpperInvariant(), null, out var why);
        Logger.WriteLog("selftest: " + (made != null ? string.Join(" | ", made) : "FAILED " + why));
        return made != null ? 0 : 1;
    }

    // Internal: render the ring for a file into a PNG.
    // --render <out.png> <file> [selected] [dark] [hub] [tools]
    static int RenderRing(string[] args) {
        try {
            var plan = ConversionPlanner.PlanConversion(new[] { Path.GetFullPath(args[2]) });
            if (plan == null) return 2;
            // args[3] is the selected index only if it parses as an integer. Otherwise it is -1,
            // so `dark` in that position still works as a flag.
            int sel = args.Length > 3 && int.TryParse(args[3], out var si) ? si : -1;
            bool dark = args.Contains("dark"), hub = args.Contains("hub"), tools = args.Contains("tools");
            var w = new RadialMenuWindow();
            // Renders a preview bitmap from the window without showing it.
            ToolCatalog.SavePng(w.RenderPreview(plan, dark, sel, hub, tools), Path.GetFullPath(args[1]));
            return 0;
        } catch (Exception ex) { Logger.WriteLog("render failed: " + ex); return 1; }
    }

    // Internal: run one tool on a file, render one editor window into a PNG, or open it live at the cursor.
    static int RunToolCommand(string[] args) {
        // Exit codes: 2 when there is no plan, 1 on a failed tool or any exception, 0 on success.
        try {
            string kind = args[1]; var file = Path.GetFullPath(args[2]);
            var plan = ConversionPlanner.PlanConversion(new[] { file }); if (plan == null) return 2;
            // detail needs args[3] and args[4]. A missing argument or a non-number lands in the catch
            // and returns 1.
            if (kind == "detail") { ImageEnhancer.ApplyDetailRestore(args[3], file, int.Parse(args[4]), Path.Combine(Path.GetDirectoryName(file), "detail.png")); return 0; }
            // `mute` maps to RemoveAudio. No progress callback is passed.
            if (kind == "compress" || kind == "mute" || kind == "upscale") { var got = kind == "compress" ? ToolCatalog.CompressFile(file, plan.Kind, null, out var why) : kind == "upscale" ? ToolCatalog.UpscaleFile(file, null, out why) : ToolCatalog.RemoveAudio(file, null, out why); Logger.WriteLog("selftool " + kind + ": " + (got ?? "FAILED " + why)); return got != null ? 0 : 1; }
            // args[3] must be "x,y,w,h". A non-number, or fewer than four values, throws and
            // returns 1.
            if (kind == "cropto") { var rect = args[3].Split(',').Select(int.Parse).ToArray(); var got = ToolCatalog.CropFile(file, rect[0], rect[1], rect[2], rect[3], out var why); Logger.WriteLog("selftool cropto: " + (got ?? "FAILED " + why)); return got != null ? 0 : 1; }
            bool direct = args.Length > 3 && args[3].EndsWith(".png", StringComparison.OrdinalIgnoreCase);   // go straight to a png
            // `bgsave` writes the exported background result next to the source and ignores
            // args[3].
            if (direct || kind == "bgsave") {                                // real pixels → PNG, no window on screen
                var src = ToolCatalog.LoadFramePreview(file, out var why);
                if (src == null) { Logger.WriteLog("selftool load FAILED " + why); return 1; }
                if (kind == "bgsave") {
                    var b = new BackgroundPicker(src, null);
                    ToolCatalog.SavePng(b.RenderExport(), ToolCatalog.BuildOutputPath(file, Localization.Translate("с фоном", "bg"), ".png"));
                    return 0;
                }
                ThemedDialog w;
                // The crop preview is rendered with aspect preset 2 selected.
                if (kind == "crop") { var cr = new CropDialog(src, null); cr.SelectAspect(2); w = cr; }
                else { var bg = new BackgroundPicker(src, null); if (args.Contains("custom")) bg.ApplyCustomColor(System.Windows.Media.Color.FromRgb(0xFF, 0x5A, 0x36)); if (args.Contains("pic")) bg.SetPicture(src); w = bg; }
                ToolCatalog.SavePng(w.RenderToBitmap(), Path.GetFullPath(args[3]));
                return 0;
            }
            // Live mode uses OnLastWindowClose, so closing the editor or shelf ends the process.
            // Replacing `app` and `ui` makes OpenImageEditor's callbacks post to this dispatcher.
            app = new Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
            app.DispatcherUnhandledException += (o, e2) => { Logger.WriteLog("UI error " + e2.Exception); e2.Handled = true; };
            ui = app.Dispatcher;
            NativeMethods.GetCursorPos(out var cursor);
            // Paths in args[2..] that do not exist are silently dropped.
            if (kind == "float") new ShelfWindow(args.Skip(2).Where(File.Exists).Select(Path.GetFullPath).ToArray(), cursor.X, cursor.Y).Show();     // args[2..] = the files to put on the shelf
            else OpenImageEditor(file, kind, cursor.X, cursor.Y);
            app.Run();
            return 0;
        } catch (Exception ex) { Logger.WriteLog("selftool failed: " + ex); return 1; }
    }

    // Internal: open a live ring, shelf or toast at the cursor and screenshot it into args[3].
    static int LiveShot(string[] args) {
        try {
            var plan = ConversionPlanner.PlanConversion(new[] { Path.GetFullPath(args[2]) });
            if (plan == null) return 2;
            // Explicit shutdown, because the capture timer below is what ends the app.
            app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            ui = app.Dispatcher;
            NativeMethods.GetCursorPos(out var cursor);
            Window shown;
            if (args[1] == "ring") {
                var r = new RadialMenuWindow();
                r.OpenPlan(plan, cursor.X, cursor.Y, args.Contains("tools"), 1);
                shown = r;
            } else if (args[1] == "float") {
                // Extra files from args[4..] come first, and the main file is added last.
                var shelf = new ShelfWindow(args.Skip(4).Where(File.Exists).Select(Path.GetFullPath).Concat(new[] { Path.GetFullPath(args[2]) }).ToArray(), cursor.X, cursor.Y);
                shelf.Show(); shelf.Expand();
                shown = shelf;
            } else {
                var toast = new ToastWindow(cursor.X, cursor.Y, "WEBP", ThemePalette.BrushFor(MediaKind.Image));
                toast.Show();
                toast.ShowLoading(Path.GetFileName(args[2]), "PNG → WEBP");
                // `done` shows the success card, `wait` leaves the loading state, and otherwise
                // the toast is shown at 42% progress with a size.
                if (args.Contains("done")) toast.ShowSuccess("263623326326263 bg.png", "3142 × 2605 px", ConversionPlanner.FormatFileSize(1500000), null);
                else if (!args.Contains("wait")) { toast.SetProgress(0.42, false); toast.SetRightText(ConversionPlanner.FormatFileSize(483000)); }
                shown = toast;
            }
            // The window has 1.2 s to appear on screen before its area is copied.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            timer.Tick += (s, e) => {
                timer.Stop();
                double scale;
                // WPF positions and sizes are in 1/96-inch units, so they are scaled by the
                // primary screen's DPI. At 144 DPI the scale is 1.5, and a 320×120 window becomes
                // 480×180 pixels.
                using (var screen = Graphics.FromHwnd(IntPtr.Zero)) scale = screen.DpiX / 96.0;
                int width = (int)(shown.ActualWidth * scale), height = (int)(shown.ActualHeight * scale);
                using (var bmp = new Bitmap(width, height)) {
                    using (var gfx = Graphics.FromImage(bmp)) gfx.CopyFromScreen((int)(shown.Left * scale), (int)(shown.Top * scale), 0, 0, new System.Drawing.Size(width, height));
                    bmp.Save(Path.GetFullPath(args[3]), System.Drawing.Imaging.ImageFormat.Png);
                }
                // Shutting down after the save makes app.Run return, so the method returns 0.
                app.Shutdown();
            };
            timer.Start();
            app.Run();
            return 0;
        } catch (Exception ex) { Logger.WriteLog("live failed: " + ex); return 1; }
    }
    /// <summary>
    /// Renders the toast card at a fixed position with sample text in the done, fail or loading
    /// state. It uses RenderToBitmap without ever calling Show.
    /// </summary>
    static int RenderToast(string[] args) {
        try {
            var toast = new ToastWindow(400, 400, "WEBP", ThemePalette.BrushFor(MediaKind.Image));
            if (args.Contains("done")) toast.ShowSuccess("Brand cover.webp", Localization.Translate("Готово", "Done"), ConversionPlanner.FormatFileSize(1153433), null);
            else if (args.Contains("fail")) toast.ShowError(Localization.Translate("Не получилось", "Couldn't convert"), "Invalid data found when processing input");
            else { toast.ShowLoading("Brand cover.png", "PNG → WEBP"); toast.SetProgress(0.42, false); toast.SetRightText(ConversionPlanner.FormatFileSize(483000)); }
            ToolCatalog.SavePng(toast.RenderToBitmap(), Path.GetFullPath(args[1]));
            return 0;
        } catch (Exception ex) { Logger.WriteLog("toast render failed: " + ex); return 1; }
    }
}
