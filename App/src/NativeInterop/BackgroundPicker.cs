/*
 * Defines a borderless, topmost, draggable dialog base with a themed rounded card, a title header
 * and a close button, and a subclass that places a screenshot on a decorative backdrop. The
 * backdrop can be a gradient swatch, a custom hex color, or a chosen picture, with sliders for
 * padding, corner radius and shadow and a selector for aspect ratio. Every control writes into
 * shared selection state (swatch, custom, bgPic) and calls Refresh, which rebuilds the preview
 * through BuildScene. Save builds the same scene through RenderExport, passes the bitmap to the
 * caller's callback, and then closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace App.NativeInterop
{
    /// <summary>
    /// Subclasses put their controls into body; the theme is read once in the constructor and used
    /// for every color after that.
    /// </summary>
    internal abstract class ThemedDialog:Window
    {
        protected readonly ThemePalette theme;
        protected readonly StackPanel body;
        readonly Border card;

        protected ThemedDialog(string title)
        {
            theme=ThemePalette.CurrentTheme();
            Title=title;
            WindowStyle=WindowStyle.None;
            AllowsTransparency=true;
            Background=Brushes.Transparent;
            ResizeMode=ResizeMode.NoResize;
            Topmost=true;
            ShowInTaskbar=true;
            SizeToContent=SizeToContent.WidthAndHeight;
            WindowStartupLocation=WindowStartupLocation.CenterScreen;
            FontFamily=ThemePalette.Font;

            var closeText=WidgetFactory.CreateIconText(WidgetFactory.GClose,10,theme.Text);
            var close=new Border{Width=30,Height=30,CornerRadius=new CornerRadius(15),Background=theme.Soft,Child=closeText,Cursor=Cursors.Hand,HorizontalAlignment=HorizontalAlignment.Right};
            // Marking the press handled keeps it from bubbling to the header, whose DragMove would
            // otherwise take the mouse before the button-up that closes the window.
            close.MouseLeftButtonDown+=(s,e)=>e.Handled=true;
            close.MouseLeftButtonUp+=(s,e)=>Close();
            var head=new Grid{Background=Brushes.Transparent,Margin=new Thickness(0,0,0,16)};
            head.Children.Add(new BaselineTextBlock{Text=title,FontSize=18,FontWeight=FontWeights.SemiBold,Foreground=theme.Text,VerticalAlignment=VerticalAlignment.Center});
            head.Children.Add(close);
            // DragMove throws when the left button is no longer down, so exceptions are ignored
            // here.
            head.MouseLeftButtonDown+=(s,e)=>{try{DragMove();}catch{}};

            body=new StackPanel();
            var content=new StackPanel();
            content.Children.Add(head);
            content.Children.Add(body);
            card=new Border
            {
                CornerRadius=new CornerRadius(24),
                Background=theme.Surface,
                BorderBrush=theme.Stroke,
                BorderThickness=new Thickness(1),
                Padding=new Thickness(20,18,20,20),
                Margin=new Thickness(28),
                Child=content,
                Effect=new DropShadowEffect{Color=theme.Shadow,BlurRadius=30,ShadowDepth=10,Direction=270,Opacity=theme.ShadowOpacity}
            };
            // The card's 28-unit margin leaves transparent space around it for the drop shadow to
            // draw into.
            Content=card;
            KeyDown+=(s,e)=>{if(e.Key==Key.Escape)Close();};
        }

        /// <summary>
        /// Lays out the card at its natural size, paints an opaque backing (black in dark theme,
        /// light grey otherwise) under a snapshot of it, and renders at 192 DPI so the bitmap has
        /// twice the layout size; a 400x300 card gives 800x600 pixels.
        /// </summary>
        public BitmapSource RenderToBitmap()
        {
            card.Measure(new System.Windows.Size(double.PositiveInfinity,double.PositiveInfinity));
            var size=card.DesiredSize;
            card.Arrange(new Rect(size));
            card.UpdateLayout();
            var visual=new DrawingVisual();
            using(var c=visual.RenderOpen())
            {
                c.DrawRectangle(new SolidColorBrush(theme.Dark?System.Windows.Media.Colors.Black:System.Windows.Media.Color.FromRgb(243,244,246)),null,new Rect(size));
                c.DrawRectangle(new VisualBrush(card){Stretch=Stretch.None},null,new Rect(size));
            }
            var bmp=new RenderTargetBitmap((int)(size.Width*2),(int)(size.Height*2),192,192,PixelFormats.Pbgra32);
            bmp.Render(visual);
            return bmp;
        }
    }

internal sealed class BackgroundPicker:ThemedDialog
{
    /// <summary>
    /// MaxW and MaxH bound the on-screen preview only, while MaxSide caps the longest side of the
    /// exported image.
    /// </summary>
    private const double MaxW=560,MaxH=330,MaxSide=6000;
    private const double DefPad=0.35,DefRadius=0.25,DefShadow=0.55;
    private static readonly string[][] Swatches=new[]
    {
        new[]{"#0171E3","#7B61FF"},
        new[]{"#FF7A45","#FF4D8D"},
        new[]{"#2FD573","#0171E3"},
        new[]{"#7B61FF","#FF4D8D"},
        new[]{"#FFD66B","#FF7A45"},
        new[]{"#16181D","#3A4048"}
    };
    /// <summary>
    /// Custom and Pic are the two slots after the preset swatches, 6 and 7 with six presets; rings
    /// has exactly Swatches.Length+2 entries to hold them.
    /// </summary>
    private static readonly int Custom=Swatches.Length,Pic=Swatches.Length+1;
    readonly BitmapSource bmp;
    readonly int iw,ih;
    readonly Viewbox view;
    readonly Border[] rings;
    readonly Ellipse picDot;
    readonly TextBlock picIcon;
    BitmapSource bgPic;
    readonly Ellipse customDot;
    readonly TextBlock customPlus;
    readonly TextBox hex;
    Color custom;
    /// <summary>
    /// syncing is raised while code writes hex.Text, so the TextChanged handler does not parse the
    /// value back.
    /// </summary>
    bool hasCustom,syncing;
    /// <summary>
    /// Parallel to FormatLabels; 0 means no forced ratio, and the others are width divided by
    /// height.
    /// </summary>
    static readonly double[] FormatValues=new[]{0.0,1.0,16.0/9.0,0.8};
    readonly ValueSlider padS,radiusS,shadowS;
    readonly SegmentedSelector format;
    /// <summary>
    /// Index of the current backdrop, shared by Refresh for highlighting and by Paint for the fill.
    /// </summary>
    int swatch;

    static string[] FormatLabels{get{return new[]{Localization.Translate("Авто","Auto"),"1:1","16:9","4:5"};}}

    FrameworkElement Field(string label,ValueSlider slider,double right)
    {
        var stack=new StackPanel{Margin=new Thickness(0,0,right,0)};
        stack.Children.Add(WidgetFactory.CreateLabel(label,theme));
        slider.Margin=new Thickness(0,4,0,0);
        stack.Children.Add(slider);
        return stack;
    }

    public void ApplyCustomColor(Color color)
    {
        custom=color;hasCustom=true;swatch=Custom;
        customDot.Fill=new SolidColorBrush(color);customPlus.Visibility=Visibility.Collapsed;
        // The text is written as six uppercase hex digits without '#', inside the syncing guard.
        syncing=true;hex.Text=color.R.ToString("X2")+color.G.ToString("X2")+color.B.ToString("X2");syncing=false;
        Refresh();
    }

    /// <summary>
    /// Accepts an optional leading '#' and expands 3-digit shorthand, so "#f80" becomes "ff8800".
    /// Any other length or non-hex text is ignored and leaves the previous color and selection in
    /// place.
    /// </summary>
    void ReadHex()
    {
        string h=hex.Text.Trim().TrimStart('#');
        if(h.Length==3)h=""+h[0]+h[0]+h[1]+h[1]+h[2]+h[2];
        int v;if(h.Length!=6||!int.TryParse(h,System.Globalization.NumberStyles.HexNumber,null,out v))return;
        // Shifting and casting to byte keeps only the low 8 bits of each step, giving red, green
        // and blue.
        custom=System.Windows.Media.Color.FromRgb((byte)(v>>16),(byte)(v>>8),(byte)v);
        hasCustom=true;swatch=Custom;
        customDot.Fill=new SolidColorBrush(custom);customPlus.Visibility=Visibility.Collapsed;
        Refresh();
    }

    /// <summary>
    /// The Windows Forms color dialog needs an IWin32Window owner, so this window's handle is
    /// wrapped to make the dialog modal to it; the dialog starts from the current custom color and
    /// changes nothing on cancel.
    /// </summary>
    void OpenPicker()
    {
        var d=new System.Windows.Forms.ColorDialog{FullOpen=true,AnyColor=true,Color=System.Drawing.Color.FromArgb(custom.R,custom.G,custom.B)};
        using(d)
        {
            var raw=new WindowOwner();
            raw.SetHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            if(d.ShowDialog(raw)==System.Windows.Forms.DialogResult.OK)
                ApplyCustomColor(System.Windows.Media.Color.FromRgb(d.Color.R,d.Color.G,d.Color.B));
        }
    }

    sealed class WindowOwner:System.Windows.Forms.IWin32Window
    {
        IntPtr handle;
        public IntPtr Handle{get{return handle;}}
        public void SetHandle(IntPtr h){handle=h;}
    }

    /// <summary>
    /// Stores the picture, selects the picture slot, and shows the picture inside the slot's dot in
    /// place of its icon.
    /// </summary>
    public void SetPicture(BitmapSource picture)
    {
        bgPic=picture;swatch=Pic;
        picDot.Fill=new ImageBrush(picture){Stretch=Stretch.UniformToFill};
        picIcon.Visibility=Visibility.Collapsed;
        Refresh();
    }

    void PickFile()
    {
        var d=new Microsoft.Win32.OpenFileDialog
        {
            Title=Localization.Translate("Картинка для фона","Background image"),
            Filter=Localization.Translate("Картинки","Images")+"|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.tif;*.tiff;*.avif"
        };
        if(d.ShowDialog(this)!=true)return;
        var pic=ThumbnailProvider.GetThumbnail(d.FileName,4000);
        // A null thumbnail leaves the current backdrop unchanged.
        if(pic!=null)SetPicture(pic);
    }

    /// <summary>
    /// The picture slot is used only once a picture has been loaded; the custom slot paints a flat
    /// color, and presets paint a diagonal gradient from top-left to bottom-right.
    /// </summary>
    Brush Paint(int index)
    {
        if(index==Pic&&bgPic!=null)
            return new ImageBrush(bgPic){Stretch=Stretch.UniformToFill};
        if(index==Custom)
            return new SolidColorBrush(custom);
        string[] colors=Swatches[index];
        var a=(Color)ColorConverter.ConvertFromString(colors[0]);
        if(colors.Length==1)return new SolidColorBrush(a);
        return new LinearGradientBrush(a,(Color)ColorConverter.ConvertFromString(colors[1]),new Point(0,0),new Point(1,1));
    }

    void Reset()
    {
        // Only the selection, sliders and ratio are reset; a loaded custom color or picture stays
        // available in its slot.
        swatch=0;padS.SetValue(DefPad);radiusS.SetValue(DefRadius);shadowS.SetValue(DefShadow);format.SetSelected(0,false);
        Refresh();
    }

    void Refresh()
    {
        // The selected slot gets an accent ring, and all other slots get a transparent one.
        for(int i=0;i<rings.Length;i++)
            rings[i].BorderBrush=i==swatch?theme.Accent:Brushes.Transparent;
        double w,h;
        // The scene is built at full image size and the Viewbox scales it down to fit the preview;
        // the computed size is not needed here.
        view.Child=BuildScene(out w,out h);
    }

    FrameworkElement BuildScene(out double w,out double h)
    {
        double longSide=Math.Max(iw,ih),shortSide=Math.Min(iw,ih);
        // Padding is proportional to the longer side: a 1000x500 image with the slider at 0.35
        // gives round(0.35*0.25*1000) = 88, so the board is 1176x676.
        double pad=Math.Round(padS.GetValue()*DefRadius*longSide);
        w=iw+2*pad;h=ih+2*pad;
        double target=FormatValues[format.Selected];
        if(target>0)
        {
            // The short dimension is grown to reach the ratio: for 16:9, 1176/676 is about 1.74,
            // less than 1.78, so the width becomes round(676*16/9) = 1202, while 1:1 makes the
            // height 1176.
            if(w/h<target)w=Math.Round(h*target);else h=Math.Round(w/target);
        }
        var board=new Grid{Width=w,Height=h,Background=Paint(swatch)};
        var shot=new Border
        {
            Width=iw,Height=ih,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,
            CornerRadius=new CornerRadius(radiusS.GetValue()*0.12*shortSide),
            Background=new ImageBrush(bmp){Stretch=Stretch.Fill}
        };
        double shadow=shadowS.GetValue();
        // Shadow values at or below 0.01 add no effect; at 0.55 on a 1000-pixel long side the blur
        // is 65.7, the depth 13.75 and the opacity 0.275.
        if(shadow>0.01)shot.Effect=new DropShadowEffect{Color=System.Windows.Media.Colors.Black,BlurRadius=longSide*0.09*(0.4+0.6*shadow),ShadowDepth=(longSide*0.025*shadow),Direction=270,Opacity=0.5*shadow};
        board.Children.Add(shot);
        return board;
    }

    public BitmapSource RenderExport()
    {
        double w,h;
        var board=BuildScene(out w,out h);
        // k only ever shrinks: an 8000x4000 scene gives k = 0.75 and a 6000x3000 export, and
        // smaller scenes keep k = 1.
        double k=Math.Min(1.0,MaxSide/Math.Max(w,h));
        // A LayoutTransform, unlike a RenderTransform, also shrinks the measured size, so the
        // board fits the pixel rectangle laid out below.
        board.LayoutTransform=new ScaleTransform(k,k);
        var canvas=new Border{Child=board};
        int pw=(int)Math.Round(w*k),ph=(int)Math.Round(h*k);
        canvas.Measure(new System.Windows.Size(pw,ph));
        canvas.Arrange(new Rect(0,0,pw,ph));
        canvas.UpdateLayout();
        // At 96 DPI one layout unit maps to one pixel, so the bitmap matches pw by ph.
        var rtb=new RenderTargetBitmap(pw,ph,96,96,PixelFormats.Pbgra32);
        rtb.Render(canvas);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// Lets the caller preselect a backdrop index and a ratio index before the dialog is shown.
    /// </summary>
    public void SetSelection(int index,int ratio)
    {
        swatch=index;
        format.SetSelected(ratio,false);
        Refresh();
    }

/// <summary>
/// Builds the preview, then a row of slots (presets, picture, custom color, hex field), then the
/// sliders with the ratio selector and the footer buttons. The picture slot comes before the custom
/// slot on screen, while their indices in rings run the other way.
/// </summary>
public BackgroundPicker(BitmapSource bmp,Action<BitmapSource> save):base(Localization.Translate("Background","Background"))
    {
        this.bmp=bmp;
        iw=bmp.PixelWidth;ih=bmp.PixelHeight;

        view=new Viewbox{Stretch=Stretch.Uniform,StretchDirection=StretchDirection.DownOnly,MaxWidth=MaxW,MaxHeight=MaxH};
        rings=new Border[Swatches.Length+2];
        var row=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal};
        for(int i=0;i<Swatches.Length;i++)
        {
            var colors=Swatches[i];
            var brush=colors.Length==1
                ?(Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[0]))
                :new LinearGradientBrush((Color)ColorConverter.ConvertFromString(colors[0]),(Color)ColorConverter.ConvertFromString(colors[1]),new Point(0,0),new Point(1,1));
            var ring=new Border{Width=40,Height=40,CornerRadius=new CornerRadius(20),Background=brush};
            // Copies the loop variable so each handler captures its own index.
            var index=i;
            ring.MouseLeftButtonDown+=(s,e)=>{swatch=index;Refresh();};
            rings[i]=new Border{Margin=new Thickness(0,0,10,0),BorderBrush=Brushes.Transparent,BorderThickness=new Thickness(2.5),CornerRadius=new CornerRadius(22),Padding=new Thickness(2),Child=ring};
            row.Children.Add(rings[i]);
        }

        picDot=new Ellipse{Width=36,Height=36,Margin=new Thickness(2),Stroke=theme.Stroke,StrokeThickness=0.8,Fill=new SolidColorBrush(theme.DividerOpaque)};
        picIcon=WidgetFactory.CreateIconText("\uE8B9",14,theme.Accent);
        var pickFile=new Border{Child=new Grid{Children={picDot,picIcon}}};
        pickFile.MouseLeftButtonDown+=(s,e)=>
        {
            // Once a picture exists, a click on the unselected slot just reselects it; otherwise
            // the click opens the file dialog.
            if(bgPic!=null&&swatch!=Pic){swatch=Pic;Refresh();return;}
            PickFile();
        };
        rings[Pic]=new Border{Margin=new Thickness(0,0,10,0),BorderBrush=Brushes.Transparent,BorderThickness=new Thickness(2.5),CornerRadius=new CornerRadius(22),Padding=new Thickness(2),Child=pickFile};
        row.Children.Add(rings[Pic]);

        customDot=new Ellipse{Width=36,Height=36,Margin=new Thickness(2),Stroke=theme.Stroke,StrokeThickness=0.8,Fill=new SolidColorBrush(theme.DividerOpaque)};
        customPlus=WidgetFactory.CreateIconText(WidgetFactory.GAdd,14,theme.Accent);
        var pick=new Border{Child=new Grid{Children={customDot,customPlus}}};
        pick.MouseLeftButtonDown+=(s,e)=>
        {
            // Same two-step behavior for the custom color: reselect if one exists and is not
            // active, otherwise open the color dialog.
            if(hasCustom&&swatch!=Custom){swatch=Custom;Refresh();return;}
            OpenPicker();
        };
        rings[Custom]=new Border{Margin=new Thickness(0,0,10,0),BorderBrush=Brushes.Transparent,BorderThickness=new Thickness(2.5),CornerRadius=new CornerRadius(22),Padding=new Thickness(2),Child=pick};
        row.Children.Add(rings[Custom]);

        hex=new TextBox
        {
            MaxLength=7,Width=double.NaN,Margin=new Thickness(8,2,2,2),BorderThickness=new Thickness(0),
            Background=Brushes.Transparent,Foreground=theme.Text,CaretBrush=theme.Accent,
            FontFamily=ThemePalette.Font,FontSize=13,VerticalContentAlignment=VerticalAlignment.Center
        };
        var hexText=WidgetFactory.CreateLabel("#",theme);
        hexText.Margin=new Thickness(10,0,0,0);
        var hexBox=new Border{Child=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Children={hexText,hex}}};
        var hexField=new Border
        {
            Child=hexBox,
            Width=104,Height=36,Margin=new Thickness(0,0,10,0),Padding=new Thickness(2),
            BorderBrush=Brushes.Transparent,BorderThickness=new Thickness(0.8),CornerRadius=new CornerRadius(22)
        };
        row.Children.Add(hexField);
        hex.TextChanged+=(s,e)=>{if(!syncing)ReadHex();};
        // Selecting all on focus lets a typed value replace the old hex code at once.
        hex.GotKeyboardFocus+=(s,e)=>hex.SelectAll();

        var style=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,Margin=new Thickness(0,16,0,0)};
        padS=new ValueSlider(70,DefPad,theme){Margin=new Thickness(0,0,10,0)};
        radiusS=new ValueSlider(70,DefRadius,theme){Margin=new Thickness(0,0,10,0)};
        shadowS=new ValueSlider(70,DefShadow,theme){Margin=new Thickness(0,0,10,0)};
        format=new SegmentedSelector(FormatLabels,0,theme);
        padS.AddValueChangedHandler(v=>Refresh());
        radiusS.AddValueChangedHandler(v=>Refresh());
        shadowS.AddValueChangedHandler(v=>Refresh());
        format.AddChangedHandler(i=>Refresh());
        style.Children.Add(Field(Localization.Translate("Padding","Padding"),padS,10));
        style.Children.Add(Field(Localization.Translate("Radius","Radius"),radiusS,10));
        style.Children.Add(Field(Localization.Translate("Shadow","Shadow"),shadowS,10));
        var ratio=new StackPanel();
        ratio.Children.Add(WidgetFactory.CreateLabel(Localization.Translate("Ratio","Ratio"),theme));
        format.Margin=new Thickness(0,4,0,0);
        ratio.Children.Add(format);
        style.Children.Add(ratio);

        // The callback receives the full-resolution export before the dialog closes.
        var saveButton=WidgetFactory.CreateButton(Localization.Translate("Save","Save"),true,theme,()=>{save(RenderExport());Close();});
        var reset=WidgetFactory.CreateButton(Localization.Translate("Reset","Reset"),false,theme,Reset);
        var footer=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,16,0,0),Children={reset,saveButton}};

        var column=new StackPanel();
        column.Children.Add(view);
        column.Children.Add(row);
        column.Children.Add(style);
        column.Children.Add(footer);
        body.Children.Add(column);

        // Builds the first preview so the dialog opens with the default backdrop already drawn.
        Refresh();
    }
}
}
