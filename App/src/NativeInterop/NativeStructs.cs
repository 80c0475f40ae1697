/*
 * Plain value types shaped like native hook, point, rectangle, GUI-thread and last-input records,
 * plus a media-kind enum and a hook callback delegate; being structs, their fields lie
 * sequentially in declaration order.
 */
using System; namespace App.NativeInterop{
	struct MouseHookStruct{public NativePoint Point;public uint mouseData;public uint flags;public uint time;public IntPtr extra;}
	struct NativeRect{public int Left;public int Top;public int Right;public int Bottom;}
	/// <summary>
	/// rcCaret is embedded inline as four ints rather than held by reference.
	/// </summary>
	struct GuiThreadInfo{public int cbSize;public int flags;public IntPtr hwndActive;public IntPtr hwndFocus;public IntPtr hwndCapture;public IntPtr hwndMenuOwner;public IntPtr hwndMoveSize;public IntPtr hwndCaret;public NativeRect rcCaret;}
	enum MediaKind{Image=0,Audio=1,Video=2,Pdf=3}
	struct NativePoint{public int X;public int Y;}
	struct KeyboardHookStruct{public uint vkCode;public uint scanCode;public uint flags;public uint time;public IntPtr extra;}
	struct LastInputInfo{public uint cbSize;public uint dwTime;}
	delegate IntPtr LowLevelHookProc(int nCode,IntPtr wParam,IntPtr lParam);}
