using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.NativeInterop
{
    internal static class ThumbnailProvider
    {
        /// <summary>
        /// A picture the program reads, decoded through ffmpeg and scaled down, never up, so its
        /// longer side is at most maxSide. Anything else, or a failed decode, gives null.
        /// </summary>
        public static BitmapSource GetThumbnail(string path,int maxSide)
        {
            MediaKind kind;
            if(!ConversionPlanner.TryGetMediaKind(path,out kind)||kind!=MediaKind.Image)return null;
            try
            {
                string err;
                BitmapSource full=ToolCatalog.LoadFramePreview(path,out err);
                if(full==null)return null;
                double k=(double)maxSide/Math.Max(full.PixelWidth,full.PixelHeight);
                if(k>=1)return full;
                var small=new TransformedBitmap(full,new ScaleTransform(k,k));
                small.Freeze();
                return small;
            }
            catch(Exception ex){Logger.WriteLog("thumbnail failed: "+ex.Message);return null;}
        }
    }
}
