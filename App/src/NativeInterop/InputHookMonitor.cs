/*
 * Watches global mouse and keyboard input through low-level hooks installed on a dedicated STA
 * thread that runs its own dispatcher loop. The mouse hook tracks whether the left button is down
 * and has moved beyond a small threshold, which counts as a drag. The keyboard hook raises Trigger
 * with the cursor position on the first non-injected Shift press during such a drag, unless Paused
 * is set. A one-second watchdog timer on the same thread reinstalls both hooks when system input
 * is newer than anything the hooks have seen. Dispose runs the teardown on that same thread and
 * then waits for it to end.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;

namespace App.NativeInterop
{
    // Low-level mouse and keyboard hooks on their own thread: pressing Shift
    // while dragging with the left button fires Trigger at the cursor.
    internal sealed class InputHookMonitor : IDisposable
    {
        /// <summary>
        /// In pixels: a move of more than 6 on either axis from the press point starts a drag.
        /// </summary>
        private const int DragThreshold = 6;
        private const int StaleMs = 1500;

        /// <summary>
        /// The delegates are kept in fields so they stay alive while native code holds pointers to
        /// them.
        /// </summary>
        private readonly LowLevelHookProc mouseProc;
        private readonly LowLevelHookProc keyProc;
        private IntPtr hMouse;
        private IntPtr hKey;
        private bool down;
        private bool dragging;
        private bool shiftDown;
        private NativePoint downPt;
        /// <summary>
        /// Written by both hook callbacks and read by the watchdog, all of which run on the hook
        /// thread.
        /// </summary>
        private volatile int lastTick;
        private volatile bool disposed;
        private Thread thread;
        private Dispatcher disp;
        private DispatcherTimer watchdog;
        /// <summary>
        /// Checked only when Shift is pressed, so setting it does not end a drag already being
        /// tracked.
        /// </summary>
        public volatile bool Paused;
        private readonly ManualResetEventSlim ready = new ManualResetEventSlim(false);

        /// <summary>
        /// Both events are raised on the hook thread, so handlers that touch UI must marshal the
        /// call themselves.
        /// </summary>
        private event Action<int, int> Trigger;
        private event Action LeftUp;

        public void AddTriggerHandler(Action<int, int> handler) { Trigger += handler; }
        public void RemoveTriggerHandler(Action<int, int> handler) { Trigger -= handler; }
        public void AddLeftUpHandler(Action handler) { LeftUp += handler; }
        public void RemoveLeftUpHandler(Action handler) { LeftUp -= handler; }

        public InputHookMonitor()
        {
            mouseProc = MouseHook;
            keyProc = KeyHook;
            thread = new Thread(Run) { IsBackground = true, Name = "ShiftConvert hooks" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The constructor blocks up to 5 s until Run has installed the hooks and started the
            // watchdog, and it continues even if that time runs out.
            ready.Wait(5000);
        }

        private void Run()
        {
            disp = Dispatcher.CurrentDispatcher;
            Install();
            watchdog = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, OnWatchdogTick, disp);
            watchdog.Start();
            ready.Set();
            // The loop pumps the messages that low-level hooks need on their installing thread,
            // and it lasts until Dispose calls InvokeShutdown.
            Dispatcher.Run();
        }

        private void Install()
        {
            IntPtr module = NativeMethods.GetModuleHandle(null);
            hMouse = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, mouseProc, module, 0);
            hKey = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, keyProc, module, 0);
            // This resets the staleness reference so a fresh install is not judged stale right
            // away.
            lastTick = Environment.TickCount;
            Logger.WriteLog("hooks: mouse=" + (hMouse != IntPtr.Zero) + " key=" + (hKey != IntPtr.Zero));
        }

        private void Uninstall()
        {
            if (hMouse != IntPtr.Zero)
            {
                NativeMethods.UnhookWindowsHookEx(hMouse);
                hMouse = IntPtr.Zero;
            }
            if (hKey != IntPtr.Zero)
            {
                NativeMethods.UnhookWindowsHookEx(hKey);
                hKey = IntPtr.Zero;
            }
        }

        // Windows drops hooks that stop answering: input arrived but our hooks
        // have not seen it for a while, so install them again
        private void CheckStale()
        {
            if (disposed) return;
            int lastInput = NativeMethods.GetLastInputTick();
            if (lastInput == 0) return;
            // The subtraction stays correct across tick-count wraparound because int arithmetic is
            // unchecked by default.
            if (lastInput - lastTick > StaleMs)
            {
                Logger.WriteLog("hooks: stale, reinstalling");
                Uninstall();
                Install();
            }
        }

        private IntPtr MouseHook(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0)
            {
                // Any hook call, including ignored messages, proves the hook is alive for
                // CheckStale.
                lastTick = Environment.TickCount;
                int msg = wParam.ToInt32();
                if (msg == NativeMethods.WM_LBUTTONDOWN)
                {
                    var ms = (MouseHookStruct)Marshal.PtrToStructure(lParam, typeof(MouseHookStruct));
                    down = true;
                    dragging = false;
                    downPt = ms.Point;
                }
                else if (msg == NativeMethods.WM_MOUSEMOVE)
                {
                    if (down && !dragging)
                    {
                        var ms = (MouseHookStruct)Marshal.PtrToStructure(lParam, typeof(MouseHookStruct));
                        // Once dragging is set, later moves skip the marshalling because the
                        // condition above fails.
                        if (Math.Abs(ms.Point.X - downPt.X) > DragThreshold || Math.Abs(ms.Point.Y - downPt.Y) > DragThreshold)
                            dragging = true;
                    }
                }
                else if (msg == NativeMethods.WM_LBUTTONUP)
                {
                    bool wasDragging = dragging;
                    down = false;
                    dragging = false;
                    // LeftUp fires only when a drag ends, not on a plain click.
                    if (wasDragging && LeftUp != null) LeftUp();
                }
            }
            // The message is always passed on, so the hook only watches input and never swallows
            // it.
            return NativeMethods.CallNextHookEx(hMouse, code, wParam, lParam);
        }

        private IntPtr KeyHook(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0)
            {
                lastTick = Environment.TickCount;
                int msg = wParam.ToInt32();
                var k = (KeyboardHookStruct)Marshal.PtrToStructure(lParam, typeof(KeyboardHookStruct));
                bool isShift = k.vkCode == NativeMethods.VK_SHIFT || k.vkCode == NativeMethods.VK_LSHIFT || k.vkCode == NativeMethods.VK_RSHIFT;
                if (isShift && (k.flags & 0x10) == 0)   // skip injected keys
                {
                    if (msg == NativeMethods.WM_KEYDOWN || msg == NativeMethods.WM_SYSKEYDOWN)
                    {
                        // Key auto-repeat sends repeated keydowns; shiftDown makes sure only the
                        // first press of a hold can raise Trigger.
                        if (!shiftDown)
                        {
                            shiftDown = true;
                            if (down && dragging && !Paused && Trigger != null)
                            {
                                NativePoint p;
                                NativeMethods.GetCursorPos(out p);
                                // The position comes from the current cursor, not from the press
                                // point.
                                Trigger(p.X, p.Y);
                            }
                        }
                    }
                    else if (msg == NativeMethods.WM_KEYUP || msg == NativeMethods.WM_SYSKEYUP)
                    {
                        shiftDown = false;
                    }
                }
            }
            return NativeMethods.CallNextHookEx(hKey, code, wParam, lParam);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Dispatcher d = disp;
            if (d != null)
            {
                // Invoke runs the teardown on the hook thread, the thread that installed the
                // hooks, and waits for it to finish.
                d.Invoke(new Action(() =>
                {
                    if (watchdog != null) watchdog.Stop();
                    Uninstall();
                    d.InvokeShutdown();
                }));
            }
            // The join is capped at 2 s; the thread is a background thread, so it cannot hold the
            // process open anyway.
            if (thread != null) thread.Join(2000);
        }

        private void OnWatchdogTick(object sender, EventArgs e)
        {
            CheckStale();
        }
    }
}
