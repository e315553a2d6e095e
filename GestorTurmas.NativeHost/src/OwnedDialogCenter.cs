/*
 * Centres standard dialog windows shown by this process over the owner form. The constructor
 * installs a show-event hook limited to the current process. Each matching dialog is placed at
 * once and again 120 ms later through a one-shot timer, and Dispose removes the hook and any
 * pending timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal sealed class OwnedDialogCenter : IDisposable {
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left; public int Top; public int Right; public int Bottom; }
    private delegate void EventCallback(IntPtr hook, uint type, IntPtr window, int objectId, int childId, uint thread, uint time);
    [DllImport("user32.dll")] private static extern IntPtr SetWinEventHook(uint first, uint last, IntPtr module, EventCallback callback, uint process, uint thread, uint flags);
    [DllImport("user32.dll")] private static extern bool UnhookWinEvent(IntPtr hook);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder name, int max);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr window);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    private readonly Form owner;
    /// <summary>
    /// Kept in a field so the delegate handed to the native hook stays reachable for as long as the
    /// hook exists.
    /// </summary>
    private readonly EventCallback callback;
    private IntPtr hook;
    private readonly List<Timer> timers = new List<Timer>();

    public OwnedDialogCenter(Form parent) {
        owner = parent;
        callback = OnShow;
        // Listens for the single show event only, and flags 0 delivers callbacks out of context on
        // this thread's message loop.
        hook = SetWinEventHook(0x8002, 0x8002, IntPtr.Zero, callback, (uint)Process.GetCurrentProcess().Id, 0, 0);
    }

    private void Position(IntPtr window) {
        if (owner.IsDisposed || !IsWindow(window)) return;
        Rect dialog;
        if (!GetWindowRect(window, out dialog)) return;
        Rectangle area = Screen.FromHandle(owner.Handle).WorkingArea;
        Rectangle parent = owner.Bounds;
        // The dialog is shrunk to fit the work area, then centred on the owner and clamped inside
        // it; for a work area of 0–1920, an owner at 1500 with width 800 and a dialog width of
        // 600, centring gives 1600, which is clamped to 1320.
        int width = Math.Min(dialog.Right - dialog.Left, area.Width), height = Math.Min(dialog.Bottom - dialog.Top, area.Height);
        int x = Math.Max(area.Left, Math.Min(parent.Left + (parent.Width - width) / 2, area.Right - width));
        int y = Math.Max(area.Top, Math.Min(parent.Top + (parent.Height - height) / 2, area.Bottom - height));
        // Moves and resizes the dialog without changing its Z order or activation.
        SetWindowPos(window, IntPtr.Zero, x, y, width, height, 0x0004 | 0x0010);
    }

    private void OnShow(IntPtr eventHook, uint type, IntPtr window, int objectId, int childId, uint thread, uint time) {
        // Handles events for the window itself and skips its child objects.
        if (objectId != 0 || childId != 0 || owner.IsDisposed) return;
        StringBuilder name = new StringBuilder(64);
        GetClassName(window, name, name.Capacity);
        if (name.ToString() != "#32770") return;
        Position(window);
        Timer timer = new Timer();
        timer.Interval = 120;
        timers.Add(timer);
        // Each timer fires once, removes itself from the list and disposes itself before
        // repositioning the dialog.
        timer.Tick += delegate { timer.Stop(); timers.Remove(timer); timer.Dispose(); Position(window); };
        timer.Start();
    }

    public void Dispose() {
        if (hook != IntPtr.Zero) { UnhookWinEvent(hook); hook = IntPtr.Zero; }
        // Stopping pending timers keeps Position from running after disposal.
        foreach (Timer timer in timers) { timer.Stop(); timer.Dispose(); }
        timers.Clear();
    }
}
