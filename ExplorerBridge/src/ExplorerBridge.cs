/*
 * Watches a one- or two-key activation binding and, once it has been held for 250 ms while an
 * Explorer-process window is foreground and no other key or button is down, prints a JSON "open"
 * line on stdout with the selected file paths and an on-screen anchor point. A 20 ms Windows Forms
 * timer drives Tick, which polls key state. A background thread reads stdin for "on"/"off" and new
 * bindings, and hands bindings to Tick through pendingKey. While a preview is open, arrow, Escape
 * and Enter presses are reported as "navigation" lines, and releasing the binding prints
 * "release".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Forms;

class ExplorerBridge {
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static readonly Stopwatch Held = new Stopwatch();
    /// <summary>
    /// Last seen down state of each navigation key, so that a held key is reported once per press
    /// rather than on every tick.
    /// </summary>
    static readonly Dictionary<int, bool> Navigation = new Dictionary<int, bool>();
    static int key = 16; // Shift.
    static bool wasDown;
    /// <summary>
    /// True once an "open" line has been emitted for the current hold; it gates the "release" line
    /// and navigation reporting.
    /// </summary>
    static bool opened;
    /// <summary>
    /// Foreground window at the moment the binding went down; the open only happens if that window
    /// is still foreground at 250 ms.
    /// </summary>
    static IntPtr sourceWindow;
    /// <summary>
    /// Written by the stdin thread and read by the timer and the hook, hence volatile.
    /// </summary>
    static volatile bool enabled = true;
    static int pendingKey; // 0: no command; otherwise the new binding.
    delegate IntPtr KeyboardCallback(int code, IntPtr message, IntPtr data);
    /// <summary>
    /// Kept in a static field so the delegate handed to SetWindowsHookEx stays reachable for as
    /// long as the hook is installed.
    /// </summary>
    static readonly KeyboardCallback callback = FilterActivation;
    static IntPtr hook = IntPtr.Zero;
    /// <summary>
    /// Virtual key whose press the hook blocked; its repeats and its release are blocked too, until
    /// the key-up resets this to 0.
    /// </summary>
    static int swallowed;

    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(IntPtr window, StringBuilder text, int length);

    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr SetWindowsHookEx(int type, KeyboardCallback proc, IntPtr module, uint thread);

    [DllImport("user32.dll")]
    static extern bool UnhookWindowsHookEx(IntPtr handle);

    [DllImport("user32.dll")]
    static extern IntPtr CallNextHookEx(IntPtr handle, int code, IntPtr message, IntPtr data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr GetModuleHandle(string name);

    [StructLayout(LayoutKind.Sequential)]
    struct FocusInfo {
        public int size;
        public int flags;
        public IntPtr active;
        public IntPtr focus;
        public IntPtr capture;
        public IntPtr menu;
        public IntPtr move;
        public IntPtr caret;
        public Rectangle rect;
    }

    [DllImport("user32.dll")]
    static extern bool GetGUIThreadInfo(uint thread, ref FocusInfo info);

    static bool ValidBinding(int value) {
        // The low byte is the first key and the high byte the optional second key, with 0 meaning
        // none. For example, 16 is Shift alone and 0x5111 is Ctrl (0x11) plus Q (0x51).
        int first = value & 0xff, second = value >> 8;
        return first >= 1 && first <= 254 && second >= 0 && second <= 254 &&
            first != second;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindow(string cls, string title);

    static string GetWindowClass(IntPtr window) {
        StringBuilder text = new StringBuilder(256);
        GetClassName(window, text, text.Capacity);
        return text.ToString();
    }

    [STAThread]
    static void Main(string[] args) {
        // args[0] is the binding and args[1] "off" starts disabled. An unparsable args[0] leaves
        // key at 0, which fails ValidBinding and ends the program.
        enabled = args.Length < 2 || args[1] != "off";
        if (args.Length > 0) {
            int.TryParse(args[0], out key);
        }

        if (!ValidBinding(key)) return;

        try {
            // Runs both shell queries once against the desktop and discards the results; any
            // exception is ignored.
            IntPtr desktop = FindWindow("Progman", null);
            if (desktop != IntPtr.Zero) {
                SelectedFiles(desktop);
                SelectedAnchor(desktop);
            }
        } catch { /* COM warm-up is optional. */ }

        // Ends at stdin EOF. Lines other than "on"/"off" are taken as bindings, and invalid ones
        // are dropped.
        new Thread(delegate() {
            string message;
            while ((message = Console.ReadLine()) != null) {
                if (message == "off" || message == "on")
                    enabled = message == "on";
                else {
                    int next;
                    if (int.TryParse(message, out next) && ValidBinding(next))
                        Interlocked.Exchange(ref pendingKey, next);
                }
            }
        }) { IsBackground = true }.Start();

        // This timer ticks on the thread that runs Application.Run, the same thread that receives
        // the hook callbacks, so Tick and FilterActivation share swallowed without locking.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 20 };
        timer.Tick += Tick;
        timer.Start();

        // Type 13 is the low-level keyboard hook and thread 0 makes it global. Its callbacks need
        // the message loop started by Application.Run below.
        hook = SetWindowsHookEx(13, callback, GetModuleHandle(null), 0); // Low-level keyboard hook
        try {
            Application.Run();
        } finally {
            if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
        }
    }

    static void Emit(object value) {
        StringBuilder safe = new StringBuilder();
        foreach (char current in Json.Serialize(value)) {
            if (current < 0x80) safe.Append(current);
            else safe.AppendFormat("\\u{0:x4}", (int)current);
        }
        Console.WriteLine(safe.ToString());
        Console.Out.Flush();
    }

    static bool IsExplorer(IntPtr window) {
        // Returns false if the owning process can no longer be looked up.
        uint process; GetWindowThreadProcessId(window, out process);
        try {
            return System.Diagnostics.Process.GetProcessById((int)process)
                .ProcessName.Equals("explorer", StringComparison.OrdinalIgnoreCase);
        } catch { return false; }
    }

    static bool FileViewFocused() {
        FocusInfo info = new FocusInfo();
        info.size = Marshal.SizeOf(info);
        // Thread 0 asks for the foreground thread's focus information.
        if (!GetGUIThreadInfo(0, ref info)) return false;

        string focus = GetWindowClass(info.focus);
        if (focus != "SysListView32" && focus != "DirectUIHWND")
            return false;

        string shell = GetWindowClass(GetForegroundWindow());
        return shell == "Progman" || shell == "WorkerW" ||
            shell == "CabinetWClass" || shell == "ExploreWClass";
    }

    static IntPtr FilterActivation(int code, IntPtr message, IntPtr data) {
        if (code >= 0) {
            // The first field of the hook data is the virtual-key code.
            int virtualKey = Marshal.ReadInt32(data);
            int wparam = message.ToInt32();
            // 0x0101 and 0x0105 are the key-up and system-key-up messages.
            bool isUp = wparam == 0x0101 || wparam == 0x0105;
            if (swallowed != 0 && virtualKey == swallowed) {
                if (isUp) swallowed = 0;
                return new IntPtr(1);
            }
            // other is the binding partner of the pressed key, or 0 when the key is not in the
            // binding or the binding has one key.
            int first = key & 0xff, second = key >> 8, other = virtualKey == first ? second
                : (virtualKey == second ? first : 0);
            // Blocks a letter, digit or numpad-digit key that belongs to the binding when its
            // partner is already down and a file view has focus.
            if (enabled && !isUp && other != 0 && ((virtualKey >= 0x30 && virtualKey <= 0x5a) ||
                (virtualKey >= 0x60 && virtualKey <= 0x69)) && Pressed(other) &&
                FileViewFocused()) {
                swallowed = virtualKey;
                return new IntPtr(1);
            }
        }
        return CallNextHookEx(hook, code, message, data);
    }

    /// <summary>
    /// Generic Shift, Ctrl or Alt matches either side, and a sided key matches its generic key. For
    /// example, for 0xa3, (0xa3 - 0xa0) / 2 = 1, giving 0x11.
    /// </summary>
    static bool Matches(int vk, int key) {
        if (vk == key) return true;
        if (key == 0x10) return vk == 0xa0 || vk == 0xa1;
        if (key == 0x11) return vk == 0xa2 || vk == 0xa3;
        if (key == 0x12) return vk == 0xa4 || vk == 0xa5;
        return key >= 0xa0 && key <= 0xa5 && vk == 0x10 + (key - 0xa0) / 2;
    }

    static bool Pressed(int vk) {
        // A key blocked by the hook is counted as down, so Tick still sees the binding held after
        // FilterActivation has blocked that key.
        return vk == swallowed || (GetAsyncKeyState(vk) & 0x8000) != 0;
    }

    static bool OtherInputDown() {
        // Mouse buttons are in this range too, so a click during the wait also counts as other
        // input.
        for (int vk = 1; vk <= 254; vk++) {
            if (vk != 3 && !IsActivationKey(vk) &&
                (GetAsyncKeyState(vk) & 0x8000) != 0)
                return true;
        }
        return false;
    }

    static object SelectedAnchor(IntPtr window) {
        try {
            AutomationElement root = AutomationElement.FromHandle(window);
            // Only a selected list item is a file; a selected tree node or ribbon tab is not.
            var selected = root.FindFirst(TreeScope.Descendants, new AndCondition(
                new PropertyCondition(SelectionItemPattern.IsSelectedProperty, true),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem)));
            if (selected == null) return null;

            var bounds = selected.Current.BoundingRectangle;
            var image = selected.FindFirst(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Image));
            // Prefers the item's image rectangle over the whole row when it has one.
            if (image != null && !image.Current.BoundingRectangle.IsEmpty)
                bounds = image.Current.BoundingRectangle;
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return null;

            // Windows Explorer reports a wide list row, but the anchor must be
            // the visible icon tile. On the Desktop, ListView icons are top-
            // anchored; extending the vertical center toward the row's artificial
            // height makes the hover ring sit between the icon and its label.
            bool desktopIcon = GetWindowClass(window) == "Progman" ||
                GetWindowClass(window) == "WorkerW";
            // For example, a desktop item with Top 100 and Height 90 gives 100 + 48 / 2 = 124, and
            // an Explorer item gives 100 + 90 / 2 = 145.
            double centerY = desktopIcon ? bounds.Top + Math.Min(48, bounds.Height) / 2 :
                bounds.Top + bounds.Height / 2;
            return new { x = (int)(bounds.Left + bounds.Width / 2), y = (int)centerY };
        } catch { return null; }
    }

    /// <summary>
    /// Queries Shell.Application for the selected items of the given window and keeps only paths
    /// that exist as files. On any error it emits an "error" line and returns what it had gathered.
    /// </summary>
    static List<string> SelectedFiles(IntPtr window) {
        List<string> result = new List<string>();
        object shell = null, windows = null;
        try {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
            windows = ((dynamic)shell).Windows();
            string windowClass = GetWindowClass(window);
            if (windowClass == "Progman" || windowClass == "WorkerW") {
                object location = 0, rootLocation = 0;
                int hwnd = 0;
                // Shell window class 8 selects the desktop, and option 1 asks for a dispatch
                // object.
                object raw = ((dynamic)windows).FindWindowSW(ref location, ref rootLocation, 8, out hwnd, 1);
                if (raw != null) {
                    try {
                        dynamic view = raw;
                        dynamic folder = view.Document; dynamic items = folder.SelectedItems();
                        try {
                            for (int i = 0; i < items.Count; i++) {
                                object current = items.Item(i);
                                try {
                                    string path = ((dynamic)current).Path;
                                    if (System.IO.File.Exists(path)) result.Add(path);
                                } finally { Marshal.ReleaseComObject(current); }
                            }
                        } finally { Marshal.ReleaseComObject(items); Marshal.ReleaseComObject(folder); }
                    } finally { Marshal.ReleaseComObject(raw); }
                }
                return result;
            }
            for (int i = 0; i < (int)((dynamic)windows).Count; i++) {
                object current = ((dynamic)windows).Item(i);
                try {
                    // continue still runs the finally below, so non-matching windows are released
                    // as well.
                    if (((long)((dynamic)current).HWND) != (long)window) continue;
                    dynamic folder = ((dynamic)current).Document; dynamic items = folder.SelectedItems();
                    try {
                        for (int j = 0; j < items.Count; j++) {
                            object selected = items.Item(j);
                            try {
                                string path = ((dynamic)selected).Path;
                                if (System.IO.File.Exists(path)) result.Add(path);
                            } finally { Marshal.ReleaseComObject(selected); }
                        }
                    } finally { Marshal.ReleaseComObject(items); Marshal.ReleaseComObject(folder); }
                } finally { Marshal.ReleaseComObject(current); }
            }
        } catch (Exception error) {
            Emit(new { type = "error", message = error.Message });
        } finally {
            if (windows != null) Marshal.ReleaseComObject(windows);
            if (shell != null) Marshal.ReleaseComObject(shell);
        }
        return result;
    }

    static void Tick(object sender, EventArgs args) {
        // Takes and clears a pending binding atomically. A new binding discards all hold, open and
        // navigation state.
        int command = Interlocked.Exchange(ref pendingKey, 0);
        if (command != 0) {
            key = command;
            Held.Reset(); wasDown = false; opened = false; Navigation.Clear();
        }

        int second = key >> 8;
        bool down = enabled && Pressed(key & 0xff) && (second == 0 || Pressed(second));
        // Rising edge of the binding. The hold timer starts only if the foreground window belongs
        // to an explorer process.
        if (down && !wasDown) {
            sourceWindow = GetForegroundWindow(); opened = false;
            if (IsExplorer(sourceWindow)) Held.Restart();
        }
        // Any other key or button pressed during the wait stops the timer, so this hold cannot
        // open until the binding is released and pressed again.
        if (down && Held.IsRunning && !opened && OtherInputDown())
            Held.Reset();
        if (down && Held.IsRunning && Held.ElapsedMilliseconds >= 250 && !opened) {
            // Stopping the timer makes this check fire once per hold, even when no files are
            // selected.
            Held.Stop();
            if (GetForegroundWindow() == sourceWindow) {
                List<string> paths = SelectedFiles(sourceWindow);
                if (paths.Count > 0) {
                    opened = true;
                    Emit(new { type = "open", paths = paths, anchor = SelectedAnchor(sourceWindow) });
                }
            }
        }
        // A "release" line is emitted only if an "open" line went out during this hold.
        if (!down && wasDown) { Held.Reset();
            if (opened) Emit(new { type = "release" });
            opened = false;
        }
        if (opened && down) {
            // Left, up, right and down arrows, Escape and Enter; any of these that belongs to the
            // binding is skipped.
            foreach (int vk in new[] { 0x25, 0x26, 0x27, 0x28, 0x1b, 0x0d }) {
                if (IsActivationKey(vk)) continue;
                bool now = (GetAsyncKeyState(vk) & 0x8000) != 0, before;
                Navigation.TryGetValue(vk, out before);
                if (now && !before) Emit(new { type = "navigation", vk = vk });
                Navigation[vk] = now;
            }
        } else {
            Navigation.Clear();
        }
        // Saved for edge detection on the next tick.
        wasDown = down;
    }

    static bool IsActivationKey(int vk) {
        // A key counts as part of the binding if it matches either bound key, with generic and
        // sided modifiers treated alike.
        return Matches(vk, key & 0xff) || ((key >> 8) != 0 && Matches(vk, key >> 8));
    }
}
