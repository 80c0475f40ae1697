/*
 * Turns one input file into one or more output files, choosing a route by input kind and target
 * format. PDF input is handed to PdfConverter, and SVG input is first rendered to a temporary PNG.
 * SVG output is traced from a temporary PNG made by ffmpeg, PDF output goes through a temporary
 * JPG, and everything else is a single ffmpeg run. RunFfmpeg launches ffmpeg for each step. It
 * reads the input duration from stderr and progress from stdout, and reports byte counts through
 * the per-thread BytesSink.
 */
namespace App.NativeInterop;

using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Converts files by running ffmpeg and parsing its progress output.</summary>
internal static class MediaConverter
{
    /// <summary>
    /// Each thread sets its own sink. RunFfmpeg copies it into a local before starting ffmpeg,
    /// because the output handlers run on other threads, where this thread's value is not visible.
    /// </summary>
    [ThreadStatic]
    public static Action<long>? BytesSink;

    /// <summary>Ищет ffmpeg.exe рядом с программой, в C:\ffmpeg\bin и в PATH.</summary>
    public static string? FindFfmpeg()
    {
        // Checked in this order on every call: next to the program, the fixed C:\ffmpeg\bin
        // folder, then each PATH entry. Entries that make Path.Combine throw are skipped, and null
        // means nothing was found.
        string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
        if (File.Exists(beside)) return beside;
        if (File.Exists("C:\\ffmpeg\\bin\\ffmpeg.exe")) return "C:\\ffmpeg\\bin\\ffmpeg.exe";
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        {
            try { string candidate = Path.Combine(dir.Trim(), "ffmpeg.exe"); if (File.Exists(candidate)) return candidate; } catch { }
        }
        return null;
    }

    /// <summary>Имя на выходе рядом с исходным файлом; занятое имя получает номер.</summary>
    public static string BuildUniquePath(string source, string format)
    {
        string folder = Path.GetDirectoryName(source);
        string stem = Path.GetFileNameWithoutExtension(source);
        string suffix = "." + format.ToLowerInvariant();
        string name = Path.Combine(folder, stem + suffix);
        // Example: clip.mov to mp4 gives clip.mp4, then clip 2.mp4, clip 3.mp4 while those names
        // exist. When the target has the input's own extension, the first name is the input
        // itself, so photo.png to PNG becomes photo 2.png.
        int number = 2;
        while (File.Exists(name)) { name = Path.Combine(folder, stem + " " + number + suffix); number++; }
        return name;
    }

    /// <summary>Превращает один файл; возвращает пути результатов или null при ошибке.</summary>
    public static string[] ConvertFile(string input, MediaKind kind, string to, Action<double>? progress, out string? error)
    {
        // Success returns the output paths and leaves error null. Failure returns null with error
        // set, either by a helper or from the caught exception's message.
        error = null;
        try
        {
            // PDF input skips the unique-name logic; PdfConverter decides the output files and may
            // return several.
            if (kind == MediaKind.Pdf) { Logger.WriteLog("pdf render " + input + " -> " + to); return PdfConverter.ConvertPdfToImages(input, to, progress); }
            string output = BuildUniquePath(input, to);
            if (ConversionPlanner.GetNormalizedExtension(input) == "SVG")
            {
                // Temporary files carry a GUID so parallel conversions do not collide. Each is
                // deleted in a finally block, even when a step returns early.
                string rasterized = Path.Combine(Path.GetTempPath(), "shiftconvert-" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    if (!SvgConverter.RenderToPng(input, rasterized, out error)) return null;
                    // Rendering counts as 60% of an SVG conversion. The ffmpeg steps after it get
                    // no progress callback, so 0.6 is the last value this branch reports.
                    if (progress != null) progress(0.6);
                    if (to == "PNG") File.Copy(rasterized, output);
                    else if (to == "PDF")
                    {
                        // The rendered PNG is turned into a JPG first, as in the PDF branch below,
                        // so its transparency is flattened before it becomes a PDF page.
                        string flattened = rasterized + ".jpg";
                        try
                        {
                            if (!RunFfmpeg(rasterized, flattened, ConversionPlanner.GetFormatArgs(kind, "JPG"), null, out error)) return null;
                            PdfConverter.ConvertImageToPdf(flattened, output);
                        }
                        finally { try { File.Delete(flattened); } catch { } }
                    }
                    else if (!RunFfmpeg(rasterized, output, ConversionPlanner.GetFormatArgs(kind, to), null, out error)) return null;
                }
                finally { try { File.Delete(rasterized); } catch { } }
                Logger.WriteLog("done " + output);
                return new[] { output };
            }
            if (to == "SVG")
            {
                string raster = Path.Combine(Path.GetTempPath(), "shiftconvert-" + Guid.NewGuid().ToString("N") + ".png");
                try
                {
                    // The frame is scaled so its longer side is at most 1200 pixels and the other
                    // side follows the aspect ratio, so 3000×2000 becomes 1200×800. It is also
                    // converted to RGBA so transparency is kept in the PNG.
                    if (!RunFfmpeg(input, raster, "-frames:v 1 -update 1 -vf \"scale='if(gt(iw,ih),min(1200,iw),-1)':'if(gt(iw,ih),-1,min(1200,ih))':flags=lanczos,format=rgba\"", null, out error)) return null;
                    // Rasterizing counts as 30%; TraceToSvg reports nothing further here.
                    if (progress != null) progress(0.3);
                    if (!SvgConverter.TraceToSvg(raster, output, out error)) return null;
                }
                finally { try { File.Delete(raster); } catch { } }
                Logger.WriteLog("done " + output);
                return new[] { output };
            }
            if (to == "PDF")
            {
                string flattened = Path.Combine(Path.GetTempPath(), "shiftconvert-" + Guid.NewGuid().ToString("N") + ".jpg");
                try
                {
                    // PDF-страница не хранит альфу: прозрачный фон PNG иначе становится чёрным
                    if (!RunFfmpeg(input, flattened, ConversionPlanner.GetFormatArgs(kind, "JPG"), progress, out error)) return null;
                    PdfConverter.ConvertImageToPdf(flattened, output);
                }
                finally { try { File.Delete(flattened); } catch { } }
            }
            else if (!RunFfmpeg(input, output, ConversionPlanner.GetFormatArgs(kind, to), progress, out error)) return null;
            Logger.WriteLog("done " + output);
            return new[] { output };
        }
        catch (Exception e)
        {
            // An exception may arrive wrapped in AggregateException. The inner message is shown to
            // the user, while the full outer exception is logged.
            Exception cause = e is System.AggregateException && e.InnerException != null ? e.InnerException : e;
            Logger.WriteLog("convert failed: " + e);
            error = cause.Message;
            return null;
        }
    }

    /// <summary>ffmpeg по стандартным потокам: -progress -nostats</summary>
    public static bool RunFfmpeg(string input, string output, string flags, Action<double>? progress, out string? error)
    {
        error = null;
        // ffmpeg is looked up again on every run, so a missing tool is reported per step.
        string tool = MediaConverter.FindFfmpeg();
        if (tool == null)
        {
            error = Localization.Translate("Не найден ffmpeg", "ffmpeg not found");
            return false;
        }
        Action<long>? sink = MediaConverter.BytesSink;
        // -n makes ffmpeg refuse to overwrite an existing output, and -nostdin keeps it from
        // reading input from the console. -progress pipe:1 with -nostats sends key=value progress
        // lines to stdout instead of status lines to stderr.
        string arguments = "-hide_banner -nostdin -n -i \"" + input + "\" " + flags + " -progress pipe:1 -nostats \"" + output + "\"";
        Logger.WriteLog("ffmpeg " + arguments);
        ProcessStartInfo info = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        double duration = 0; string lastErr = ""; Regex durRe = new Regex(@"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
        using (Process p = new Process { StartInfo = info })
        {
            // Only the first Duration match sets duration: "Duration: 00:01:30.50" gives 0*3600 +
            // 1*60 + 30.5 = 90.5 seconds. Every non-blank stderr line replaces lastErr, so it ends
            // up holding the last message ffmpeg printed.
            p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (string.IsNullOrWhiteSpace(e.Data)) return; lastErr = e.Data.Trim(); if (duration <= 0) { Match m = durRe.Match(e.Data); if (m.Success) duration = int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60 + double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture); } };
            // total_size lines go only to the byte sink. Both out_time keys are read as
            // microseconds: out_time_us=45250000 with a duration of 90.5 s gives 45.25 / 90.5 =
            // 0.5, clamped to 0..1. Without a known duration no progress is reported.
            p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data == null) return; if (sink != null && e.Data.StartsWith("total_size=")) { long done; if (long.TryParse(e.Data.Substring(11), out done) && done > 0) sink(done); return; } if (duration <= 0 || progress == null) return; if (e.Data.StartsWith("out_time_us=") || e.Data.StartsWith("out_time_ms=")) { long now; if (long.TryParse(e.Data.Substring(12), out now) && now > 0) progress(Math.Max(0, Math.Min(1, now / 1000000.0 / duration))); } };
            p.Start();
            // Both streams are read asynchronously so neither pipe can fill and stall ffmpeg while
            // WaitForExit blocks.
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();
            p.WaitForExit();
            // A zero exit code is not enough; a missing or empty output also counts as failure.
            // Any partial output is deleted, so a later run can reuse the name despite -n.
            if (p.ExitCode != 0 || !File.Exists(output) || new FileInfo(output).Length == 0)
            {
                Logger.WriteLog("ffmpeg exit " + p.ExitCode + ": " + lastErr);
                try { if (File.Exists(output)) File.Delete(output); } catch { }
                error = lastErr.Length > 0 ? lastErr : Localization.Translate("ffmpeg завершился с ошибкой", "ffmpeg failed");
                return false;
            }
        }
        return true;
    }
}
