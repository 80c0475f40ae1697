/*
 * Each tool runs on an ffmpeg-made source and writes a new file beside it. The tests check the
 * name, size or streams, and for compress, the refusal when nothing would be saved.
 */
using System.IO;
using App.NativeInterop;
using Xunit;

namespace ShiftConvert.Tests
{
    public class ToolTests
    {
        readonly string dir = Media.NewFolder();

        [Fact]
        public void CompressWritesASmallerCopy()
        {
            string png = Media.Make(dir, "shot.png", "-f lavfi -i testsrc2=s=320x240 -frames:v 1");
            string made = ToolCatalog.CompressFile(png, MediaKind.Image, null, out var error);
            Assert.True(made != null, error);
            // The copy keeps the source's extension and adds " compressed" to its name.
            Assert.Equal(Path.Combine(dir, "shot compressed.png"), made);
            Assert.True(new FileInfo(made).Length < new FileInfo(png).Length);
        }

        [Fact]
        public void CompressWithNoGainIsRefusedAndLeavesNothing()
        {
            // A flat grey 16x16 JPEG at -q:v 31, ffmpeg's coarsest JPEG quality, leaves nothing to
            // gain, so CompressFile returns null with that message and no copy is left behind.
            string jpg = Media.Make(dir, "tiny.jpg", "-f lavfi -i color=c=gray:s=16x16 -frames:v 1 -q:v 31");
            Assert.Null(ToolCatalog.CompressFile(jpg, MediaKind.Image, null, out var error));
            Assert.Equal("Already well compressed — no gain", error);
            Assert.False(File.Exists(Path.Combine(dir, "tiny compressed.jpg")));
        }

        [Fact]
        public void CropCutsTheGivenRectangle()
        {
            string png = Media.Make(dir, "shot.png", "-f lavfi -i testsrc2=s=320x240 -frames:v 1");
            // 10 and 20 place the rectangle and 100 by 50 sizes it, as the 100x50 result shows.
            string made = ToolCatalog.CropFile(png, 10, 20, 100, 50, out var error);
            Assert.True(made != null, error);
            Assert.Equal("png,video,100,50", Media.Probe(made));
        }

        [Fact]
        public void UpscaleDoublesTheSize()
        {
            string png = Media.Make(dir, "shot.png", "-f lavfi -i testsrc2=s=64x48 -frames:v 1");
            string made = ToolCatalog.UpscaleFile(png, null, out var error);
            Assert.True(made != null, error);
            Assert.Equal("png,video,128,96", Media.Probe(made));
        }

        [Fact]
        public void MuteLeavesNoAudioStream()
        {
            // -shortest cuts the clip to its shorter input. The probe first confirms that an audio
            // stream exists, so the check after RemoveAudio means something.
            string mp4 = Media.Make(dir, "clip.mp4", "-f lavfi -i testsrc2=s=80x60:d=1 -f lavfi -i sine=duration=1 -shortest -pix_fmt yuv420p");
            Assert.Contains("audio", Media.Probe(mp4));
            string made = ToolCatalog.RemoveAudio(mp4, null, out var error);
            Assert.True(made != null, error);
            Assert.Equal("h264,video,80,60", Media.Probe(made));
        }
    }
}
