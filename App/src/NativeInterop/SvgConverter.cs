namespace App.NativeInterop;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>SVG in through a headless Edge or Chrome, SVG out by tracing the pixels.</summary>
internal static class SvgConverter
{
    /// <summary>
    /// How many colours a traced image keeps at most. Flat artwork has fewer and keeps them all.
    /// </summary>
    const int PaletteSize = 16;

    /// <summary>Edge or Chrome: beside the program first, then their usual install folders.</summary>
    static string? FindBrowser()
    {
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string programsX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] candidates =
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "msedge.exe"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "chrome.exe"),
            Path.Combine(programsX86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(programs, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(programs, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(programsX86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(local, @"Google\Chrome\Application\chrome.exe")
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Opens the SVG in a headless browser and writes a PNG of the SVG's own size (its width and
    /// height, else its viewBox) on a transparent background.
    /// </summary>
    public static bool RenderToPng(string svg, string png, out string? error)
    {
        error = null;
        string? browserExe = FindBrowser();
        if (browserExe == null)
        {
            error = Localization.Translate("Для SVG нужен Edge или Chrome", "SVG needs Edge or Chrome installed");
            return false;
        }
        string profile = Path.Combine(Path.GetTempPath(), "shiftconvert-" + Guid.NewGuid().ToString("N"));
        try
        {
            using HeadlessBrowser browser = HeadlessBrowser.Launch(browserExe, profile);
            browser.Navigate(new Uri(svg).AbsoluteUri);
            var wait = System.Diagnostics.Stopwatch.StartNew();
            while (browser.Evaluate("document.readyState") as string != "complete" || browser.Evaluate("location.protocol") as string != "file:")
            {
                if (wait.ElapsedMilliseconds > 30000) throw new TimeoutException("the SVG did not load");
                System.Threading.Thread.Sleep(50);
            }
            // A missing or relative width or height is taken from the viewBox's proportions; with
            // neither, the size the browser laid out.
            string size = browser.Evaluate(@"(function(){var s=document.documentElement,b=s.viewBox&&s.viewBox.baseVal;
                function len(a){var v=s.getAttribute(a);return v&&!/%/.test(v)?s[a].baseVal.value:0;}
                var w=len('width'),h=len('height');
                if(b&&b.width>0&&b.height>0){if(!w&&!h){w=b.width;h=b.height;}else if(!w)w=h*b.width/b.height;else if(!h)h=w*b.height/b.width;}
                if(!w||!h){var r=s.getBoundingClientRect();w=w||r.width;h=h||r.height;}
                return Math.round(w)+','+Math.round(h);})()") as string ?? "";
            int[] wh = size.Split(',').Select(v => int.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            if (wh[0] <= 0 || wh[1] <= 0) throw new InvalidDataException("the SVG has no size: " + size);
            browser.SendCommand("Emulation.setDeviceMetricsOverride", new Dictionary<string, object> { { "width", wh[0] }, { "height", wh[1] }, { "deviceScaleFactor", 1 }, { "mobile", false } });
            browser.SendCommand("Emulation.setDefaultBackgroundColorOverride", new Dictionary<string, object> { { "color", new Dictionary<string, object> { { "r", 0 }, { "g", 0 }, { "b", 0 }, { "a", 0 } } } });
            var shot = browser.SendCommand("Page.captureScreenshot", new Dictionary<string, object>
            {
                { "format", "png" },
                { "captureBeyondViewport", true },
                { "clip", new Dictionary<string, object> { { "x", 0 }, { "y", 0 }, { "width", wh[0] }, { "height", wh[1] }, { "scale", 1 } } }
            });
            File.WriteAllBytes(png, Convert.FromBase64String((string)shot["data"]));
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLog("svg render failed: " + ex);
            error = Localization.Translate("Не удалось отрисовать SVG", "Couldn't render the SVG");
            return false;
        }
    }

    /// <summary>
    /// Traces a PNG into an SVG of the same size: the colours are reduced to a small palette and
    /// each palette colour becomes one path made of its pixel runs. Pixels under half opacity stay
    /// empty.
    /// </summary>
    public static bool TraceToSvg(string png, string svg, out string? error)
    {
        error = null;
        try
        {
            int w, h;
            int[] argb;
            using (var bmp = new Bitmap(png))
            {
                w = bmp.Width; h = bmp.Height;
                argb = new int[w * h];
                var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try { for (int y = 0; y < h; y++) Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), argb, y * w, w); }
                finally { bmp.UnlockBits(data); }
            }

            // Pixels are grouped by the top 4 bits of each channel; a group's colour is the mean of
            // its pixels, so a flat colour keeps its exact value.
            var sums = new Dictionary<int, long[]>();
            foreach (int c in argb)
            {
                if ((c >> 24 & 0xFF) < 128) continue;
                int key = Bucket(c);
                if (!sums.TryGetValue(key, out long[] s)) sums[key] = s = new long[4];
                s[0] += c >> 16 & 0xFF; s[1] += c >> 8 & 0xFF; s[2] += c & 0xFF; s[3]++;
            }
            int[][] palette = sums.Values.OrderByDescending(s => s[3]).Take(PaletteSize)
                .Select(s => new[] { (int)(s[0] / s[3]), (int)(s[1] / s[3]), (int)(s[2] / s[3]) }).ToArray();
            // Every group is drawn in the palette colour nearest to its mean.
            var nearest = sums.ToDictionary(p => p.Key, p => Nearest(palette, p.Value));

            int[] index = argb.Select(c => (c >> 24 & 0xFF) < 128 ? -1 : nearest[Bucket(c)]).ToArray();
            var paths = palette.Select(_ => new StringBuilder()).ToArray();
            for (int y = 0; y < h; y++)
                for (int x = 0, end; x < w; x = end)
                {
                    int colour = index[y * w + x];
                    for (end = x + 1; end < w && index[y * w + end] == colour; end++) { }
                    if (colour >= 0) paths[colour].Append('M').Append(x).Append(' ').Append(y).Append('h').Append(end - x).Append("v1h-").Append(end - x).Append('z');
                }

            var doc = new StringBuilder();
            doc.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"").Append(w).Append("\" height=\"").Append(h)
               .Append("\" viewBox=\"0 0 ").Append(w).Append(' ').Append(h).Append("\" shape-rendering=\"crispEdges\">\n");
            for (int i = 0; i < palette.Length; i++)
                doc.Append("<path fill=\"#").Append(palette[i][0].ToString("X2")).Append(palette[i][1].ToString("X2")).Append(palette[i][2].ToString("X2"))
                   .Append("\" d=\"").Append(paths[i]).Append("\"/>\n");
            doc.Append("</svg>\n");
            File.WriteAllText(svg, doc.ToString());
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLog("svg trace failed: " + ex);
            try { if (File.Exists(svg)) File.Delete(svg); } catch { }
            error = Localization.Translate("Не удалось обвести картинку", "Couldn't trace the image");
            return false;
        }
    }

    static int Bucket(int c) { return (c >> 20 & 0xF) << 8 | (c >> 12 & 0xF) << 4 | (c >> 4 & 0xF); }

    static int Nearest(int[][] palette, long[] s)
    {
        long r = s[0] / s[3], g = s[1] / s[3], b = s[2] / s[3];
        int best = 0; long bestDistance = long.MaxValue;
        for (int i = 0; i < palette.Length; i++)
        {
            long d = (palette[i][0] - r) * (palette[i][0] - r) + (palette[i][1] - g) * (palette[i][1] - g) + (palette[i][2] - b) * (palette[i][2] - b);
            if (d < bestDistance) { bestDistance = d; best = i; }
        }
        return best;
    }
}
