/*
 * Each test makes a small source with ffmpeg in a fresh folder, converts it, and checks with
 * ffprobe where the output lands, its codec and its size. The last test feeds junk bytes straight
 * to MediaConverter.ConvertFile to check the failure path.
 */
using System.IO;
using App.NativeInterop;
using Xunit;

namespace ShiftConvert.Tests
{
    public class ConversionTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test writes into its own folder.
        /// </summary>
        readonly string dir = Media.NewFolder();

        [Fact]
        public void PictureBecomesWebpAndJpgBesideIt()
        {
            string png = Media.Make(dir, "photo.png", "-f lavfi -i testsrc2=s=64x48 -frames:v 1");
            Assert.Equal(Path.Combine(dir, "photo.webp"), Media.Convert(png, "WEBP"));
            Assert.Equal("webp,video,64,48", Media.Probe(Path.Combine(dir, "photo.webp")));
            Assert.Equal("mjpeg,video,64,48", Media.Probe(Media.Convert(png, "JPG")));
        }

        [Fact]
        public void SoundBecomesMp3()
        {
            string wav = Media.Make(dir, "tone.wav", "-f lavfi -i sine=frequency=440:duration=1");
            Assert.Equal("mp3,audio", Media.Probe(Media.Convert(wav, "MP3")));
        }

        [Fact]
        public void VideoBecomesGif()
        {
            string mp4 = Media.Make(dir, "clip.mp4", "-f lavfi -i testsrc2=s=80x60:d=1 -pix_fmt yuv420p");
            // The 80x60 clip is expected back at 480x360, so the GIF's size comes from the
            // conversion, not from the source.
            Assert.Equal("gif,video,480,360", Media.Probe(Media.Convert(mp4, "GIF")));
        }

        [Fact]
        public void TakenNameGetsANumber()
        {
            string png = Media.Make(dir, "photo.png", "-f lavfi -i testsrc2=s=64x48 -frames:v 1");
            File.WriteAllText(Path.Combine(dir, "photo.jpg"), "taken");
            // photo.jpg is already taken, so the output gets " 2" before its extension, and the
            // old file keeps its text.
            Assert.Equal(Path.Combine(dir, "photo 2.jpg"), Media.Convert(png, "JPG"));
            Assert.Equal("taken", File.ReadAllText(Path.Combine(dir, "photo.jpg")));
        }

        [Fact]
        public void CorruptInputGivesFfmpegsReasonAndNoFile()
        {
            string bad = Path.Combine(dir, "broken.png");
            File.WriteAllBytes(bad, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });
            var made = MediaConverter.ConvertFile(bad, MediaKind.Image, "WEBP", null, out var error);
            Assert.Null(made);
            Assert.False(string.IsNullOrEmpty(error));
            Assert.NotEqual("ffmpeg failed", error);
            Assert.False(File.Exists(Path.Combine(dir, "broken.webp")));
        }
    }
}
