/*
 * Builds a first-run dialog showing three numbered, illustrated steps joined by arrows, a wrapped
 * hint line, a rounded settings card with a tray hint and three round icon hints, and a footer row
 * with a confirm button. The constructor assembles everything into the body panel it inherits,
 * styled with the inherited theme brushes. The illustrations are hand-placed canvases whose
 * coordinates assume the TileW by TileH tile. The dialog closes from the button or the Return key.
 */
using System; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Shapes; using App.NativeInterop;using Localization=App.NativeInterop.Localization; namespace App.Onboarding{
	/// <summary>First-run three-step diagram.</summary>
	sealed class OnboardingWindow : ThemedDialog{
		/// <summary>
		/// Gap (34) is both the horizontal slot an arrow occupies, 13 + 8 + 13, and the diameter of
		/// each key-hint circle; TileW and TileH size every step tile.
		/// </summary>
		const double TileW=164,TileH=116,Gap=34,ExtraH=78;
		public OnboardingWindow():base(Localization.Translate("Установлено — всё готово","Installed — you're all set")){
			var steps=new StackPanel{Orientation=Orientation.Horizontal};
			steps.Children.Add(Step(Drag(),"1",Localization.Translate("Тяни любой файл","Drag any file")));
			steps.Children.Add(Arrow());
			steps.Children.Add(Step(Shift(),"2",Localization.Translate("Нажми Shift","Tap Shift")));
			steps.Children.Add(Arrow());
			// The hint's Width, TileW*3 + 2*Gap = 164*3 + 68 = 560, equals the width of the step
			// row, so the text wraps at the row's right edge instead of widening the dialog.
			steps.Children.Add(Step(Formats(),"3",Localization.Translate("Брось на формат","Drop on a format")));body.Children.Add(steps);body.Children.Add(new BaselineTextBlock{Text=Localization.Translate("Ещё раз Shift — инструменты. Готовый файл появится рядом с оригиналом.","Tap Shift again for tools. The new file appears next to the original."),FontSize=13,FontWeight=FontWeights.Medium,Foreground=theme.Muted,TextWrapping=TextWrapping.Wrap,Width=TileW*3+2*Gap,Margin=new Thickness(0,16,0,0),LineHeight=19,HorizontalAlignment=HorizontalAlignment.Left});
			var text=new StackPanel{VerticalAlignment=VerticalAlignment.Center};text.Children.Add(new BaselineTextBlock{Text=Localization.Translate("Настройки","Settings"),FontSize=13,FontWeight=FontWeights.SemiBold,Foreground=theme.Text});
			text.Children.Add(new BaselineTextBlock{Text=Localization.Translate("Правый клик по значку в трее возле часов","Right-click the tray icon near the clock"),FontSize=12,FontWeight=FontWeights.Medium,Foreground=theme.Muted,Margin=new Thickness(0,2,0,0)});
			var key=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center};key.Children.Add(KeyHint(WidgetFactory.GVolume,Localization.Translate("Звук","Sound")));key.Children.Add(KeyHint(WidgetFactory.GMoon,Localization.Translate("Тема","Theme")));key.Children.Add(KeyHint(WidgetFactory.GGlobe,Localization.Translate("Язык","Language")));
			// The grid has no rows or columns, so text and key share one cell; the key panel's
			// right alignment keeps the hints at the far edge while the text sits at the left.
			var s=new Grid();s.Children.Add(text);s.Children.Add(key);
			body.Children.Add(new Border{CornerRadius=new CornerRadius(16),Background=theme.Soft,Padding=new Thickness(16,12,12,12),Margin=new Thickness(0,16,0,0),Child=s});
			var ok=WidgetFactory.CreateButton(Localization.Translate("Понятно","Got it"),true,theme,Close);ok.HorizontalAlignment=HorizontalAlignment.Right;ok.MinWidth=120;
			var footer=WidgetFactory.CreateFooter(theme);footer.HorizontalAlignment=HorizontalAlignment.Left;
			// As in the settings card, footer and button share a single grid cell and are kept
			// apart only by left and right alignment; KeyDown adds a keyboard path to the same
			// Close.
			var actions=new Grid{Margin=new Thickness(0,18,0,0)};actions.Children.Add(footer);actions.Children.Add(ok);body.Children.Add(actions);KeyDown+=OnKeyDown;}
		/// <summary>
		/// A Gap-sized square with corner radius 17, half of 34, renders as a circle; the label
		/// appears only as a tooltip, not as visible text.
		/// </summary>
		FrameworkElement KeyHint(string glyph,string hint){return new Border{Width=Gap,Height=Gap,CornerRadius=new CornerRadius(17),Background=theme.Soft,Margin=new Thickness(8,0,0,0),ToolTip=hint,Child=WidgetFactory.CreateIconText(glyph,16,theme.Text)};}
		FrameworkElement Step(UIElement icon,string caption,double margin){return new StackPanel{Width=TileW,Margin=new Thickness(margin,0,0,0),Children={new Border{Width=TileW,Height=ExtraH,CornerRadius=new CornerRadius(16),Background=theme.Soft,Child=icon},new BaselineTextBlock{Text=caption,FontSize=13,FontWeight=FontWeights.SemiBold,Foreground=theme.Text,Margin=new Thickness(2,9,0,0)}}};}
		Path Path(string data,Brush stroke,double width)=>new Path{Data=Geometry.Parse(data),Stroke=stroke,StrokeThickness=width,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,StrokeLineJoin=PenLineJoin.Round};
		UIElement SoundSlider(){var g=new Canvas{Width=TileW,Height=ExtraH};var speaker=new Canvas{Width=24,Height=24};speaker.Children.Add(Path("M11,5 L6,9 H2 V15 H6 L11,19 Z",theme.Text,1.7));speaker.Children.Add(Path("M15.5,8.5 A5,5 0 0 1 15.5,15.5 M18.8,5.2 A9.6,9.6 0 0 1 18.8,18.8",theme.Text,1.7));var glyph=new Viewbox{Width=30,Height=30,Child=speaker};Canvas.SetLeft(glyph,26);Canvas.SetTop(glyph,ExtraH/2-15);g.Children.Add(glyph);
			const double y=ExtraH/2,x=70,end=x+68;var track=new Border{Width=end-x,Height=4,CornerRadius=new CornerRadius(2),Background=theme.Muted,Opacity=.4};Canvas.SetLeft(track,x);Canvas.SetTop(track,y-2);var progress=new Border{Width=(end-x)*.62,Height=4,CornerRadius=new CornerRadius(2),Background=theme.Accent};Canvas.SetLeft(progress,x);Canvas.SetTop(progress,y-2);var dot=new Ellipse{Width=14,Height=14,Fill=Brushes.White};Canvas.SetLeft(dot,x+(end-x)*.62-7);Canvas.SetTop(dot,y-7);g.Children.Add(track);g.Children.Add(progress);g.Children.Add(dot);return g;}
		UIElement ThemeToggle(){var muted=new SolidColorBrush(Color.FromRgb(18,20,24));var light=new SolidColorBrush(Color.FromRgb(244,245,247));var dark=new SolidColorBrush(Color.FromRgb(22,24,29));var moon=new Canvas{Width=24,Height=24};moon.Children.Add(Path("M20.5,13.2 A8.5,8.5 0 1 1 10.8,3.5 A6.6,6.6 0 0 0 20.5,13.2 Z",Brushes.White,1.8));var sun=new Canvas{Width=24,Height=24};sun.Children.Add(Path("M12,7.5 A4.5,4.5 0 1 1 12,16.5 A4.5,4.5 0 1 1 12,7.5 Z",dark,1.8));sun.Children.Add(Path("M12,2 V4 M12,20 V22 M2,12 H4 M20,12 H22 M4.9,4.9 L6.3,6.3 M17.7,17.7 L19.1,19.1 M4.9,19.1 L6.3,17.7 M17.7,6.3 L19.1,4.9",dark,1.8));var themes=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};themes.Children.Add(new Border{Width=42,Height=42,CornerRadius=new CornerRadius(12),Background=muted,BorderBrush=theme.Stroke,BorderThickness=new Thickness(1),Child=new Viewbox{Width=22,Height=22,Child=moon}});themes.Children.Add(new Border{Width=42,Height=42,CornerRadius=new CornerRadius(12),Background=light,Margin=new Thickness(10,0,0,0),Child=new Viewbox{Width=22,Height=22,Child=sun}});return themes;}
		UIElement LanguagePicker(){var chevron=Path("M0,0 L4,4 L8,0",theme.Muted,1.8);chevron.Width=9;chevron.Height=5;chevron.HorizontalAlignment=HorizontalAlignment.Right;chevron.VerticalAlignment=VerticalAlignment.Center;var s=new Grid();s.Children.Add(new BaselineTextBlock{Text=Localization.Names[Localization.Lang],FontSize=12,FontWeight=FontWeights.SemiBold,Foreground=theme.Text,VerticalAlignment=VerticalAlignment.Center});s.Children.Add(chevron);return new Border{Width=TileH,Height=Gap,CornerRadius=new CornerRadius(10),Background=theme.Surface,BorderBrush=theme.Stroke,BorderThickness=new Thickness(1),Padding=new Thickness(12,0,11,0),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Child=s};}
		/// <summary>
		/// A TileW × TileH tile holds the illustration, then a caption row follows: the 20-pixel
		/// badge, 8-pixel margin and 136-pixel text add up to 164, so wrapped captions stay inside
		/// the tile width.
		/// </summary>
		FrameworkElement Step(UIElement icon,string number,string caption){var screen=new Border{Width=TileW,Height=TileH,CornerRadius=new CornerRadius(16),Background=theme.Soft,Child=icon};var badge=new Border{Width=20,Height=20,CornerRadius=new CornerRadius(10),Background=theme.Accent,VerticalAlignment=VerticalAlignment.Top,Child=new BaselineTextBlock{Text=number,FontSize=11,FontWeight=FontWeights.SemiBold,Foreground=theme.OnAccent,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}};var text=new BaselineTextBlock{Text=caption,FontSize=14,FontWeight=FontWeights.SemiBold,Foreground=theme.Text,Margin=new Thickness(8,0,0,0),VerticalAlignment=VerticalAlignment.Center,TextWrapping=TextWrapping.Wrap,Width=136};var row=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,10,0,0)};
			row.Children.Add(badge);row.Children.Add(text);return new StackPanel{Width=TileW,Children={screen,row}};}
		/// <summary>
		/// Stretch.None keeps the chevron at its 6 × 12 geometry inside an 8 × 14 box; the top
		/// margin TileH/2 − 7 = 51 centres its 14-pixel height on the tile's midline at 58, and the
		/// 13-pixel side margins fill out the Gap slot.
		/// </summary>
		UIElement Arrow()=>new Path{Data=Geometry.Parse("M0,0 L6,6 L0,12"),Stroke=theme.Muted,StrokeThickness=2,Width=8,Height=14,Stretch=Stretch.None,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,StrokeLineJoin=PenLineJoin.Round,Margin=new Thickness(13,TileH/2-7,13,0),VerticalAlignment=VerticalAlignment.Top};
		/// <summary>
		/// Three speed lines trail the icon: for i = 0, 1, 2 the widths are 14, 11, 8, opacities
		/// .55, .40, .25 and tops 44, 56, 68, so they shorten and fade going down. The Viewbox
		/// scales the PNG icon to 46 × 57 at (57, 26), and the cursor is added last so it overlaps
		/// the icon's lower right.
		/// </summary>
		UIElement Drag(){var s=new Canvas{Width=TileW,Height=TileH};for(int i=0;i<3;i++){var line=new Border{Width=14-i*3,Height=3,CornerRadius=new CornerRadius(1.5),Background=theme.Muted,Opacity=.55-i*.15};Canvas.SetLeft(line,29-i*2);Canvas.SetTop(line,44+i*12);s.Children.Add(line);}var png=new Viewbox{Width=46,Height=57,Child=FileIconFactory.CreateFileIcon("PNG",ThemePalette.BrushFor(MediaKind.Image),theme)};Canvas.SetLeft(png,57);Canvas.SetTop(png,26);s.Children.Add(png);var cursor=new Path{Data=Geometry.Parse("M0,0 L0,17 L4.6,12.8 L7.6,19.6 L10.4,18.4 L7.4,11.8 L13.4,11.8 Z"),Fill=Brushes.White,Stroke=new SolidColorBrush(Color.FromRgb(22,24,29)),StrokeThickness=1.2,StrokeLineJoin=PenLineJoin.Round};Canvas.SetLeft(cursor,93);Canvas.SetTop(cursor,64);s.Children.Add(cursor);return s;}
		/// <summary>
		/// The key face is 46 tall, top-aligned in a 50-tall grid over a glow rectangle in the
		/// stroke colour; because glow is added first it sits underneath, leaving a 4-pixel band
		/// visible below the face like a key's depth.
		/// </summary>
		UIElement Shift(){var up=new Path{Data=Geometry.Parse("M7,1 L13,8 H9.6 V13 H4.4 V8 H1 Z"),Stroke=theme.Text,StrokeThickness=1.6,StrokeLineJoin=PenLineJoin.Round,Width=14,Height=14,Stretch=Stretch.None,VerticalAlignment=VerticalAlignment.Center};var t=new BaselineTextBlock{Text="Shift",FontSize=16,FontWeight=FontWeights.SemiBold,Foreground=theme.Text,Margin=new Thickness(8,0,0,0),VerticalAlignment=VerticalAlignment.Center};var c=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};c.Children.Add(up);c.Children.Add(t);var k=new Border{Width=104,Height=46,CornerRadius=new CornerRadius(11),Background=theme.Surface,BorderBrush=theme.Stroke,BorderThickness=new Thickness(1),Child=c};var glow=new Border{Width=104,Height=50,CornerRadius=new CornerRadius(11),Background=theme.Stroke};var key=new Grid{Width=104,Height=50,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};k.VerticalAlignment=VerticalAlignment.Top;key.Children.Add(glow);key.Children.Add(k);return key;}
		/// <summary>
		/// Six ring segments span 360/6 = 60 degrees each, with gap 4 trimmed from both ends, so
		/// each drawn arc covers 52 degrees.
		/// </summary>
		UIElement Formats(){var s=new Canvas{Width=TileW,Height=TileH};int count=6;double span=360.0/count,gap=4;
			// Starting at −90 − 30 centres segment 0 on the top: for i = 0, a1 = −116 and a2 = −64
			// degrees, and since y grows downward a clockwise sweep follows increasing angle. Arcs
			// are centred on (82, 58), the tile's middle, with radius 30 and a 15-wide stroke, so
			// the ring spans radii 22.5 to 37.5. The figure is unfilled and open, so only the
			// stroke shows; segment 1, from −56 to −4 degrees, gets the accent colour at full
			// opacity.
			for(int i=0;i<count;i++){double a1=(-90-span/2+i*span+gap)*Math.PI/180,a2=(-90-span/2+(i+1)*span-gap)*Math.PI/180;var geometry=new StreamGeometry();using(var g=geometry.Open()){g.BeginFigure(new Point(82+30*Math.Cos(a1),58+30*Math.Sin(a1)),false,false);g.ArcTo(new Point(82+30*Math.Cos(a2),58+30*Math.Sin(a2)),new Size(30,30),0,false,SweepDirection.Clockwise,true,true);}geometry.Freeze();s.Children.Add(new Path{Data=geometry,Stroke=i==1?theme.Accent:theme.Muted,Opacity=i==1?1:.45,StrokeThickness=15});}
			// The 16-pixel hub is offset by its radius, 8, so its centre matches the ring's centre
			// (82, 58).
			var center=new Ellipse{Width=16,Height=16,Fill=theme.Muted,Opacity=.45};Canvas.SetLeft(center,82-8);Canvas.SetTop(center,58-8);s.Children.Add(center);return s;}
		/// <summary>
		/// Only Return closes; every other key is ignored here.
		/// </summary>
		void OnKeyDown(object s,KeyEventArgs e){if(e.Key==Key.Return)Close();}}}
