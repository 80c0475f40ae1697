/*
 * Captures a screen rectangle, scales it down to half size, and blurs it with three rounds of
 * horizontal and vertical box blur, which together approximate a Gaussian blur. It returns a
 * frozen WPF bitmap at the reduced size, or null for an empty rectangle or any failure.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace App.NativeInterop
{
    internal static class BackdropCapture
    {
        const int Shrink=2;

        public static BitmapSource CaptureBlurred(int left,int top,int width,int height,double radius)
        {
            try
            {
                if(width<=0||height<=0)return null;
                // Each side is halved and floored at 1, so a 1-pixel-wide region still gives a
                // usable buffer; a width of 301 becomes 150.
                int sw=Math.Max(1,width/Shrink),sh=Math.Max(1,height/Shrink);
                int stride=sw*4;
                var buf=new byte[stride*sh];
                using(var shot=new Bitmap(width,height,PixelFormat.Format32bppRgb))
                {
                    using(var small=new Bitmap(sw,sh,PixelFormat.Format32bppRgb))
                    {
                        using(var g=Graphics.FromImage(shot))g.CopyFromScreen(left,top,0,0,new System.Drawing.Size(width,height));
                        using(var g=Graphics.FromImage(small))
                        {
                            g.InterpolationMode=InterpolationMode.HighQualityBilinear;
                            g.PixelOffsetMode=PixelOffsetMode.HighQuality;
                            g.DrawImage(shot,new Rectangle(0,0,sw,sh),new Rectangle(0,0,width,height),GraphicsUnit.Pixel);
                        }
                        var data=small.LockBits(new Rectangle(0,0,sw,sh),ImageLockMode.ReadOnly,PixelFormat.Format32bppRgb);
                        try{for(int y=0;y<sh;y++)Marshal.Copy(IntPtr.Add(data.Scan0,y*data.Stride),buf,y*stride,stride);}
                        finally{small.UnlockBits(data);}
                    }
                }
                // The requested radius is in screen pixels, so it is scaled to the shrunk image; a
                // radius of 24 gives 24/2*0.95 = 11.4, rounded to 11, and the floor of 1 keeps
                // tiny radii effective.
                int r=Math.Max(1,(int)Math.Round(radius/Shrink*0.95));
                var tmp=new byte[buf.Length];
                // Each round blurs horizontally from buf into tmp, then vertically back into buf,
                // so the final result always ends up in buf.
                for(int pass=0;pass<3;pass++)
                {
                    BoxBlurPass(buf,tmp,sw,sh,r,true);
                    BoxBlurPass(tmp,buf,sw,sh,r,false);
                }
                // Sets the fourth byte of every pixel to 255 so the buffer holds opaque pixels
                // whatever the capture left there.
                for(int i=3;i<buf.Length;i+=4)buf[i]=255;
                var bmp=BitmapSource.Create(sw,sh,96,96,System.Windows.Media.PixelFormats.Bgr32,null,buf,stride);
                // Freezing makes the bitmap read-only and usable from threads other than the one
                // that created it.
                bmp.Freeze();
                return bmp;
            }
            catch(Exception ex){Logger.WriteLog("backdrop failed: "+ex.Message);return null;}
        }

        /// <summary>
        /// Moving-average blur along every row (horizontal) or column, using a running sum so each
        /// pixel costs constant time. Here lines is the length of one row or column and count is
        /// how many there are. Near the edges the window is clipped, and n tracks the real sample
        /// count, so with r=1 the first pixel averages samples 0..1 and the second averages 0..2.
        /// Only the three color bytes are blurred; the fourth byte is left untouched.
        /// </summary>
        static void BoxBlurPass(byte[] src,byte[] dst,int w,int h,int r,bool horizontal)
        {
            int lines=horizontal?w:h,count=horizontal?h:w;
            int elem=(horizontal?1:w)*4;
            for(int l=0;l<count;l++)
            {
                int lineStart=(horizontal?l*w:l)*4;
                for(int c=0;c<3;c++)
                {
                    int start=lineStart+c,sum=0,n=0;
                    // Primes the window with samples 0..r, clipped when the line is shorter than
                    // r+1.
                    for(int j=0;j<=r&&j<lines;j++){sum+=src[start+j*elem];n++;}
                    for(int j=0;j<lines;j++)
                    {
                        dst[start+j*elem]=(byte)(sum/n);
                        // After writing position j, the window slides: sample j+r+1 enters and
                        // sample j-r leaves, each only when it lies inside the line.
                        int add=j+r+1,sub=j-r;
                        if(add<lines){sum+=src[start+add*elem];n++;}
                        if(sub>=0){sum-=src[start+sub*elem];n--;}
                    }
                }
            }
        }
    }
}
