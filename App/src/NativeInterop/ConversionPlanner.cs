/*
 * Decides what a set of dropped files can become and builds the ffmpeg arguments for each target.
 * PlanConversion checks that every file exists and has a known extension of one shared MediaKind.
 * It then reduces the extensions to normalised source formats, drops targets that would repeat the
 * source, picks the pipeline steps from the kind and the sources, and packs everything into a
 * ScanResult. GetFfmpegArgs and GetFormatArgs turn a chosen target into an argument string.
 * PluralForm and FormatFileSize produce localised labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace App.NativeInterop
{
    // Which inputs/outputs exist and the ffmpeg arguments for every conversion.
    internal static class ConversionPlanner
    {
        // source extensions we can read, with their data kind
        private static readonly Dictionary<string, MediaKind> Inputs =
            new Dictionary<string, MediaKind>(StringComparer.OrdinalIgnoreCase)
            {
                { "jpg", MediaKind.Image }, { "jpeg", MediaKind.Image }, { "png", MediaKind.Image },
                { "webp", MediaKind.Image }, { "bmp", MediaKind.Image }, { "tif", MediaKind.Image },
                { "tiff", MediaKind.Image }, { "avif", MediaKind.Image }, { "svg", MediaKind.Image },
                { "ico", MediaKind.Image },
                { "mp3", MediaKind.Audio }, { "wav", MediaKind.Audio }, { "flac", MediaKind.Audio },
                { "m4a", MediaKind.Audio }, { "ogg", MediaKind.Audio }, { "aiff", MediaKind.Audio },
                { "aif", MediaKind.Audio }, { "wma", MediaKind.Audio }, { "opus", MediaKind.Audio },
                { "aac", MediaKind.Audio },
                { "mp4", MediaKind.Video }, { "mov", MediaKind.Video }, { "mkv", MediaKind.Video },
                { "webm", MediaKind.Video }, { "avi", MediaKind.Video }, { "wmv", MediaKind.Video },
                { "m4v", MediaKind.Video }, { "gif", MediaKind.Video },
                { "pdf", MediaKind.Pdf }
            };

        // target ids per kind, in menu order
        private static readonly Dictionary<MediaKind, string[]> Outputs =
            new Dictionary<MediaKind, string[]>
            {
                { MediaKind.Image, new[] { "JPG", "PNG", "WEBP", "AVIF", "TIFF", "PDF", "SVG", "BMP" } },
                { MediaKind.Pdf,   new[] { "JPG", "PNG" } },
                { MediaKind.Audio, new[] { "MP3", "WAV", "FLAC", "M4A", "OGG", "AIFF" } },
                { MediaKind.Video, new[] { "MP4", "MOV", "WEBM", "MKV", "GIF", "MP3" } },
            };

        /// <summary>
        /// The lookup ignores case and strips the leading dot, so "a.JPG" gives Image. A path with
        /// no extension, or an unknown one, returns false.
        /// </summary>
        public static bool TryGetMediaKind(string path, out MediaKind kind)
        {
            return Inputs.TryGetValue(Path.GetExtension(path).TrimStart('.'), out kind);
        }

        // original extension, normalised: JPEG -> JPG, TIF -> TIFF, AIF -> AIFF
        public static string GetNormalizedExtension(string path)
        {
            // For example, "photo.jpeg" gives "JPG". A file with no extension gives an empty
            // string.
            string e = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
            if (e == "JPEG") return "JPG";
            if (e == "TIF") return "TIFF";
            if (e == "AIF") return "AIFF";
            return e;
        }

        // null when the set is empty, mixes kinds, or holds a missing or unsupported file
        public static ScanResult PlanConversion(string[] files)
        {
            // A null or empty array returns null, the same as a rejected set.
            if (files == null || files.Length == 0) return null;

            // This starting value is only a placeholder: the first file always overwrites it
            // through the first flag.
            MediaKind kind = MediaKind.Image;
            bool first = true;
            long total = 0;
            foreach (string f in files)
            {
                MediaKind k;
                // One missing file, one unknown extension, or one file of a different kind rejects
                // the whole set.
                if (!File.Exists(f) || !TryGetMediaKind(f, out k)) return null;
                if (first) { kind = k; first = false; }
                else if (k != kind) return null;
                // A size that cannot be read is skipped, so TotalBytes can undercount but never
                // blocks the plan.
                try { total += new FileInfo(f).Length; } catch { }
            }

            // distinct original formats of the set
            string[] sources = files.Select(GetNormalizedExtension).Distinct().ToArray();

            // The source format is removed only when the set has a single format: an all-PNG set
            // loses PNG, but a JPG+PNG set keeps every target. A set made only of GIFs also loses
            // MP3.
            string[] targets = Outputs[kind].Where(t => t != (sources.Length == 1 ? sources[0] : null)
                && !(sources.Length == 1 && sources[0] == "GIF" && t == "MP3")).ToArray();

            // The file count matters to Tools, which offers per-image steps only for a single
            // file.
            string[] tools = Tools(kind, sources, files.Length);

            // SourceExt is the one shared format. For a mixed set it is a count label such as "3"
            // plus the localised noun.
            return new ScanResult
            {
                Files = files,
                Kind = kind,
                Targets = targets,
                TotalBytes = total,
                Tools = tools,
                SourceExt = sources.Length == 1 ? sources[0] : (files.Length + " " + Localization.FileNoun(files.Length))
            };
        }

        // relevant pipeline steps for a set
        private static string[] Tools(MediaKind kind, string[] sources, int count)
        {
            // Audio sets always get compress and float, whatever the sources are.
            if (kind == MediaKind.Audio)
                return new[] { "compress", "float" };
            if (kind == MediaKind.Video)
            {
                // One GIF anywhere in a video set drops compress and mute.
                bool gifSet = sources.Contains("GIF");
                return gifSet
                    ? new[] { "float" }
                    : new[] { "compress", "mute", "float" };
            }
            if (kind != MediaKind.Image)
                return new[] { "float" };
            if (sources.Contains("SVG"))                 // vector, scales clean: nothing to repair
                return new[] { "float" };

            // Compress is offered only when every source is JPG, PNG or WEBP.
            bool raster = sources.All(s => s == "JPG" || s == "PNG" || s == "WEBP");
            if (count > 1)
                return raster ? new[] { "compress", "float" } : new[] { "float" };
            var full = new List<string>(raster
                ? new[] { "compress", "crop", "bg", "float" }
                : new[] { "crop", "bg", "float" });
            // The last step is inserted just before float. A single PNG with the engine present
            // ends up as compress, crop, bg, enhance, float.
            full.Insert(full.IndexOf("float"), ImageEnhancer.FindEngineExe() != null ? "enhance" : "upscale");
            return full.ToArray();
        }

        // ffmpeg arguments that produce one image of this format; `filters` is an
        // extra filter chain applied before the format's own filters
        public static string GetFfmpegArgs(string target, string filters)
        {
            // The extra chain is joined with a comma so both run inside one -vf. For JPG, filters
            // "scale=800:-1" gives -vf "scale=800:-1,format=rgba,...".
            string prefix = string.IsNullOrEmpty(filters) ? "" : filters + ",";
            // JPG and BMP build their own -vf, so the extra chain is merged into it rather than
            // passed as a second -vf.
            switch (target)
            {
                case "JPG":
                    return "-frames:v 1 -update 1 -vf \"" + prefix + "format=rgba,negate,premultiply=inplace=1,negate,format=rgb24\" -q:v 2";
                case "BMP": // no alpha: flatten before dropping it, same rule as JPG
                    return "-frames:v 1 -update 1 -vf \"" + prefix + "format=rgba,negate,premultiply=inplace=1,negate,format=bgr24\"";
            }
            // The other image formats have no -vf of their own, so filters gets its own -vf.
            return GetFormatArgs(MediaKind.Image, target) + (prefix.Length > 0 ? " -vf \"" + filters + "\"" : "");
        }

        // Russian plural: 1 -> one, 2..4 -> few, else many (11..14 always many)
        public static string PluralForm(int n, string one, string few, string many)
        {
            // Worked cases: 1, 21 and 101 give one; 22 gives few; 11, 12 and 111 give many,
            // because the n100 test runs first.
            int n100 = n % 100;
            int n10 = n % 10;
            if (n100 >= 11 && n100 <= 14) return many;
            if (n10 == 1) return one;
            if (n10 >= 2 && n10 <= 4) return few;
            return many;
        }

        /// <summary>
        /// 0 bytes shows as "1 KB" because of the Max; 3000 bytes gives 3 KB; 150 MiB gives "150
        /// MB"; 2 GiB gives "2.0 GB". The decimal separator follows Localization.Culture.
        /// </summary>
        public static string FormatFileSize(long bytes)
        {
            CultureInfo ci = Localization.Culture;
            double mb = bytes / 1048576.0;
            if (mb >= 1024)
                return (mb / 1024).ToString("0.0", ci) + Localization.Translate(" ГБ", " GB");
            if (mb >= 100)
                return Math.Round(mb).ToString("0", ci) + Localization.Translate(" МБ", " MB");
            if (mb >= 1)
                return mb.ToString("0.0", ci) + Localization.Translate(" МБ", " MB");
            return Math.Max(1L, (long)Math.Round(bytes / 1024.0)).ToString(ci) + Localization.Translate(" КБ", " KB");
        }

        // ffmpeg arguments per target format
        public static string GetFormatArgs(MediaKind kind, string target)
        {
            // Image targets write exactly one frame; audio targets use -vn, which drops any video
            // stream.
            switch (target)
            {
                case "JPG":
                    // The negate, premultiply, negate sequence maps each colour c at alpha a to
                    // c·a + (1 − a), which composites it onto white. A fully transparent pixel
                    // therefore becomes white before the alpha is discarded.
                    return "-frames:v 1 -update 1 -vf \"format=rgba,negate,premultiply=inplace=1,negate,format=rgb24\" -q:v 2";
                case "BMP": return "-frames:v 1 -update 1 -vf \"format=rgba,negate,premultiply=inplace=1,negate,format=bgr24\"";
                case "PNG": return "-frames:v 1 -update 1";
                case "WEBP": return "-frames:v 1 -update 1 -c:v libwebp -quality 88";
                case "AVIF": return "-frames:v 1 -update 1 -c:v libaom-av1 -still-picture 1 -crf 26 -cpu-used 6";
                case "TIFF": return "-frames:v 1 -update 1 -c:v tiff -compression_algo deflate";
                case "MP3": return "-vn -c:a libmp3lame -q:a 2";
                case "WAV": return "-vn -c:a pcm_s16le";
                case "FLAC": return "-vn -c:a flac";
                case "M4A": return "-vn -c:a aac -b:a 192k";
                case "OGG": return "-vn -c:a libvorbis -q:a 5";
                case "AIFF": return "-vn -c:a pcm_s16be";
                case "MP4": // h264 needs even dimensions
                    // The scale rounds each side down to even, so 641x361 becomes 640x360. Only
                    // MP4 gets +faststart.
                    return "-c:v libx264 -crf 21 -preset medium -pix_fmt yuv420p -vf \"scale=trunc(iw/2)*2:trunc(ih/2)*2\" -c:a aac -b:a 192k -movflags +faststart";
                case "MOV":
                    return "-c:v libx264 -crf 21 -preset medium -pix_fmt yuv420p -vf \"scale=trunc(iw/2)*2:trunc(ih/2)*2\" -c:a aac -b:a 192k";
                case "MKV":
                    return "-c:v libx264 -crf 21 -preset medium -pix_fmt yuv420p -vf \"scale=trunc(iw/2)*2:trunc(ih/2)*2\" -c:a aac -b:a 192k";
                case "WEBM":
                    return "-c:v libvpx-vp9 -crf 32 -b:v 0 -row-mt 1 -cpu-used 4 -c:a libopus -b:a 128k";
                case "GIF":
                    // The split sends one copy to palettegen and one to paletteuse, so the palette
                    // is built from the same 12 fps, 480-px-wide frames it is applied to.
                    return "-an -vf \"fps=12,scale=480:-1:flags=lanczos,split[a][b];[a]palettegen[p];[b][p]paletteuse\"";
            }
            // Any target not handled above throws, with a localised message.
            throw new ArgumentException(Localization.Translate("Неизвестный формат: ", "Unknown format: ") + target);
        }
    }

    /// <summary>
    /// Holds the plan that PlanConversion produces. Targets follow the menu order of Outputs; Tools
    /// is an ordered list of step ids.
    /// </summary>
    internal sealed class ScanResult
    {
        public string[] Files;
        public MediaKind Kind;
        public string[] Targets;
        public string SourceExt;
        public string[] Tools;
        public long TotalBytes;
    }
}
