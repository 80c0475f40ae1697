using System;
using System.Windows.Media;
using Microsoft.Win32;

namespace App.NativeInterop
{
    /// <summary>The colours and font every window draws with.</summary>
    internal sealed class ThemePalette
    {
        /// <summary>0 follows the saved choice, 1 forces light, 2 forces dark.</summary>
        public static int Force;
        /// <summary>A hex colour that, when set, replaces the light palette's Stroke.</summary>
        public static string LightStroke;
        public static readonly FontFamily Font=new FontFamily("Gilroy, Segoe UI");

        public bool Dark;
        public Brush Text,Muted,Soft,Surface,Glass,Stroke,Accent,OnAccent,Green,Red,Paper,Fold;
        public Color Shadow,DividerOpaque;
        public double ShadowOpacity,GlassOpacity;

        static Brush B(string hex)
        {
            var b=(Brush)new BrushConverter().ConvertFromString(hex);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// The saved Theme is 2 dark, 1 light, 0 auto; auto follows Windows' app theme, where an
        /// AppsUseLightTheme of 0 means dark.
        /// </summary>
        public static ThemePalette CurrentTheme()
        {
            int mode=Force!=0?Force:RegistrySettings.ReadSetting("Theme",2);
            if(mode==0)
            {
                try
                {
                    using(var key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                        mode=key!=null&&key.GetValue("AppsUseLightTheme") is int light&&light!=0?1:2;
                }
                catch{mode=2;}
            }
            return Create(mode!=1);
        }

        public static ThemePalette Create(bool dark)
        {
            if(dark)return new ThemePalette
            {
                Dark=true,Text=B("#FFFFFF"),Muted=B("#969EA6"),Soft=B("#14FFFFFF"),Surface=B("#1A1D21"),
                Glass=B("#B82A2E34"),Stroke=B("#24FFFFFF"),Accent=B("#0171E3"),OnAccent=B("#FFFFFF"),
                Green=B("#2FD573"),Red=B("#FF453A"),Paper=B("#2A2E34"),Fold=B("#3C4148"),
                Shadow=Colors.Black,DividerOpaque=Color.FromRgb(0x2E,0x32,0x38),ShadowOpacity=0.45,GlassOpacity=0.78
            };
            return new ThemePalette
            {
                Dark=false,Text=B("#16181D"),Muted=B("#6B737C"),Soft=B("#0F000000"),Surface=B("#FFFFFF"),
                Glass=B("#C8FFFFFF"),Stroke=B(string.IsNullOrEmpty(LightStroke)?"#1F000000":LightStroke),Accent=B("#0171E3"),OnAccent=B("#FFFFFF"),
                Green=B("#22B35E"),Red=B("#E5372C"),Paper=B("#FFFFFF"),Fold=B("#D5D9DF"),
                Shadow=Color.FromRgb(0x30,0x38,0x44),DividerOpaque=Color.FromRgb(0xE4,0xE6,0xEA),ShadowOpacity=0.18,GlassOpacity=0.82
            };
        }

        static readonly Brush[] KindBrushes={B("#0B84FE"),B("#FF9F0A"),B("#BF5AF2"),B("#FF453A")};

        /// <summary>One colour per MediaKind (image, audio, video, PDF).</summary>
        public static Brush BrushFor(MediaKind kind)=>KindBrushes[(int)kind];
    }
}
