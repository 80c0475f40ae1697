using System;
using System.Diagnostics;
using System.IO;
using App.NativeInterop;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShiftConvert.Tests
{
    /// <summary>
    /// Puts Debian's ffmpeg beside the test assembly as ffmpeg.exe, where MediaConverter looks
    /// first, and a chrome.exe that starts Debian's chromium with --no-sandbox (needed as root).
    /// Test media are made by ffmpeg in a fresh folder.
    /// </summary>
    public static class Media
    {
        static readonly string Beside = AppDomain.CurrentDomain.BaseDirectory;

        static Media()
        {
            Run("ln", "-sf /usr/bin/ffmpeg \"" + Path.Combine(Beside, "ffmpeg.exe") + "\"");
            string chrome = Path.Combine(Beside, "chrome.exe");
            File.WriteAllText(chrome, "#!/bin/sh\nexec chromium --no-sandbox --disable-dev-shm-usage --disable-background-networking --disable-component-update --disable-sync \"$@\"\n");
            Run("chmod", "+x \"" + chrome + "\"");
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "shiftconvert-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Makes a file with ffmpeg from lavfi sources, e.g. "-f lavfi -i testsrc2=s=64x48 -frames:v 1".</summary>
        public static string Make(string dir, string name, string args)
        {
            string path = Path.Combine(dir, name);
            Run("ffmpeg", "-hide_banner -loglevel error -y " + args + " \"" + path + "\"");
            return path;
        }

        /// <summary>Plans the file and converts it to target as the ring's drop does; the one file made.</summary>
        public static string Convert(string file, string target)
        {
            var plan = ConversionPlanner.PlanConversion(new[] { file });
            Assert.Contains(target, plan.Targets);
            var made = MediaConverter.ConvertFile(file, plan.Kind, target, null, out var error);
            Assert.True(made != null, error);
            return Assert.Single(made);
        }

        /// <summary>One line per stream: codec_type,codec_name[,width,height].</summary>
        public static string Probe(string file)
        {
            return Run("ffprobe", "-v error -show_entries stream=codec_type,codec_name,width,height -of csv=p=0 \"" + file + "\"").Trim();
        }

        static string Run(string tool, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(tool + " " + args + " failed: " + p.ExitCode);
                return output;
            }
        }
    }
}
