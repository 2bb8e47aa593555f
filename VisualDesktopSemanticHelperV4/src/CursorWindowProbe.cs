/*
 * Runs as a helper that watches one process, given by its id, and every 70 ms describes what lies
 * under the mouse cursor in a 384-byte named shared-memory block. Main finds the topmost visible
 * window under the cursor that does not belong to that process. For windows other than the desktop
 * and taskbar, it descends the UI Automation tree to the element at the cursor and classifies an
 * enclosing control, text or group. Publish then writes that element's rectangle, the window
 * rectangle, text-selection boxes and the focused edit box. It finishes each write by incrementing
 * a sequence number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;

// Experimental window+structure helper. Local\VisualDesktopSemantic_v4
internal class CursorWindowProbe {
    const string MapName = "Local\\VisualDesktopSemantic_v4";
    [StructLayout(LayoutKind.Sequential)] struct CursorPoint { public int X; public int Y; }
    [StructLayout(LayoutKind.Sequential)] struct WindowRect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr v);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out CursorPoint p);
    [DllImport("user32.dll")] static extern IntPtr GetTopWindow(IntPtr h);
    [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr h, uint c);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out WindowRect r);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint p);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder b, int n);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int n);
    /// <summary>
    /// Half-open test: the right and bottom edges are outside, so for Left=0 and Right=100 the
    /// point x=100 does not match.
    /// </summary>
    static bool Contains(WindowRect r, int x, int y) { return x >= r.Left && x < r.Right && y >= r.Top && y < r.Bottom; }
    static IntPtr WindowUnderCursor(int x, int y, int skip) {
        // Walks top-level windows from the top of the z-order down (GetWindow with 2 steps to the
        // next window below). The first visible match wins, and windows owned by the skipped
        // process never count.
        for (IntPtr h = GetTopWindow(IntPtr.Zero); h != IntPtr.Zero; h = GetWindow(h, 2)) {
            if (!IsWindowVisible(h)) continue; uint p; GetWindowThreadProcessId(h, out p); WindowRect r;
            if ((int)p != skip && GetWindowRect(h, out r) && Contains(r, x, y)) return h;
        }
        return IntPtr.Zero;
    }
    static bool ShellSurface(IntPtr h) {
        // Class names longer than 127 characters are truncated. Only these desktop and taskbar
        // classes are treated as shell surfaces.
        StringBuilder b = new StringBuilder(128); GetClassName(h, b, b.Capacity);
        string c = b.ToString();
        return c == "Progman" || c == "WorkerW" || c == "Shell_TrayWnd" || c == "Shell_SecondaryTrayWnd";
    }
    static AutomationElement DeepestElementAt(AutomationElement e, Point p) {
        // Descends at most 12 levels, each time choosing the child with the smallest bounding area
        // that contains the point. For example, children of 200x100 and 50x20 that both contain it
        // give the 50x20 one (area 1000). It stops when no child contains the point, and a child
        // whose properties throw is skipped.
        TreeWalker w = TreeWalker.RawViewWalker; for (int d = 0; d < 12; d++) { AutomationElement sel = null; double m = double.MaxValue; AutomationElement ce = w.GetFirstChild(e); while (ce != null) { try { Rect r = ce.Current.BoundingRectangle; if (!r.IsEmpty && r.Contains(p)) { double sz = r.Width * r.Height; if (sz < m) { m = sz; sel = ce; } } } catch {} ce = w.GetNextSibling(ce); } if (sel == null) break; e = sel; } return e;
    }
    static bool IsControlType(ControlType t) { return t == ControlType.Button || t == ControlType.Edit || t == ControlType.ComboBox || t == ControlType.ListItem || t == ControlType.MenuItem || t == ControlType.TabItem || t == ControlType.CheckBox || t == ControlType.RadioButton || t == ControlType.Slider || t == ControlType.TreeItem || t == ControlType.DataItem || t == ControlType.Hyperlink || t == ControlType.ToolBar || t == ControlType.HeaderItem; }
    static bool IsTextType(ControlType t) { return t == ControlType.Text || t == ControlType.Document; }
    static int ClassifyStructure(AutomationElement e, double sa, out Rect rr) {
        // Returns 2 for a control, 3 for text and 2 for a group fallback, or 0 when nothing fits
        // or any UIA call throws. Thresholds scale with the screen area sa; for 1920x1080, sa is
        // 2,073,600.
        rr = Rect.Empty; try { TreeWalker w = TreeWalker.RawViewWalker; AutomationElement control = null, text = null, group = null;
            // Walks up at most 5 ancestors. The outermost qualifying control wins (control is
            // overwritten), while the innermost text or group is kept (set only while null).
            for (int d = 0; e != null && d < 5; d++) { Rect r = e.Current.BoundingRectangle; ControlType t = e.Current.ControlType; double area = r.IsEmpty ? 0 : r.Width * r.Height; if (IsControlType(t) && area > 400 && area < sa * .38) control = e; if (IsTextType(t) && area > 250 && area < sa * .42 && text == null) text = e; if (t == ControlType.Group || t == ControlType.Pane || t == ControlType.Custom) if (area > 2500 && area < sa * .22 && group == null) group = e; e = w.GetParent(e); }
            // Prefers control, then text, then group. A candidate above 18% of sa (about 373,248
            // for 1920x1080) is still rejected here, even though the walk accepted controls up to
            // 38%.
            AutomationElement s = control ?? text ?? group; if (s == null) return 0; rr = s.Current.BoundingRectangle; if (rr.IsEmpty) return 0; double z = rr.Width * rr.Height; if (z > sa * .18) return 0;
            return IsControlType(s.Current.ControlType) ? 2 : IsTextType(s.Current.ControlType) ? 3 : 2;
        } catch { return 0; }
    }
    // UIA layout/selection bounds are physical desktop coordinates and should
    // match GetCursorPos/window rectangles. On failure return empty geometry.
    static double[] SelectionRects() {
        // Collects the focused element's selected-text boxes as flat x, y, width, height
        // quadruples. Empty, NaN or sub-2-pixel boxes are dropped, and an element without a text
        // pattern gives an empty array.
        try {
            AutomationElement focused = AutomationElement.FocusedElement;
            if (focused == null) return new double[0];
            object pattern; if (!focused.TryGetCurrentPattern(TextPattern.Pattern, out pattern)) return new double[0];
            TextPattern textPattern = (TextPattern)pattern; List<double> rects = new List<double>();
            // A limit of 64 doubles is 16 boxes, the same count Publish has slots for.
            foreach (TextPatternRange range in textPattern.GetSelection()) { Rect[] bounds = range.GetBoundingRectangles(); foreach (Rect b in bounds) { if (b.IsEmpty || double.IsNaN(b.X) || double.IsNaN(b.Y) || b.Width < 2 || b.Height < 2) continue; if (rects.Count >= 64) break; rects.Add(b.X); rects.Add(b.Y); rects.Add(b.Width); rects.Add(b.Height); } }
            return rects.ToArray();
        } catch { return new double[0]; }
    }
    /// <summary>
    /// Accepts a focused Edit or ComboBox, or any non-Document element with a value or text
    /// pattern. Its box is rejected below 8 pixels per side, above 12% of the primary screen area,
    /// wider than 86% of the screen or taller than 55%. On 1920x1080, a width over 1651.2 fails.
    /// </summary>
    static bool FocusedEditRect(out Rect rr) { rr = Rect.Empty; try { AutomationElement q = AutomationElement.FocusedElement; if (q == null) return false; ControlType t = q.Current.ControlType; if (t == ControlType.Document) return false; bool e = t == ControlType.Edit || t == ControlType.ComboBox; if (!e) { object x; e = q.TryGetCurrentPattern(ValuePattern.Pattern, out x) || (t != ControlType.Document && q.TryGetCurrentPattern(TextPattern.Pattern, out x)); } if (!e) return false; rr = q.Current.BoundingRectangle; if (rr.IsEmpty || rr.Width < 8 || rr.Height < 8) return false; double sw = Math.Max(1, GetSystemMetrics(0)), sh = Math.Max(1, GetSystemMetrics(1)); double a = rr.Width * rr.Height; if (a > sw * sh * .12 || rr.Width > sw * .86 || rr.Height > sh * .55) return false; return true; } catch { return false; } }
    static void Publish(MemoryMappedViewAccessor v, ref int s, int ok, int k, Rect r, int wOk, Rect wr) {
        // Element block: ok flag at 12, kind at 16, rectangle as float left/top/right/bottom at 24
        // to 36, and a float copy of the flag at 40.
        v.Write(12, ok); v.Write(16, k); v.Write(24, (float)r.Left); v.Write(28, (float)r.Top); v.Write(32, (float)r.Right); v.Write(36, (float)r.Bottom); v.Write(40, ok != 0 ? 1f : 0f);
        // Window block, laid out the same way from 64 to 88.
        v.Write(64, wOk); v.Write(72, (float)wr.Left); v.Write(76, (float)wr.Top); v.Write(80, (float)wr.Right); v.Write(84, (float)wr.Bottom); v.Write(88, wOk != 0 ? 1f : 0f);
        // Selection count goes at 92. Its slots run from 96 in 16-byte steps, ending at 352 for 16
        // boxes.
        double[] selections = SelectionRects(); int count = Math.Min(16, selections.Length / 4); v.Write(92, count);
        // Converts each box from x, y, width, height to left, top, right, bottom.
        for (int i = 0; i < count; i++) { int offset = 96 + i * 16; v.Write(offset, (float)selections[i * 4]); v.Write(offset + 4, (float)selections[i * 4 + 1]); v.Write(offset + 8, (float)(selections[i * 4] + selections[i * 4 + 2])); v.Write(offset + 12, (float)(selections[i * 4 + 1] + selections[i * 4 + 3])); }
        // Focused edit box at 352 to 368, zeroed when none qualifies.
        Rect focus; bool focusOk = FocusedEditRect(out focus); v.Write(352, focusOk ? 1 : 0); v.Write(356, focusOk ? (float)focus.Left : 0f); v.Write(360, focusOk ? (float)focus.Top : 0f); v.Write(364, focusOk ? (float)focus.Right : 0f); v.Write(368, focusOk ? (float)focus.Bottom : 0f);
        // The barrier keeps every payload write ahead of the new sequence value at offset 8, which
        // changes once per Publish.
        Thread.MemoryBarrier(); v.Write(8, ++s);
    }
    static void Main(string[] a) {
        // Context -4 is per-monitor DPI awareness v2, so cursor, window and UIA coordinates share
        // physical pixels. A missing argument gives pid 0. If no such process exists, the helper
        // exits before touching shared memory.
        SetProcessDpiAwarenessContext(new IntPtr(-4)); int pid = a.Length > 0 ? int.Parse(a[0]) : 0; Process proc; try { proc = Process.GetProcessById(pid); } catch { return; }
        using (MemoryMappedFile f = MemoryMappedFile.CreateOrOpen(MapName, 384, MemoryMappedFileAccess.ReadWrite)) using (MemoryMappedViewAccessor v = f.CreateViewAccessor(0, 384)) {
            // Writes a fixed tag at offset 0 and layout version 4 at offset 4. The screen area is
            // read once and later scales the size limits in ClassifyStructure.
            v.Write(0, 0x56445334); v.Write(4, 4); int s = 0; double sa = Math.Max(1, GetSystemMetrics(0)) * Math.Max(1, GetSystemMetrics(1));
            while (true) { try { if (proc.HasExited) break; } catch { break; } if (v.ReadInt32(56) == 0) break;
                // With no window under the cursor, an all-empty frame is still published so the
                // reader never keeps stale geometry.
                CursorPoint p; if (!GetCursorPos(out p)) { Thread.Sleep(70); continue; } IntPtr h = WindowUnderCursor(p.X, p.Y, pid); if (h == IntPtr.Zero) { Publish(v, ref s, 0, 0, Rect.Empty, 0, Rect.Empty); Thread.Sleep(70); continue; }
                // Width and height are clamped to at least 1.
                try { WindowRect o; if (!GetWindowRect(h, out o)) { Publish(v, ref s, 0, 0, Rect.Empty, 0, Rect.Empty); Thread.Sleep(70); continue; } Rect rr = new Rect(o.Left, o.Top, Math.Max(1, o.Right - o.Left), Math.Max(1, o.Bottom - o.Top));
                    bool shell = ShellSurface(h);
                    // Kind is written into the window flag slot at 64. Shell surfaces therefore
                    // report their rectangle with a flag of 0.
                    int kind = shell ? 0 : 1; Rect inner = Rect.Empty; int structure = 0;
                    // Any UIA failure leaves structure at 0, which clears the element block.
                    if (!shell) { try { AutomationElement el = DeepestElementAt(AutomationElement.FromHandle(h), new Point(p.X, p.Y)); structure = ClassifyStructure(el, sa, out inner); } catch {} }
                    Publish(v, ref s, structure == 0 ? 0 : 1, structure, inner, kind, rr);} catch { Publish(v, ref s, 0, 0, Rect.Empty, 0, Rect.Empty); }
                Thread.Sleep(70); }
            // On exit, an empty frame is published so readers see cleared state.
            Publish(v, ref s, 0, 0, Rect.Empty, 0, Rect.Empty);
        }
    }
}
