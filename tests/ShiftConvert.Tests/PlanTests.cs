/*
 * Plans are built from bare files whose only content is "x", so the expected kind, targets and
 * tools follow from each file's extension and existence, and input that can't be planned gives
 * null.
 */
using System.IO;
using App.NativeInterop;
using Xunit;

namespace ShiftConvert.Tests
{
    public class PlanTests
    {
        readonly string dir = Media.NewFolder();

        string Touch(string name)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "x");
            return path;
        }

        [Fact]
        public void SinglePngIsNotOfferedItselfAndGetsEveryImageTool()
        {
            var plan = ConversionPlanner.PlanConversion(new[] { Touch("a.png") });
            Assert.Equal(MediaKind.Image, plan.Kind);
            // A lone PNG's own format is left out of its seven targets.
            Assert.Equal(new[] { "JPG", "WEBP", "AVIF", "TIFF", "PDF", "SVG", "BMP" }, plan.Targets);
            Assert.Equal(new[] { "compress", "crop", "bg", "upscale", "float" }, plan.Tools);
        }

        [Fact]
        public void GifGetsNoMp3()
        {
            var plan = ConversionPlanner.PlanConversion(new[] { Touch("a.gif") });
            Assert.Equal(new[] { "MP4", "MOV", "WEBM", "MKV" }, plan.Targets);
            Assert.Equal(new[] { "float" }, plan.Tools);
        }

        [Fact]
        public void SeveralFormatsKeepEveryTargetAndFewerTools()
        {
            var plan = ConversionPlanner.PlanConversion(new[] { Touch("a.png"), Touch("b.jpg") });
            // A PNG and a JPG together get eight targets, one more than a lone PNG, and SourceExt
            // turns into a count of files.
            Assert.Equal(8, plan.Targets.Length);
            Assert.Equal(new[] { "compress", "float" }, plan.Tools);
            Assert.Equal("2 files", plan.SourceExt);
        }

        [Fact]
        public void MixedKindsMissingOrUnknownFilesGiveNoPlan()
        {
            Assert.Null(ConversionPlanner.PlanConversion(new[] { Touch("a.png"), Touch("b.mp3") }));
            // gone.png is never written, so a missing file alone is enough for null.
            Assert.Null(ConversionPlanner.PlanConversion(new[] { Path.Combine(dir, "gone.png") }));
            Assert.Null(ConversionPlanner.PlanConversion(new[] { Touch("notes.txt") }));
            // An empty list of files also gives null rather than an empty plan.
            Assert.Null(ConversionPlanner.PlanConversion(new string[0]));
        }
    }
}
