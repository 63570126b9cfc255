using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Web.WebView2.WinForms;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// A borderless Form that keeps the Win32 frame styles so Windows still resizes, snaps and
    /// minimises it; every instance registers in _all until it is disposed.
    /// </summary>
    sealed class ExplorerWindow : Form
    {
        readonly ExplorerPaneControl _content;
        // every open Explorer window: the live Explorer and its popups
        static readonly System.Collections.Generic.List<ExplorerWindow> _all = new System.Collections.Generic.List<ExplorerWindow>();
        // the popup this window shows (the live Explorer's is null: it hides and keeps its machinery running)
        readonly PopupSpec _popup;

        internal ILanvinoPane Pane => _content;

        internal ExplorerPaneControl Content => _content;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MARGINS { public int Left, Right, Top, Bottom; }

        const int ResizeBorder = 6;   // px of the borderless window's edge that resizes instead of moving
        const int CornerGrab = 12;    // px at each corner that counts as the corner, not the edge

        const int WM_ACTIVATE = 0x0006;
        const int WM_NCCALCSIZE = 0x0083;
        const int WM_NCHITTEST = 0x0084;
        const int WM_NCLBUTTONDOWN = 0x00A1;
        // per-monitor DPI: Windows suggests a new rect when the window is dragged onto a screen of a different scale
        const int WM_DPICHANGED = 0x02E0;
        const uint WS_CAPTION = 0xC00000;
        const int WS_SYSMENU = 0x00080000;
        const int WS_THICKFRAME = 0x00040000;
        const int WS_MINIMIZEBOX = 0x00020000;
        const int WS_CLIPSIBLINGS = 0x04000000;
        const int WS_CLIPCHILDREN = 0x02000000;
        const int HTCLIENT = 1, HTCAPTION = 2, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12,
                  HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
        const uint SWP_NOZORDER = 0x0004;
        const uint SWP_NOACTIVATE = 0x0010;

        const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
        const int DWMWCP_ROUND = 2;
        const int DWMSBT_NONE = 1;

        // the window's owner attribute
        const int GWLP_HWNDPARENT = -8;

        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hWnd, int attr, ref int value, int size);

        [DllImport("dwmapi.dll")] static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref MARGINS m);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int index, IntPtr value);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] static extern int SetWindowLong32(IntPtr hWnd, int index, int value);
        static IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr value) =>
            IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, index, value) : new IntPtr(SetWindowLong32(hWnd, index, value.ToInt32()));

        // the Excel window that owns this window; set on show and re-set as the active workbook changes
        IntPtr _ownerHwnd;

        /// <summary>True when the foreground window is one of the open Explorer windows.</summary>
        internal static bool UserIsInPane
        {
            get
            {
                try
                {
                    var fg = GetForegroundWindow();
                    return _all.Any(w => w != null && !w.IsDisposed && w.IsHandleCreated && w.Visible && fg == w.Handle);
                }
                catch { return false; }
            }
        }

        internal ExplorerWindow(PopupSpec popup = null)
        {
            _popup = popup;
            _content = new ExplorerPaneControl(popup);
            _all.Add(this);
            // The theme hook is static and added once for all windows; a change raised by an
            // ExplorerWindow is skipped here, so a window does not reapply its own change.
            if (!_themeHooked) { _themeHooked = true; UiTheme.Changed += source => { if (!(source is ExplorerWindow)) AppearanceChanged(null); }; }
            if (popup == null) _live = this;
            // The Disposed handler removes the window from the registry and clears _live, so the
            // static helpers never reach a disposed window through them.
            Disposed += (_, _) => { _all.Remove(this); if (_live == this) _live = null; if (popup == null) ExplorerPark.Unwatch(); };
            Text = popup?.Title ?? "Explorer";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            KeyPreview = true;
            DoubleBuffered = true;
            MinimumSize = new Size(360, 280);
            StartPosition = FormStartPosition.Manual;
            // the resize border around the content
            Padding = new Padding(ResizeBorder);
            // Bounds are set before the handle exists, so a saved position is in place at first
            // show.
            Bounds = InitialBounds();
            _content.Dock = DockStyle.Fill;
            Controls.Add(_content);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                // These frame bits make Windows treat the window as resizable and minimisable; the
                // visible frame is removed later in WM_NCCALCSIZE.
                p.Style |= (int)(WS_CAPTION | WS_CLIPCHILDREN | WS_CLIPSIBLINGS | WS_THICKFRAME | WS_MINIMIZEBOX | WS_SYSMENU);   // keep the frame bits — resize and minimise
                return p;
            }
        }

        protected override void CreateHandle() => PerMonitorDpi.CreateHandle(() => base.CreateHandle(), "Explorer");

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ClickWatch.NoteOurWindow(Handle, true);
            ApplyChrome();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            ClickWatch.NoteOurWindow(Handle, false);
            base.OnHandleDestroyed(e);
        }

        void ApplyChrome()
        {
            if (!IsHandleCreated) return;
            try
            {
                int pref = DWMWCP_ROUND;
                DwmSetWindowAttribute(Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, 4);
                // follow Excel's theme — a dark workbook gets a dark Explorer, a light one gets the fixed pale surface
                int dark = ExplorerUsesDarkMode() ? 1 : 0;
                DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
                // no DWM backdrop material
                var margins = new MARGINS { Left = 1, Right = 1, Top = 1, Bottom = 1 };
                // A one-pixel frame extension keeps the DWM shadow and rounded corners on a window
                // with no non-client area.
                DwmExtendFrameIntoClientArea(Handle, ref margins);
                int none = DWMSBT_NONE;
                DwmSetWindowAttribute(Handle, DWMWA_SYSTEMBACKDROP_TYPE, ref none, 4);
                // BackColor fills the resize padding, so it follows the same theme as the DWM
                // dark-mode flag.
                BackColor = WebAssets.TokenColour("win", ExplorerUsesDarkMode(), SystemColors.Window, "Explorer frame");
            }
            catch (Exception ex) { Log.Error("Explorer chrome (DWM) apply failed", ex); }
        }

        /// <summary>Re-applies the window chrome for Excel's current theme.</summary>
        internal void ReapplyChrome() => ApplyChrome();

        internal static void AppearanceChanged(ExplorerWindow except)
        {
            // The loop runs over a copy, because ApplyChrome or PushShellConfig may create or
            // dispose windows and change _all.
            foreach (var w in _all.ToArray())
                if (!ReferenceEquals(w, except) && !w.IsDisposed && w.IsHandleCreated)
                    try { w.ApplyChrome(); w._content.PushShellConfig(); }
                    catch (Exception ex) { Log.Error("A window could not follow the appearance change", ex); }
        }

        /// <summary>The Excel window that owns this window.</summary>
        internal IntPtr OwnerHwnd => _ownerHwnd;

        /// <summary>Lays the Explorer's window across its workbook's cell area.
        ///
        /// `save` stores the resulting bounds in the settings.</summary>
        internal void Park(bool save, IntPtr owner = default, bool measure = false)
        {
            if (_popup != null) return; // popups float where they were put
            try
            {
                if (owner == IntPtr.Zero) owner = _ownerHwnd != IntPtr.Zero ? _ownerHwnd : CurrentOwner();
                Rectangle grid;
                // The grid is measured afresh when saving, measuring or hidden; otherwise
                // ExplorerPark may reuse what it knows.
                if (ExplorerPark.GridOf(owner, save || measure || !Visible) is Rectangle g) grid = g;
                else
                {
                    if (save) Log.Info("Explorer park: Excel's window is minimised or could not be read; the Explorer stays where it is");
                    return;   // minimised: the workbook cannot be measured
                }
                // Bounds are assigned only when the plan differs, which avoids needless move
                // events and resize work.
                if (ExplorerPark.Plan(grid, MinimumSize) is Rectangle next && next != Bounds) Bounds = next;
                if (save) SaveBounds();
            }
            catch (Exception ex) { Log.Error("Explorer park failed", ex); }
        }

        /// <summary>Settings' hook: a watched setting changed, so the live window follows without being shown again.</summary>
        internal static void ParkSettingsChanged()
        {
            // the live window only
            var w = _live;
            if (w == null || w.IsDisposed || !w.Visible) return;
            ExplorerPark.Watch(w);
            if (ExplorerPark.ParksOnShow) w.Park(true);
        }

        // when the workbook that owns an Explorer window is about to close, move the window to an Excel window that outlives it
        internal static void ReownIfOwnedBy(Excel.Workbook closing)
        {
            try
            {
                // Only windows that already have an owner can be owned by the closing workbook.
                var mine = _all.Where(w => w != null && !w.IsDisposed && w.IsHandleCreated && w._ownerHwnd != IntPtr.Zero).ToList();
                if (mine.Count == 0) return;
                var closingHwnds = new System.Collections.Generic.HashSet<IntPtr>();
                foreach (Excel.Window win in closing.Windows) closingHwnds.Add(HwndOf(win));
                var ours = mine.Where(w => closingHwnds.Contains(w._ownerHwnd)).ToList();
                if (ours.Count == 0) return;

                // the first visible Excel window not being closed, else Excel's main window
                var target = IntPtr.Zero;
                foreach (Excel.Window win in ((Excel.Application)ExcelDnaUtil.Application).Windows)
                {
                    var h = HwndOf(win);
                    if (h == IntPtr.Zero || closingHwnds.Contains(h)) continue;
                    var vis = false; try { vis = win.Visible; } catch { }
                    if (vis) { target = h; break; }
                }
                // Excel's main window is the fallback, unless it belongs to the closing workbook
                // itself.
                if (target == IntPtr.Zero && !closingHwnds.Contains(ExcelDnaUtil.WindowHandle)) target = ExcelDnaUtil.WindowHandle;
                if (target == IntPtr.Zero)
                {
                    Log.Info("Explorer: its owner workbook is closing and no other Excel window can own it");
                    return;
                }

                foreach (var w in ours)
                {
                    // Setting GWLP_HWNDPARENT changes a top-level window's owner, not its parent;
                    // the window stays where it is.
                    SetWindowLongPtr(w.Handle, GWLP_HWNDPARENT, target);
                    w._ownerHwnd = target;
                }
                Log.Info(ours.Count + " cymelor window(s) re-owned to a surviving Excel window before their owner workbook closed");
            }
            catch (Exception ex) { Log.Error("Explorer could not move off the closing workbook's window", ex); }
        }

        private static IntPtr HwndOf(Excel.Window win)
        {
            // Hwnd comes back as a COM variant, so it is widened through Int64 before it becomes
            // an IntPtr; any failure gives IntPtr.Zero, which callers skip.
            try { return new IntPtr(Convert.ToInt64(win.Hwnd)); } catch { return IntPtr.Zero; }
        }

        /// <summary>Switching to another workbook: re-owns the focused popup, else the live Explorer, to the active Excel window.</summary>
        internal static void FollowActiveWindow()
        {
          try
          {
            var open = _all.Where(x => x != null && !x.IsDisposed && x.IsHandleCreated && x.Visible).ToList();
            if (open.Count == 0) return;
            // the popup the user is in, else the live Explorer
            var focused = GetForegroundWindow();
            // Only a popup that holds the foreground follows; otherwise the live Explorer follows
            // and the other popups keep their owner.
            var win = open.FirstOrDefault(x => x._popup != null && focused == x.Handle) ?? open.FirstOrDefault(x => x._popup == null);
            if (win == null) return;
            var owner = CurrentOwner();
            // A zero owner, or one that is already set, leaves the window as it is.
            if (owner == IntPtr.Zero || owner == win._ownerHwnd) return;
            SetWindowLongPtr(win.Handle, GWLP_HWNDPARENT, owner);
            win._ownerHwnd = owner;
            if (win._popup == null && ExplorerPark.Follows) win.Park(false, measure: true);
          }
          catch (Exception ex) { Log.Error("Explorer could not follow the navigation to another workbook", ex); }
        }

        private static IntPtr CurrentOwner()
        {
            // the active Excel window owns a floating window — Excel's main one is the fallback
            try
            {
                if (((Excel.Application)ExcelDnaUtil.Application).ActiveWindow is Excel.Window w)
                {
                    var h = new IntPtr(Convert.ToInt64(w.Hwnd));
                    if (h != IntPtr.Zero) return h;
                }
            }
            catch (Exception ex) { Log.Error("Explorer owner: ActiveWindow.Hwnd unavailable", ex); }
            return ExcelDnaUtil.WindowHandle;
        }

        /// <summary>Shows the floating Explorer and focuses its input.</summary>
        internal void ShowFloating()
        {
            var owner = CurrentOwner();
            // If CurrentOwner gives zero, the last known owner is passed instead.
            ExplorerActivation.BeforeActivate(Handle, owner != IntPtr.Zero ? owner : _ownerHwnd);
            // only the live Explorer parks (the popups float), and only when the setting asks
            if (_popup == null && ExplorerPark.ParksOnShow) Park(false, owner);
            if (!Visible)
            {
                // Show with an owner keeps the window above Excel and hides it with Excel when
                // Excel is minimised.
                Show(new Win32Owner(owner));
                _ownerHwnd = owner;
            }
            else if (owner != IntPtr.Zero && owner != _ownerHwnd)
            {
                // re-own the window when Excel's active window has changed
                try { SetWindowLongPtr(Handle, GWLP_HWNDPARENT, owner); _ownerHwnd = owner; }
                catch (Exception ex) { Log.Error("Explorer could not follow the active workbook window", ex); }
            }
            // Chrome and shell config are pushed on every show, because the theme may have changed
            // while the window was hidden.
            ApplyChrome();   // theme can change while hidden
            _content.PushShellConfig();
            if (_popup == null) ExplorerPark.Watch(this);   // the placement follows the grid from here
            Activate();
            ExplorerActivation.AfterActivate();
        }

        internal void HideFloating()
        {
            if (_popup == null) ExplorerPark.Unwatch();
            // Bounds are saved while the window is still visible and placed.
            SaveBounds();
            // refocus Excel first
            try
            {
              // The live Explorer hands focus to Excel's main window; a popup hands it to the
              // active Excel window.
              IntPtr target = _popup == null ? ExcelDnaUtil.WindowHandle : CurrentOwner();
              // Foreground is handed back before Hide, so Windows does not move activation to some
              // other application.
              if (target != IntPtr.Zero && !SetForegroundWindow(target))
                Log.Info("Explorer close: Windows declined to hand Excel the foreground");
            }
            catch (Exception ex) { Log.Error("Explorer close: refocusing Excel failed", ex); }
            ExplorerActivation.OnHiding();
            Hide();
            // A popup ends its own session and returns here; only the live Explorer clears paints,
            // keeping the ones the findings run still needs.
            if (_popup != null)
            {
                try { _popup.OnHidden(); }
                catch (Exception ex) { Log.Error("Ending " + _popup.Title + " on close failed", ex); }
                return;
            }
            try { Painting.HideEverything(FindingsRun.PaintToKeep()); }
            catch (Exception ex) { Log.Error("Clearing paints on Explorer close failed", ex); }
        }

        /// <summary>Title dragging — the mousedown is forwarded as a caption press.</summary>
        internal void BeginDrag()
        {
            try
            {
                ReleaseCapture();
                // The press is sent as a caption click after capture is released, so Windows runs
                // its own move loop with snapping.
                SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
            }
            catch (Exception ex) { Log.Error("Explorer drag failed", ex); }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            var check = _popup?.OnActivated;
            if (check == null) return;
            try
            {
                check();
            }
            catch (Exception ex) { Log.Error(_popup.Title + " activation check failed", ex); }
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_ACTIVATE:
                    ExplorerActivation.OnExplorerActivate(m.WParam, m.LParam);
                    break;
                case WM_NCCALCSIZE:
                    // borderless: no non-client area
                    if (m.WParam != IntPtr.Zero) { m.Result = IntPtr.Zero; return; }
                    break;
                case WM_NCHITTEST:
                    // Every hit test is answered here, so the ResizeBorder px padding acts as the
                    // resize edges.
                    m.Result = (IntPtr)HitTest(m.LParam);
                    return;
                case WM_DPICHANGED:
                    try
                    {
                        var suggested = Marshal.PtrToStructure<RECT>(m.LParam);
                        // The rect that Windows suggests is applied as it stands, so the window
                        // keeps its physical size on a screen with another scale.
                        SetWindowPos(Handle, IntPtr.Zero, suggested.Left, suggested.Top,
                            suggested.Right - suggested.Left, suggested.Bottom - suggested.Top, SWP_NOZORDER | SWP_NOACTIVATE);
                        m.Result = IntPtr.Zero;
                        return;
                    }
                    catch { break; }
            }
            base.WndProc(ref m);
        }

        /// <summary>Resize edges and corners of the frameless window.</summary>
        private int HitTest(IntPtr lParam)
        {
            // Screen coordinates are signed 16-bit values; the casts keep negative positions on
            // monitors left of or above the primary one.
            int x = (short)((long)lParam), y = (short)((long)lParam >> 16);
            var p = PointToClient(new Point(x, y));
            int w = ClientSize.Width, h = ClientSize.Height;
            bool onLeft = p.X <= ResizeBorder, onRight = p.X >= w - ResizeBorder;
            bool onTop = p.Y <= ResizeBorder, onBottom = p.Y >= h - ResizeBorder;
            bool nearLeft = p.X <= CornerGrab;
            bool nearTop = p.Y <= CornerGrab;
            // Corners come first. Within CornerGrab px of a corner, a point on either edge picks
            // the corner, so a 12 px corner is easier to grab than the 6 px edge.
            if (onTop && nearLeft || onLeft && nearTop) return HTTOPLEFT;
            if (onTop && (p.X >= w - CornerGrab) || onRight && nearTop) return HTTOPRIGHT;
            if (onBottom && nearLeft || onLeft && (p.Y >= h - CornerGrab)) return HTBOTTOMLEFT;
            if (onBottom && (p.X >= w - CornerGrab) || onRight && (p.Y >= h - CornerGrab)) return HTBOTTOMRIGHT;
            if (onLeft) return HTLEFT;
            if (onRight) return HTRIGHT;
            if (onTop) return HTTOP;
            if (onBottom) return HTBOTTOM;
            return HTCLIENT;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // A user close only hides the window, so the web view and its state survive;
                // closes for other reasons still dispose it.
                e.Cancel = true;   // close button = toggle off: keep the session alive
                HideFloating();
            }
            base.OnFormClosing(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) { HideFloating(); e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            // while parked, a drag or resize snaps back onto the workbook
            if (_popup == null && ExplorerPark.Follows) Park(false);
            SaveBounds();
        }

        void SaveBounds()
        {
            var b = Bounds;
            var saved = SavedBounds();
            // An unchanged position is not written, which avoids rewriting the settings file.
            if (saved != null && saved.Length == 4 && saved[0] == b.X && saved[1] == b.Y && saved[2] == b.Width && saved[3] == b.Height)
                return;
            var value = new[] { b.X, b.Y, b.Width, b.Height };
            if (_popup == null) Settings.Current.ExplorerWindowBounds = value;
            else Settings.Current.PopupWindowBounds[_popup.View] = value;   // per popup
            Settings.Save();
        }

        int[] SavedBounds() => _popup == null ? Settings.Current.ExplorerWindowBounds : (Settings.Current.PopupWindowBounds.TryGetValue(_popup.View, out var pb) ? pb : null);

        /// <summary>Sizes the window to fit its web content, kept on the current screen.</summary>
        internal void FitToContents(int webW, int webH)
        {
            try
            {
                // CSS → device pixels
                float s = Math.Max(1f, DeviceDpi / 96f);
                int widthPx = (int)Math.Ceiling(webW * s), heightPx = (int)Math.Ceiling(webH * s);
                int width = widthPx + Padding.Horizontal, height = heightPx + Padding.Vertical;
                var area = Screen.FromControl(this).WorkingArea;
                // The window keeps 16 px clear of the working area, but never shrinks below
                // MinimumSize, even when the screen is smaller.
                int fitW = Math.Max(MinimumSize.Width, Math.Min(width, area.Width - 16));
                int fitH = Math.Max(MinimumSize.Height, Math.Min(height, area.Height - 16));
                int left = Bounds.X, top = Bounds.Y;
                // Only the position moves, left or up, to fit the window on screen, and never past
                // the working area's origin.
                if (left + fitW > area.Right) left = Math.Max(area.Left, area.Right - fitW);
                if (top + fitH > area.Bottom) top = Math.Max(area.Top, area.Bottom - fitH);
                Bounds = new Rectangle(left, top, fitW, fitH);
                SaveBounds();
                Log.Info($"Explorer fit to contents: asked {webW}x{webH} css px (x{s:0.##}), window {fitW}x{fitH}" + (fitW != width || fitH != height ? " (clamped)" : ""));
            }
            catch (Exception ex) { Log.Error("Explorer fit-to-contents failed", ex); }
        }

        /// <summary>Reopens where it was put; otherwise near the right edge of the Excel window.
        ///
        /// A saved position is used only while it still overlaps a visible screen.</summary>
        private Rectangle InitialBounds()
        {
            var saved = SavedBounds();
            if (saved != null && saved.Length == 4)
            {
                // Saved sizes are floored to the minimum, 360x280; a window is kept if it overlaps
                // any screen's working area even in part.
                var r = new Rectangle(saved[0], saved[1], Math.Max(saved[2], 360), Math.Max(saved[3], 280));
                foreach (var sc in Screen.AllScreens)
                    if (sc.WorkingArea.IntersectsWith(r))
                        return r;
                Log.Info("Explorer window: saved bounds are off-screen — using default placement");
            }
            // Slot 2 shifts left 984 px. The Math.Max below stops it at Excel's left edge plus 8.
            int cascade = (_popup?.Slot ?? 0) * 492; // each popup opens just clear of the one at its left — its 480 px plus a gap
            if (GetWindowRect(ExcelDnaUtil.WindowHandle, out RECT excel))
            {
                // The height is the Excel height less 160, clamped to 280..640. For example, a
                // 1000 px Excel window gives 640.
                int height = Math.Max(280, Math.Min(640, excel.Bottom - excel.Top - 160));
                return new Rectangle(Math.Max(excel.Left + 8, excel.Right - 480 - 40 - cascade), excel.Top + 120, 480, height);
            }
            var area = Screen.PrimaryScreen.WorkingArea;
            return new Rectangle(Math.Max(area.Left + 8, area.Right - 480 - 40 - cascade), area.Top + 120, 480, 640);
        }

        // Excel's theme
        internal static bool ExplorerUsesDarkMode() => UiTheme.Dark;

        static ExplorerWindow _live; static bool _themeHooked;
        /// <summary>
        /// A minimised window does not count as open.
        /// </summary>
        internal bool IsOpen => !IsDisposed && Visible && WindowState != FormWindowState.Minimized;

        // IWin32Window for Win32 ownership only
        sealed class Win32Owner : IWin32Window
        {
            internal Win32Owner(IntPtr handle) => Handle = handle;
            public IntPtr Handle { get; }
        }
    }
}
