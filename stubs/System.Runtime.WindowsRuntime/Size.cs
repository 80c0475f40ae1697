// Compile-time stand-in: the projected Windows.Foundation.Size of System.Runtime.WindowsRuntime, with only the
// member PdfConverter reads. It is never copied beside the program; Windows loads the real assembly at run time.
namespace Windows.Foundation
{
    public struct Size
    {
        public double Width { get; set; }
    }
}
