/*
 * Renders one SVG drawing to PNG and JPG, checks the viewBox size fallback, and traces an
 * ffmpeg-made two-colour PNG with a transparent corner back into SVG.
 */
using System.Drawing;
using System.IO;
using App.NativeInterop;
using Xunit;

namespace ShiftConvert.Tests
{
    public class SvgTests
    {
        readonly string dir = Media.NewFolder();

        string Drawing()
        {
            string svg = Path.Combine(dir, "badge.svg");
            File.WriteAllText(svg, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"900\" height=\"700\"><rect x=\"100\" y=\"100\" width=\"300\" height=\"200\" fill=\"#0171E3\"/></svg>");
            return svg;
        }

        [Fact]
        public void SvgBecomesPngOfItsOwnSizeOnATransparentGround()
        {
            using (var png = new Bitmap(Media.Convert(Drawing(), "PNG")))
            {
                Assert.Equal(new Size(900, 700), png.Size);
                // (250,200) is inside the rect (x 100..400, y 100..300); (600,500) is outside it,
                // where the transparent background shows.
                Assert.Equal(Color.FromArgb(255, 0x01, 0x71, 0xE3), png.GetPixel(250, 200));
                Assert.Equal(0, png.GetPixel(600, 500).A);
            }
        }

        [Fact]
        public void SvgBecomesJpg()
        {
            Assert.Equal("mjpeg,video,900,700", Media.Probe(Media.Convert(Drawing(), "JPG")));
        }

        [Fact]
        public void ViewBoxGivesTheSizeWhenWidthAndHeightAreMissing()
        {
            string svg = Path.Combine(dir, "box.svg");
            File.WriteAllText(svg, "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 40 30\"><circle cx=\"20\" cy=\"15\" r=\"10\" fill=\"red\"/></svg>");
            // With no width or height, RenderToPng's script takes 40x30 straight from the viewBox.
            Assert.Equal("png,video,40,30", Media.Probe(Media.Convert(svg, "PNG")));
        }

        [Fact]
        public void PngIsTracedIntoAnSvgOfItsColours()
        {
            string png = Media.Make(dir, "flag.png", "-f lavfi -i \"color=s=60x40,format=rgba,geq=r='if(gte(Y,20),0x00,0xD5)':g='if(gte(Y,20),0x57,0x2B)':b='if(gte(Y,20),0xB7,0x1E)':a='if(lt(X,10)*lt(Y,10),0,255)'\" -frames:v 1");
            string svg = File.ReadAllText(Media.Convert(png, "SVG"));
            Assert.Contains("width=\"60\" height=\"40\"", svg);
            Assert.Contains("fill=\"#D52B1E\"", svg);
            Assert.Contains("fill=\"#0057B7\"", svg);
            // Splitting on "<path" yields one more piece than there are paths, so there are
            // exactly two: one per colour, none for the transparent corner.
            Assert.Equal(2, svg.Split(new[] { "<path" }, System.StringSplitOptions.None).Length - 1);
            // Row 0 opens with ten transparent pixels, which are left empty, then one red run from
            // x=10 to the edge, 50 wide, drawn as a one-pixel-high box.
            Assert.Contains("M10 0h50v1h-50z", svg);
        }
    }
}
