/*
 * Installs or removes a per-user Windows program from a zip embedded in this executable, either
 * silently from the command line or through a borderless WPF window. Main picks the mode: with no
 * embedded payload, or with /uninstall, it removes the folder named by /dir= or found in the
 * registry; otherwise it installs, silently or by showing SetupWindow. Install stops any copy
 * running from the target folder, extracts the zip, then writes a Start menu shortcut, an
 * uninstall entry and an optional Run entry, all under HKEY_CURRENT_USER. Uninstall undoes these
 * and, when it runs from inside the folder, defers the folder's deletion to a cmd process started
 * at exit. SetupWindow runs Install on a worker thread and posts progress back through its
 * dispatcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace ShiftConvertSetup
{
    // Command lines:
    //   ShiftConvertSetup.exe           window
    //   ShiftConvertSetup.exe /silent   install, no window
    //   ShiftConvertSetup.exe /silent /noautostart
    //   ShiftConvertSetup.exe /uninstall
    //   ShiftConvertSetup.exe /silent /uninstall
    internal static class Setup
    {
        const string AppName = "Shift Convert";
        const string Exe = "ShiftConvert.exe";
        const string Version = "0.9";
        const string Publisher = "Solvolor";
        /// <summary>
        /// Install writes this key and Uninstall deletes it, and InstalledDir reads its
        /// InstallLocation value, so all three must use the same name.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ShiftConvert";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string RunName = "ShiftConvert";
        /// <summary>
        /// Install clears only the Welcomed value here, while Uninstall deletes the whole key.
        /// </summary>
        const string SettingsKey = @"Software\ShiftConvert";

        /// <summary>
        /// Resolves to LocalApplicationData\Programs\Shift Convert; the silent install without
        /// /dir=, the window install and the window's Launch button all use it.
        /// </summary>
        static string DefaultDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName); } }
        static string Shortcut { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Shift Convert.lnk"); } }

        /// <summary>
        /// Returns null when the resource is not embedded, which Main treats as uninstall mode;
        /// each caller must dispose the stream.
        /// </summary>
        static System.IO.Stream Payload()
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
        }

        /// <summary>
        /// WPF and the late-bound WScript.Shell COM object both need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            bool silent = args.Contains("/silent", StringComparer.OrdinalIgnoreCase);
            // Keeps the "/dir=" prefix; later Substring(5) strips exactly those five characters,
            // so "/dir=D:\Apps\SC" becomes "D:\Apps\SC".
            string dir = args.FirstOrDefault(x => x.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase));
            bool hasPayload;
            // The stream is opened only to test whether it exists and is disposed at once; Install
            // opens its own.
            using (var payload = Payload())
                hasPayload = payload != null;
            bool uninstall = !hasPayload || args.Contains("/uninstall", StringComparer.OrdinalIgnoreCase);

            try
            {
                if (uninstall)
                {
                    // An explicit /dir= wins over the registry lookup and its fallback.
                    string target = dir != null ? dir.Substring(5) : InstalledDir();
                    // Declining returns exit code 1; success returns 0 and any exception returns
                    // 2.
                    if (!silent && MessageBox.Show("Remove Shift Convert from this computer?",
                        AppName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return 1;

                    // Throws when the folder holds no ShiftConvert.exe, which lands in the catch
                    // below.
                    Uninstall(target);

                    if (!silent)
                        MessageBox.Show("Shift Convert has been removed.", AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                    return 0;
                }

                if (silent)
                {
                    // Autostart is on unless /noautostart is given, and no progress callback is
                    // passed.
                    Install(dir != null ? dir.Substring(5) : DefaultDir,
                            !args.Contains("/noautostart", StringComparer.OrdinalIgnoreCase), null);
                    return 0;
                }

                new Application().Run(new SetupWindow());
                return 0;
            }
            catch (Exception e)
            {
                // In silent mode a failure is reported only through exit code 2.
                if (!silent)
                    MessageBox.Show(e.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                return 2;
            }
        }

        /// <summary>
        /// Prefers the InstallLocation value that Install records, then falls back to the folder of
        /// the running executable. Registry errors are swallowed so the fallback still applies.
        /// </summary>
        static string InstalledDir()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                {
                    string v = key == null ? null : key.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }
            catch { }
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        // True only for paths under `dir`.
        static bool Inside(string path, string dir)
        {
            // The trailing backslash stops a sibling folder with the same prefix from matching:
            // for dir C:\App, C:\AppData\x fails, and C:\App itself also fails. GetFullPath also
            // resolves ".." segments before the check.
            string full = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            return Path.GetFullPath(path).StartsWith(full, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// First signals the named event ShiftConvert.Quit and waits, then kills whatever copies
        /// are left inside dir.
        /// </summary>
        static void StopApp(string dir)
        {
            try
            {
                EventWaitHandle quit;
                if (EventWaitHandle.TryOpenExisting("ShiftConvert.Quit", out quit))
                {
                    quit.Set();
                    quit.Dispose();
                    // Polls up to 30 times at 100 ms, about three seconds, while any process with
                    // that name exists anywhere, not only in dir.
                    for (int i = 0; i < 30 && Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe)).Length > 0; i++)
                        Thread.Sleep(100);
                }
            }
            catch { }

            // Only touch an instance running out of this folder, never anything else of that name.
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe)))
            {
                try
                {
                    // MainModule can throw for processes this user cannot inspect; those are
                    // skipped.
                    if (Inside(p.MainModule.FileName, dir)) { p.Kill(); p.WaitForExit(4000); }
                }
                catch { }
            }
        }

        /// <summary>
        /// The progress callback gets the fraction of uncompressed bytes written so far, from 0 to
        /// 1, on the calling thread.
        /// </summary>
        public static void Install(string dir, bool autostart, Action<double> progress)
        {
            // Normalised once so the Inside checks and the InstallLocation value use the same
            // absolute path.
            dir = Path.GetFullPath(dir);
            StopApp(dir);

            // Forget whether setup has been shown on this machine, so a freshly installed copy
            // starts at the welcome screen.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey, true))
                    if (key != null) key.DeleteValue("Welcomed", false);
            }
            catch { }

            Directory.CreateDirectory(dir);

            using (var stream = Payload())
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // Clamping to 1 keeps an empty archive from dividing by zero. With entries of 3 MB
                // and 1 MB, progress reaches 0.75 after the first.
                long total = Math.Max(1, zip.Entries.Sum(e => e.Length)), done = 0;
                // One 1 MiB buffer is reused for every entry.
                var buffer = new byte[1 << 20];
                foreach (var entry in zip.Entries)
                {
                    // Zip entry names use forward slashes.
                    string target = Path.Combine(dir, entry.FullName.Replace('/', '\\'));
                    // Entries that resolve outside dir, such as "../x", are skipped without error.
                    if (!Inside(target, dir)) continue;

                    // An entry with an empty Name is a directory entry ending in "/".
                    if (entry.Name.Length == 0) { Directory.CreateDirectory(target); continue; }

                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (var input = entry.Open())
                    using (var output = new FileStream(target, FileMode.Create, FileAccess.Write))
                    {
                        int n;
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, n);
                            done += n;
                            if (progress != null) progress((double)done / total);
                        }
                    }
                }
            }

            string exe = Path.Combine(dir, Exe);
            MakeShortcut(Shortcut, exe, dir);

            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayVersion", Version);
                key.SetValue("Publisher", Publisher);
                key.SetValue("InstallLocation", dir);
                key.SetValue("DisplayIcon", exe);
                // Quoted so a path with spaces stays a single argument.
                key.SetValue("UninstallString", "\"" + Path.Combine(dir, "Uninstall.exe") + "\" /uninstall");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

                // Sums every file now in the folder in KiB and clamps it to fit the DWORD value.
                long size = new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1024;
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, size), RegistryValueKind.DWord);
            }

            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // Quoted for paths with spaces. Turning autostart off removes an earlier value,
                // and passing false keeps DeleteValue from throwing when none exists.
                if (autostart) key.SetValue(RunName, "\"" + exe + "\"");
                else key.DeleteValue(RunName, false);
            }
        }

        // Late-bound so there's no dependency on a WSH assembly.
        static void MakeShortcut(string lnk, string target, string workDir)
        {
            // Any COM failure here propagates out of Install; Save writes the .lnk file and
            // replaces one of the same name.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type lt = link.GetType();
            lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
            lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { workDir });
            lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { AppName });
            lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }

        /// <summary>
        /// Each cleanup step is attempted on its own, so one failing step does not stop the others.
        /// </summary>
        static void Uninstall(string dir)
        {
            dir = Path.GetFullPath(dir);
            // Refuses any folder without ShiftConvert.exe, so a wrong /dir= or fallback folder is
            // not deleted.
            if (!File.Exists(Path.Combine(dir, Exe)))
                throw new InvalidOperationException("Shift Convert was not found in " + dir);

            StopApp(dir);

            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    string run = key == null ? null : key.GetValue(RunName) as string;
                    // Trim removes the quotes Install added. The value is deleted only when it
                    // points into this folder, so a Run entry for a copy elsewhere stays.
                    if (run != null && Inside(run.Trim('"'), dir)) key.DeleteValue(RunName, false);
                }
            }
            catch { }

            try { File.Delete(Shortcut); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false); } catch { }

            // This program runs out of the folder and can't delete it until it has exited.
            // Schedule the removal for then.
            string self = Assembly.GetExecutingAssembly().Location;
            // When setup runs from inside dir, for example as the installed uninstaller, the
            // folder cannot be removed while this process lives.
            if (Inside(self, dir))
            {
                // The folder is handed to cmd through an environment variable and read with
                // delayed expansion (!VAR!), so characters such as & or % in the path are never
                // parsed as cmd syntax. cmd starts as this process exits, so a message box left
                // open doesn't run out the wait, and ping -n 3 waits about two seconds for the exit
                // to finish. The working directory is the temp folder so cmd itself doesn't hold the
                // folder open.
                var psi = new ProcessStartInfo("cmd.exe",
                    "/v:on /c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"!SHIFTCONVERT_DIR!\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetTempPath()
                };
                // Set only in the child's environment block, which the !SHIFTCONVERT_DIR!
                // reference in the command line reads.
                psi.EnvironmentVariables["SHIFTCONVERT_DIR"] = dir;
                // Runs after Main returns, once any final message box has been dismissed.
                AppDomain.CurrentDomain.ProcessExit += delegate { Process.Start(psi); };
            }
            else
            {
                // Recursive delete; a locked file throws, and Main reports it with exit code 2.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Builds the whole window in code. The busy flag marks a running install and done marks a
        /// successful one. After a successful install the button launches the app, and after a
        /// failure it offers a retry.
        /// </summary>
        sealed class SetupWindow : Window
        {
            /// <summary>
            /// Width of the content column, the progress track and the note; the fill is BarW times
            /// progress, so 0.5 gives 170.
            /// </summary>
            const double BarW = 340;

            readonly Brush surface, text, muted, accent, soft, stroke, green;
            readonly TextBlock note, buttonText;
            readonly Border button, fill, track, check;
            readonly StackPanel option;
            bool autostart = true, busy, done;

            /// <summary>
            /// Parses a hex colour string and freezes the brush so it is immutable.
            /// </summary>
            static Brush FrozenBrush(string hex)
            {
                var b = (Brush)new BrushConverter().ConvertFromString(hex);
                b.Freeze();
                return b;
            }

            public SetupWindow()
            {
                surface = FrozenBrush("#1A1D21");
                text = FrozenBrush("#FFFFFF");
                muted = FrozenBrush("#969EA6");
                accent = FrozenBrush("#0B84FE");
                soft = FrozenBrush("#14FFFFFF");
                stroke = FrozenBrush("#24FFFFFF");
                green = FrozenBrush("#2FD573");

                Title = "Shift Convert Setup";
                // With no system frame and a transparent background, the rounded, shadowed Border
                // forms the visible window; its 30-pixel margin leaves room for the shadow.
                WindowStyle = WindowStyle.None;
                AllowsTransparency = true;
                Background = Brushes.Transparent;
                ResizeMode = ResizeMode.NoResize;
                SizeToContent = SizeToContent.WidthAndHeight;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                FontFamily = new FontFamily("Gilroy, Segoe UI");

                var close = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M1,1 L9,9 M9,1 L1,9"),
                    Stroke = text, StrokeThickness = 1.8, Width = 10, Height = 10,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                var closeBtn = new Border
                {
                    Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                    Background = soft, Child = close, Cursor = Cursors.Hand,
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top
                };
                // Handling the press stops it bubbling to the header's DragMove, which would
                // otherwise capture the mouse so the release never reaches this button.
                closeBtn.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; };
                // Closing is ignored while an install is running.
                closeBtn.MouseLeftButtonUp += delegate { if (!busy) Close(); };

                var title = new TextBlock { Text = AppName, FontSize = 24, FontWeight = FontWeights.Bold, Foreground = text };
                var welcome = new TextBlock
                {
                    Text = "Drag a file, tap Shift, drop it on a format.",
                    FontSize = 14, FontWeight = FontWeights.Medium, Foreground = muted, Margin = new Thickness(0, 6, 0, 0)
                };

                var head = new Grid { Background = Brushes.Transparent };
                var words = new StackPanel();
                words.Children.Add(title);
                words.Children.Add(welcome);
                head.Children.Add(words);
                head.Children.Add(closeBtn);
                head.MouseLeftButtonDown += delegate
                {
                    // DragMove throws when the left button is no longer pressed; that is ignored.
                    try { DragMove(); } catch { }
                };

                var tick = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M2,5.4 l2.2,2.2 L8.2,3"),
                    Stroke = Brushes.White, StrokeThickness = 1.8, Width = 10, Height = 10,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                check = new Border
                {
                    Width = 20, Height = 20, CornerRadius = new CornerRadius(6), Background = accent,
                    Child = tick, VerticalAlignment = VerticalAlignment.Center
                };

                option = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Margin = new Thickness(0, 24, 0, 0),
                    Cursor = Cursors.Hand, Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Left
                };
                option.Children.Add(check);
                option.Children.Add(new TextBlock
                {
                    Text = "Start with Windows", FontSize = 14, FontWeight = FontWeights.Medium, Foreground = text,
                    Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
                });
                // The toggle is locked while installing and after success; the box colour and tick
                // visibility follow the flag.
                option.MouseLeftButtonUp += delegate
                {
                    if (busy || done) return;
                    autostart = !autostart;
                    check.Background = autostart ? accent : soft;
                    tick.Visibility = autostart ? Visibility.Visible : Visibility.Hidden;
                };

                // The fill starts at zero width inside a track that is fully transparent but still
                // takes layout space until Go reveals it.
                fill = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = accent, Width = 0, HorizontalAlignment = HorizontalAlignment.Left };
                track = new Border
                {
                    Height = 4, Width = BarW, CornerRadius = new CornerRadius(2), Background = soft, Child = fill,
                    Margin = new Thickness(0, 24, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Opacity = 0
                };

                note = new TextBlock
                {
                    Text = "Installs for you only — no administrator rights needed.",
                    FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = muted,
                    Margin = new Thickness(0, 10, 0, 0), Width = BarW, TextWrapping = TextWrapping.Wrap
                };

                buttonText = new TextBlock
                {
                    Text = "Install", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                button = new Border
                {
                    Height = 44, CornerRadius = new CornerRadius(22), Background = accent, Child = buttonText,
                    Cursor = Cursors.Hand, Margin = new Thickness(0, 22, 0, 0)
                };
                button.MouseEnter += delegate { if (!busy) button.Opacity = 0.88; };
                // Restores the dimmed 0.5 look while busy, otherwise full opacity.
                button.MouseLeave += delegate { button.Opacity = busy ? 0.5 : 1; };
                button.MouseLeftButtonUp += delegate { Go(); };

                var body = new StackPanel { Width = BarW };
                body.Children.Add(head);
                body.Children.Add(option);
                body.Children.Add(track);
                body.Children.Add(note);
                body.Children.Add(button);

                Content = new Border
                {
                    CornerRadius = new CornerRadius(24), Background = surface,
                    BorderBrush = stroke, BorderThickness = new Thickness(1),
                    Padding = new Thickness(26, 24, 26, 26), Margin = new Thickness(30),
                    Child = body,
                    Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 34, ShadowDepth = 10, Direction = 270, Opacity = 0.45 }
                };

                // Briefly setting Topmost brings the window in front at start, then resets it so
                // it does not stay above other windows.
                Loaded += delegate
                {
                    Topmost = true;
                    Activate();
                    Topmost = false;
                };
                // Escape closes only when idle; Return always calls Go, which itself ignores
                // presses while busy.
                KeyDown += delegate(object s, KeyEventArgs e)
                {
                    if (e.Key == Key.Escape && !busy) Close();
                    else if (e.Key == Key.Return) Go();
                };
            }

            /// <summary>
            /// While busy it does nothing; after success it launches the installed app and closes;
            /// otherwise it starts an install.
            /// </summary>
            void Go()
            {
                if (busy) return;

                if (done)
                {
                    // A failed launch is ignored and the window still closes.
                    try { Process.Start(new ProcessStartInfo(Path.Combine(DefaultDir, Exe)) { WorkingDirectory = DefaultDir }); } catch { }
                    Close();
                    return;
                }

                busy = true;
                button.Opacity = 0.5;
                buttonText.Text = "Installing…";
                option.Opacity = 0.5;
                track.Opacity = 1;
                note.Text = "Copying files…";

                // Copied to a local so the worker never reads the UI field.
                bool auto = autostart;
                Task.Run(delegate
                {
                    Exception error = null;
                    double shown = 0;
                    try
                    {
                        Install(DefaultDir, auto, delegate(double v)
                        {
                            // Skips updates less than one percentage point past the last posted
                            // value unless complete: after 0.42, 0.425 is dropped and 0.431 is
                            // posted. shown belongs to this worker alone.
                            if (v - shown < 0.01 && v < 1) return;
                            shown = v;
                            Dispatcher.BeginInvoke(new Action(delegate { fill.Width = BarW * v; }));
                        });
                    }
                    catch (Exception e) { error = e; }

                    // Posted after every progress update at the same priority, so it runs after
                    // the last width change.
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        busy = false;
                        button.Opacity = 1;
                        if (error != null)
                        {
                            note.Text = "Couldn't install: " + error.Message;
                            note.Foreground = FrozenBrush("#FF5A5A");
                            buttonText.Text = "Try again";
                            option.Opacity = 1;
                        }
                        else
                        {
                            done = true;
                            // Fills the bar completely regardless of how far the throttled updates
                            // reached.
                            fill.Width = BarW;
                            fill.Background = green;
                            note.Text = "Installed. Look for the icon in the tray, near the clock.";
                            buttonText.Text = "Launch";
                        }
                    }));
                });
            }
        }
    }
}
