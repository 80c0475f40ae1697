/*
 * Gathers the Win32 imports and constants used by the input hooks, plus three small helpers.
 * NativeMethods wraps last-input time and the class name of the capturing window. Logger appends
 * time-stamped lines to a size-capped file under local app data and swallows every error.
 * PdfConverter renders PDF pages to JPG or PNG files through the WinRT PDF API and WPF encoders,
 * blocking on each async step. It also writes a one-page PDF around a JPEG by emitting the
 * objects, xref table and trailer by hand.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace App.NativeInterop
{
    // ===================== WinAPI =====================
    internal static class NativeMethods
    {
        public const int WH_KEYBOARD_LL = 13;
        public const int WH_MOUSE_LL = 14;
        public const int WM_MOUSEMOVE = 0x200;
        public const int WM_LBUTTONDOWN = 0x201;
        public const int WM_LBUTTONUP = 0x202;
        public const int WM_KEYDOWN = 0x100;
        public const int WM_KEYUP = 0x101;
        public const int WM_SYSKEYDOWN = 0x104;
        public const int WM_SYSKEYUP = 0x105;
        public const int VK_SHIFT = 0x10;
        public const int VK_LSHIFT = 0xA0;
        public const int VK_RSHIFT = 0xA1;
        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_TOOLWINDOW = 0x80;
        public const int WS_EX_NOACTIVATE = 0x08000000;   // WS_EX_NOACTIVATE, show without focus

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelHookProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr h);
        [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandle(string name);
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out NativePoint p);
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr h, int idx);
        [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr h, int idx, int val);

        [DllImport("user32.dll")] public static extern bool GetGUIThreadInfo(uint tid, ref GuiThreadInfo gti);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr h, StringBuilder sb, int n);

        [DllImport("user32.dll")] public static extern bool DestroyIcon(IntPtr h);
        [DllImport("user32.dll")] public static extern bool GetLastInputInfo(ref LastInputInfo i);

        // tick count of the last input event of any kind, 0 when the call fails
        public static int GetLastInputTick()
        {
            var li = new LastInputInfo { cbSize = (uint)Marshal.SizeOf(typeof(LastInputInfo)) };
            if (!GetLastInputInfo(ref li)) return 0;
            // dwTime is unsigned; the unchecked cast keeps the bit pattern, so it compares
            // directly with Environment.TickCount in CheckStale.
            return unchecked((int)li.dwTime);
        }

        // class name of the window holding the mouse capture, "" when none
        public static string GetCaptureWindowClass()
        {
            GuiThreadInfo gti = new GuiThreadInfo { cbSize = Marshal.SizeOf(typeof(GuiThreadInfo)) };
            // Thread id 0 asks about the foreground thread, so only a capture held in the
            // foreground GUI thread is seen.
            if (!GetGUIThreadInfo(0, ref gti) || gti.hwndCapture == IntPtr.Zero) return "";
            StringBuilder sb = new StringBuilder(128);
            // Class names longer than the 128-character buffer come back cut short.
            GetClassName(gti.hwndCapture, sb, sb.Capacity);
            return sb.ToString();
        }
    }

    internal static class Logger
    {
        public static readonly string Dir =
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShiftConvert");
        private static readonly object gate = new object();

        public static string GetLogFilePath() { return System.IO.Path.Combine(Dir, "log.txt"); }

        public static void WriteLog(string s)
        {
            try
            {
                lock (gate)
                {
                    System.IO.Directory.CreateDirectory(Dir);
                    var fi = new System.IO.FileInfo(GetLogFilePath());
                    // Once the file passes 512 KiB it is deleted and restarted, so the log holds
                    // only recent lines.
                    if (fi.Exists && fi.Length > 512 * 1024) fi.Delete();
                    // The lock serialises writers across threads; any IO error is dropped by the
                    // empty catch, so logging never throws.
                    System.IO.File.AppendAllText(GetLogFilePath(), DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + Environment.NewLine,
                        System.Text.Encoding.UTF8);
                }
            }
            catch { }
        }
    }

    internal static class PdfConverter
    {
        // waits for a WinRT operation on the calling thread
        private static T Wait<T>(Windows.Foundation.IAsyncOperation<T> o)
        {
            while (o.Status == Windows.Foundation.AsyncStatus.Started) System.Threading.Thread.Sleep(5);
            // Both helpers spin on the calling thread, checking every 5 ms, and rethrow the
            // operation's own error when it has one.
            if (o.Status != Windows.Foundation.AsyncStatus.Completed)
                throw o.ErrorCode ?? new Exception(Localization.Translate("PDF: операция не выполнена", "PDF: operation failed"));
            return o.GetResults();
        }
        private static void Wait(Windows.Foundation.IAsyncAction a)
        {
            while (a.Status == Windows.Foundation.AsyncStatus.Started) System.Threading.Thread.Sleep(5);
            if (a.Status != Windows.Foundation.AsyncStatus.Completed)
                throw a.ErrorCode ?? new Exception(Localization.Translate("PDF: операция не выполнена", "PDF: operation failed"));
        }

        // pdf page taken from WinRT and written as a picture per page (200 dpi,
        // width capped at 5000 px so the output stays small)
        // returns the files written in page order
        public static string[] ConvertPdfToImages(string path, string fmt, Action<double> progress)
        {
            // Each WinRT step is awaited synchronously, so this call blocks its thread for the
            // whole conversion.
            var file = Wait(Windows.Storage.StorageFile.GetFileFromPathAsync(path));
            var doc = Wait(Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file));
            int pages = (int)doc.PageCount;
            string dir = System.IO.Path.GetDirectoryName(path);
            string baseName = System.IO.Path.GetFileNameWithoutExtension(path);
            string ext = "." + fmt.ToLowerInvariant();

            // never overwrite earlier output: while page files exist, try "Report 2", "Report 3", ...
            string out0 = baseName;
            int n = 2;
            // A 3-page "Report" with Report-2.png already present moves on to "Report 2-1.png" and
            // the pages after it.
            while (Exists(dir, out0, ext, pages)) { out0 = baseName + " " + n; n++; }

            var results = new System.Collections.Generic.List<string>();
            for (int i = 0; i < pages; i++)
            {
                using (var page = doc.GetPage((uint)i))
                using (var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream())
                {
                    // The page width is treated as 1/96-inch units and scaled to 200 dpi: 816
                    // becomes 1700 px. Only the width is set, so the height follows the page
                    // aspect.
                    double scale = Math.Min(5000, page.Size.Width * 200.0 / 96.0);
                    var opt = new Windows.Data.Pdf.PdfPageRenderOptions
                    {
                        DestinationWidth = (uint)Math.Round(scale)
                    };
                    Wait(page.RenderToStreamAsync(ms, opt));

                    // The PNG that WinRT rendered is copied out into managed bytes so WPF can
                    // decode it.
                    var bytes = new byte[(int)ms.Size];
                    using (var reader = new Windows.Storage.Streams.DataReader(ms.GetInputStreamAt(0)))
                    {
                        Wait<uint>(reader.LoadAsync((uint)bytes.Length));
                        reader.ReadBytes(bytes);
                    }

                    string outPath = System.IO.Path.Combine(dir,
                        pages == 1 ? out0 + ext : out0 + "-" + (i + 1) + ext);
                    using (var mem = new System.IO.MemoryStream(bytes))
                    {
                        var img = System.Windows.Media.Imaging.BitmapDecoder.Create(
                            mem,
                            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
                        // The comparison is exact: only "JPG" yields JPEG at quality 90, and any
                        // other fmt writes PNG.
                        System.Windows.Media.Imaging.BitmapEncoder enc = (fmt == "JPG")
                            ? (System.Windows.Media.Imaging.BitmapEncoder)new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 90 }
                            : new System.Windows.Media.Imaging.PngBitmapEncoder();
                        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(img));
                        using (var fs = System.IO.File.Create(outPath)) enc.Save(fs);
                    }
                    results.Add(outPath);
                }
                // Progress goes from 1/pages to 1.0 after each page is saved.
                if (progress != null) progress((i + 1.0) / pages);
            }
            return results.ToArray();
        }

        private static bool Exists(string dir, string baseName, string ext, int pages)
        {
            if (pages == 1) return System.IO.File.Exists(System.IO.Path.Combine(dir, baseName + ext));
            for (int i = 1; i <= pages; i++)
                if (System.IO.File.Exists(System.IO.Path.Combine(dir, baseName + "-" + i + ext))) return true;
            return false;
        }

        /// <summary>
        /// The image bytes are embedded unchanged under /DCTDecode with DeviceRGB, so the file must
        /// hold JPEG data.
        /// </summary>
        public static void ConvertImageToPdf(string imagePath, string pdfPath)
        {
            // reads its own bytes, so the image file is never locked and can be deleted at once
            byte[] jpg = System.IO.File.ReadAllBytes(imagePath);
            int w, h;
            using (var ms = new System.IO.MemoryStream(jpg))
            {
                // DelayCreation with no cache is enough here, because only the pixel size is read.
                var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(ms,
                    System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                    System.Windows.Media.Imaging.BitmapCacheOption.None).Frames[0];
                w = frame.PixelWidth;
                h = frame.PixelHeight;
            }

            // PDF points are 1/72 inch: a 96 dpi pixel is 0.75 pt
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // An 800 x 600 px image gives a page of 600 x 450 pt.
            string ws = (w * 0.75).ToString("0.##", inv);
            string hs = (h * 0.75).ToString("0.##", inv);

            // a content stream must draw the XObject or the page stays blank
            string content = "q " + ws + " 0 0 " + hs + " 0 0 cm /Im0 Do Q";

            // the PDF structure is ASCII text
            var ascii = System.Text.Encoding.ASCII;
            // Each entry records the byte position where the next object starts, for the xref
            // table.
            var offsets = new System.Collections.Generic.List<long>();
            using (var fs = System.IO.File.Create(pdfPath))
            {
                // Every structural string is written as ASCII; the image bytes are written raw,
                // between stream and endstream.
                Action<string> W = (string s) => { byte[] b = ascii.GetBytes(s); fs.Write(b, 0, b.Length); };
                W("%PDF-1.4\n");
                offsets.Add(fs.Position); W("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
                offsets.Add(fs.Position); W("2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n");
                offsets.Add(fs.Position); W("3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + ws + " " + hs + "] /Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R >>\nendobj\n");
                offsets.Add(fs.Position); W("4 0 obj\n<< /Type /XObject /Subtype /Image /Width " + w + " /Height " + h + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpg.Length + " >>\nstream\n"); fs.Write(jpg, 0, jpg.Length); W("\nendstream\nendobj\n");
                // As ASCII, the content string's character count equals its byte count, which
                // /Length requires.
                offsets.Add(fs.Position); W("5 0 obj\n<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream\nendobj\n");
                long xref = fs.Position;
                // The table lists 6 entries: free object 0, then objects 1 to 5 in the order their
                // offsets were recorded. Each entry is exactly 20 bytes.
                W("xref\n0 6\n0000000000 65535 f \n");
                foreach (var o in offsets) W(o.ToString("0000000000", inv) + " 00000 n \n");
                // startxref gives the byte offset of the xref keyword, which was captured before
                // the table was written.
                W("trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            }
        }
    }
}
