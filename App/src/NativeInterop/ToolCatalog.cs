/*
 * Holds each tool's metadata (label, font glyph, path geometry) and runs the file operations
 * themselves, each through an ffmpeg call in MediaConverter.RunFfmpeg. An operation writes next to
 * its input under a non-clashing name from BuildOutputPath. It returns the new path, or null with
 * a message in err. Exceptions are logged through Fail and turned into that same null-plus-message
 * result. Progress callbacks are passed straight to ffmpeg's runner, and crop and frame preview
 * pass none.
 */
using System;

namespace App.NativeInterop {
    static class ToolCatalog {
        /// <summary>
        /// Unknown tool ids come back unchanged as their own label.
        /// </summary>
        public static string GetToolLabel(string tool) {
            switch (tool) {
                case "compress": return Localization.Translate("Сжать", "Compress");
                case "crop": return Localization.Translate("Обрезать", "Crop");
                case "bg": return Localization.Translate("Фон", "Add BG");
                case "mute": return Localization.Translate("Без звука", "Mute");
                case "enhance": return Localization.Translate("Улучшить", "Enhance");
                case "upscale": return Localization.Translate("Увеличить", "Upscale");
                case "copy": return Localization.Translate("Копия", "Copy");
                case "path": return Localization.Translate("Путь", "Copy path");
                case "float": return Localization.Translate("Закрепить", "Float");
                default: return tool;
            }
        }
        /// <summary>
        /// Returns null for tools with no glyph here, including "enhance" and "path", so callers
        /// must fall back to GetIconPath.
        /// </summary>
        public static string GetIconGlyph(string tool) { switch (tool) { case "compress": return "\uE73F"; case "upscale": return "\uE740"; case "crop": return "\uE7A8"; case "bg": return "\uEB9F"; case "mute": return "\uE74F"; case "float": return "\uE718";
                                                          case "copy": return "\uE8C8"; default: return null; } }
        /// <summary>
        /// Returns path-markup geometry for the tool's icon. Unknown ids get a single horizontal
        /// line.
        /// </summary>
        public static string GetIconPath(string tool) {
            switch (tool) {
                case "compress": return "M4,4 L9,9 M9,5 V9 H5 M20,20 L15,15 M15,19 V15 H19"; // collapse arrows
                case "crop": return "M7,3 V17 H21 M3,7 H17 V21"; // crop corners
                case "bg": return "M6,3 H18 A3,3 0 0 1 21,6 V18 A3,3 0 0 1 18,21 H6 A3,3 0 0 1 3,18 V6 A3,3 0 0 1 6,3 Z M9,9 H15 V15 H9 Z"; // picture in a frame
                case "mute": return "M4,9.5 H7.5 L12,6 V18 L7.5,14.5 H4 Z M16,9.5 L21,14.5 M21,9.5 L16,14.5"; // speaker with a cross
                case "upscale": return "M4,10 V4 H10 M20,14 V20 H14 M4,4 L10,10 M20,20 L14,14"; // diagonals outwards
                case "enhance": return "M10,3 L11.8,8.2 L17,10 L11.8,11.8 L10,17 L8.2,11.8 L3,10 L8.2,8.2 Z M18,14 L18.9,16.1 L21,17 L18.9,17.9 L18,20 L17.1,17.9 L15,17 L17.1,16.1 Z"; // sparkles
                case "copy": return "M9,11 A2,2 0 0 1 11,9 H18 A2,2 0 0 1 20,11 V19 A2,2 0 0 1 18,21 H11 A2,2 0 0 1 9,19 Z M15,5.5 V5 A2,2 0 0 0 13,3 H6 A2,2 0 0 0 4,5 V13 A2,2 0 0 0 6,15 H6.5"; // two overlapping pages
                case "path": return "M4,6 A2,2 0 0 1 6,4 H9.5 L12,7 H18 A2,2 0 0 1 20,9 V18 A2,2 0 0 1 18,20 H6 A2,2 0 0 1 4,18 Z"; // folder
                case "float": return "M9,4 H15 L14.2,10 L17,14 H7 L9.8,10 Z M12,14 V20.5"; // pushpin
                default: return "M4,12 H20";
            }
        }

        /// <summary>
        /// Appends the suffix after a space and counts up from 2 on clashes. Example: "photo.jpg"
        /// with "compressed" gives "photo compressed.jpg", then "photo compressed 2.jpg", then "…
        /// 3.jpg".
        /// </summary>
        public static string BuildOutputPath(string source, string suffix, string extension) {
            string dir = System.IO.Path.GetDirectoryName(source);
            string stem = System.IO.Path.GetFileNameWithoutExtension(source) + " " + suffix;
            string path = System.IO.Path.Combine(dir, stem + extension);
            int i = 2;
            while (System.IO.File.Exists(path)) { path = System.IO.Path.Combine(dir, stem + " " + i + extension); ++i; }
            return path;
        }

        /// <summary>
        /// Logs the full exception but puts only its message in err. It returns null so callers can
        /// write `return Fail(...)`.
        /// </summary>
        static string Fail(Exception ex, out string err) {
            Logger.WriteLog("tool failed: " + ex);
            err = ex.Message;
            return null;
        }

        /// <summary>
        /// Video and audio are chosen by kind; images by their normalized extension, so JPG and
        /// WEBP keep their format and every other image becomes PNG.
        /// </summary>
        public static string CompressFile(string input, MediaKind kind, System.Action<double> progress, out string err) {
            err = null;
            try {
                string fmt = ConversionPlanner.GetNormalizedExtension(input);
                string ext;
                string vf;
                // The scale filter rounds both dimensions down to even numbers, which yuv420p
                // H.264 needs: 1921×1081 becomes 1920×1080.
                if (kind == MediaKind.Video) { ext = ".mp4"; vf = "-c:v libx264 -crf 28 -preset medium -pix_fmt yuv420p -vf \"scale=trunc(iw/2)*2:trunc(ih/2)*2\" -c:a aac -b:a 128k -movflags +faststart"; }
                else if (kind == MediaKind.Audio) { ext = ".mp3"; vf = "-vn -c:a libmp3lame -q:a 6"; }
                else if (fmt == "JPG") { ext = ".jpg"; vf = "-frames:v 1 -update 1 -q:v 7"; }
                else if (fmt == "WEBP") { ext = ".webp"; vf = "-frames:v 1 -update 1 -c:v libwebp -quality 68"; }
                else { ext = ".png"; vf = "-frames:v 1 -update 1 -vf \"split[a][b];[a]palettegen=reserve_transparent=1[p];[b][p]paletteuse=dither=sierra2_4a\""; }
                string output = BuildOutputPath(input, Localization.Translate("сжато", "compressed"), ext);
                if (!MediaConverter.RunFfmpeg(input, output, vf, progress, out err)) return null;
                // An output no smaller than the input is deleted and reported as an error, so the
                // caller never gets a useless copy.
                if (new System.IO.FileInfo(output).Length >= new System.IO.FileInfo(input).Length) {
                    System.IO.File.Delete(output);
                    err = Localization.Translate("Файл уже хорошо сжат — меньше не стало", "Already well compressed — no gain");
                    return null;
                }
                Logger.WriteLog("compressed " + output);
                return output;
            } catch (Exception ex) {
                return Fail(ex, out err);
            }
        }

        /// <summary>
        /// Checks beside the executable first, then a vendor folder one level up, and returns the
        /// first that exists as a full path. Null means the spline fallback is used.
        /// </summary>
        static string FindNnediWeights() {
            string b = System.AppDomain.CurrentDomain.BaseDirectory;
            string[] weight = new[] { System.IO.Path.Combine(b, "nnedi3_weights.bin"), System.IO.Path.Combine(b, @"..\vendor\nnedi\nnedi3_weights.bin") };
            foreach (string w in weight) { if (System.IO.File.Exists(w)) return System.IO.Path.GetFullPath(w); }
            return null;
        }
        public static string UpscaleFile(string input, System.Action<double> progress, out string err) {
            err = null;
            try {
                // The output keeps the input's normalized format, lower-cased as the extension.
                string fmt = ConversionPlanner.GetNormalizedExtension(input), output = BuildOutputPath(input, Localization.Translate("увеличено", "upscaled"), "." + fmt.ToLowerInvariant());
                bool jpg = fmt == "JPG";
                // JPG input is deblocked first and converted to planar RGB; other formats keep
                // alpha through gbrap.
                string vf = jpg ? "spp=4:5,format=gbrp," : "format=gbrap,";
                string weights = FindNnediWeights();
                if (weights != null) {
                    // Rewrites the path for ffmpeg's filter syntax: forward slashes, escaped
                    // colons and single quotes. Example: C:\w.bin becomes 'C\:/w.bin'.
                    string w = "'" + weights.Replace('\\', '/').Replace(":", @"\:") + "'";
                    // Doubles height by line duplication, then lets nnedi rebuild the new lines.
                    // Transposing clockwise, repeating, then transposing back doubles the width
                    // the same way and restores orientation.
                    string one = "scale=iw:ih*2:flags=neighbor,nnedi=weights=" + w + ":field=t:nns=n64:qual=fast";
                    vf += one + ",transpose=1," + one + ",transpose=2";
                } else {
                    vf += "scale=iw*2:ih*2:flags=spline+accurate_rnd";
                }
                // Applied in both branches, to sharpen the enlarged image.
                vf += ",cas=0.5";
                return MediaConverter.RunFfmpeg(input, output, ConversionPlanner.GetFfmpegArgs(fmt, vf), progress, out err) ? output : null;
            } catch (Exception ex) {
                return Fail(ex, out err);
            }
        }

        public static string RemoveAudio(string input, System.Action<double> progress, out string err) {
            err = null;
            try {
                string output = BuildOutputPath(input, Localization.Translate("без звука", "muted"), System.IO.Path.GetExtension(input).ToLowerInvariant());
                // Maps only the video streams and copies them without re-encoding, dropping audio.
                // The original extension is kept.
                return MediaConverter.RunFfmpeg(input, output, "-map 0:v -c:v copy -an", progress, out err) ? output : null;
            } catch (Exception ex) {
                return Fail(ex, out err);
            }
        }
        /// <summary>
        /// Crop values are in source pixels: width, height, then top-left x and y, in ffmpeg's crop
        /// order. The frame is converted to RGBA first.
        /// </summary>
        public static string CropFile(string input, int px0, int py0, int pw, int ph, out string err) {
            err = null;
            try {
                string fmt = ConversionPlanner.GetNormalizedExtension(input);
                string output = BuildOutputPath(input, Localization.Translate("обрезано", "cropped"), "." + fmt.ToLowerInvariant());
                string vf = "format=rgba,crop=" + pw + ":" + ph + ":" + px0 + ":" + py0;
                return MediaConverter.RunFfmpeg(input, output, ConversionPlanner.GetFfmpegArgs(fmt, vf), null, out err) ? output : null;
            } catch (Exception ex) {
                return Fail(ex, out err);
            }
        }

        public static System.Windows.Media.Imaging.BitmapSource LoadFramePreview(string source, out string err) {
            err = null;
            // A GUID-named temp file keeps concurrent previews from colliding.
            string png = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "shiftconvert-" + System.Guid.NewGuid().ToString("N") + ".png");
            try {
                if (!MediaConverter.RunFfmpeg(source, png, "-frames:v 1 -update 1 -compression_level 1", null, out err)) return null;
                System.Windows.Media.Imaging.BitmapImage bmp = new System.Windows.Media.Imaging.BitmapImage();
                using (System.IO.FileStream io = System.IO.File.OpenRead(png)) {
                    bmp.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the file can be closed
                    // here and deleted in finally.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = io;
                    bmp.EndInit();
                }
                // Freezing lets the bitmap be used from threads other than the one that loaded it.
                bmp.Freeze();
                return bmp;
            } catch (Exception ex) {
                Fail(ex, out err);
                return null;
            } finally {
                // Runs on success and failure alike; a failed delete is ignored.
                try { System.IO.File.Delete(png); } catch { }
            }
        }

        public static void SavePng(System.Windows.Media.Imaging.BitmapSource image, string path) {
            System.Windows.Media.Imaging.PngBitmapEncoder encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
            // File.Create replaces any existing file at the path.
            using (System.IO.FileStream io = System.IO.File.Create(path)) encoder.Save(io);
        }
    }
}
