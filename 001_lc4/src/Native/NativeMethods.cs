/*
 * Changes and positions top-level windows through user32 and kernel32 calls on raw handles:
 * removing the frame, hiding a window from the task switcher, reading and rewriting the restore
 * rectangle, raising windows, starting a drag move and setting whole-window opacity. Both raising
 * methods share one pattern. A ForegroundThreadAttachment is held for the whole call, windows are
 * lifted in z-order without being activated, and only the final target is passed to
 * SetForegroundWindow. The attachment is released when the method returns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace lc4.Native
{
    internal static class NativeMethods
    {
        // -------------------------------------------------------------------------
        // Win32 structs
        // -------------------------------------------------------------------------

        [StructLayout(LayoutKind.Sequential)]
        private struct WINDOWPLACEMENT
        {
            /// <summary>
            /// Must hold the marshalled size of the struct before GetWindowPlacement or
            /// SetWindowPlacement is called; both placement methods below set it in the
            /// initializer.
            /// </summary>
            public int length;
            public int flags;
            public int showCmd;
            public POINT ptMinPosition;
            public POINT ptMaxPosition;
            /// <summary>
            /// The restore rectangle, stored as four edges rather than a size, which is why the
            /// placement methods convert between edges and width and height.
            /// </summary>
            public RECT rcNormalPosition;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        // -------------------------------------------------------------------------
        // Win32 constants
        // -------------------------------------------------------------------------

        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Index of the basic style word, as opposed to GWL_EXSTYLE for the extended one; the WS_
        /// bits below belong to the basic word and the WS_EX_ bits to the extended word.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const long WS_CAPTION = 0x00C00000L;
        private const long WS_THICKFRAME = 0x00040000L;
        private const long WS_MINIMIZEBOX = 0x00020000L;
        private const long WS_MAXIMIZEBOX = 0x00010000L;
        private const long WS_SYSMENU = 0x00080000L;
        private const long WS_BORDER = 0x00800000L;
        private const long WS_DLGFRAME = 0x00400000L;
        private const long WS_EX_TOOLWINDOW = 0x00000080L;
        /// <summary>
        /// The SWP_ flags tell SetWindowPos which arguments to ignore; with NOMOVE and NOSIZE set,
        /// callers can pass zeros for position and size.
        /// </summary>
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_FRAMECHANGED = 0x0020;
        /// <summary>
        /// Sent together with HTCAPTION by DragMoveWindow, so that a press anywhere is handled as a
        /// press on the title bar.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        
        /// <summary>
        /// SetLayeredWindowAttributes fails on a window that does not have this extended bit, so
        /// SetWindowOpacity adds it first.
        /// </summary>
        private const int WS_EX_LAYERED = 0x00080000;
        private const int HTCAPTION = 0x2;
        private const uint LWA_ALPHA = 0x2;
        /// <summary>
        /// A zero insert-after handle places the window above all non-topmost windows.
        /// </summary>
        private static readonly IntPtr HWND_TOP = IntPtr.Zero;

        // -------------------------------------------------------------------------
        // Win32 imports
        // -------------------------------------------------------------------------

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "GetWindowPlacement")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll", EntryPoint = "SetWindowPlacement")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Only the thread id is wanted, so callers pass IntPtr.Zero for the process id pointer.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();

        /// <summary>
        /// Used only through ForegroundThreadAttachment, which pairs every successful attach with a
        /// detach.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "AttachThreadInput")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();
        
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        
        /// <summary>
        /// These 32-bit style accessors are used only by SetWindowOpacity; the other style edits
        /// use the pointer-sized variants.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        
        [DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes", SetLastError = true)]
        private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);
        
        // -------------------------------------------------------------------------
        // Public API
        // -------------------------------------------------------------------------

        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet =  CharSet.Unicode)]
        public static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
        
        /// <summary>
        /// Hides the window from the taskbar.
        /// Prevents the window from appearing in the taskbar and the Alt+Tab switcher.
        /// </summary>
        public static void HideFromTaskSwitcher(IntPtr hWnd)
        {
            // Read-modify-write: the tool-window bit is ORed into the existing extended style, so
            // every other extended bit is kept.
            long ExStyle = GetWindowLongPtr(hWnd, GWL_EXSTYLE).ToInt64();
            ExStyle |= WS_EX_TOOLWINDOW;
            SetWindowLongPtr(hWnd, GWL_EXSTYLE, new IntPtr(ExStyle));
        }
        
        /// <summary>
        /// Removes the caption, all border styles, the resize frame and the
        /// system buttons from the underlying Win32 window.
        /// </summary>
        public static void RemoveWindowFrameCompletely(IntPtr hWnd)
        {
            // Only the seven listed bits are cleared; any other style bits the window has stay as
            // they were.
            long style = GetWindowLongPtr(hWnd, GWL_STYLE).ToInt64();

            // Remove caption, all border variants and the resize frame
            style &= ~(WS_CAPTION | WS_BORDER | WS_DLGFRAME | WS_THICKFRAME | WS_MINIMIZEBOX
                       | WS_MAXIMIZEBOX | WS_SYSMENU);

            SetWindowLongPtr(hWnd, GWL_STYLE, new IntPtr(style));

            // Force the frame change to take effect immediately
            uint flags = SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER
                       | SWP_FRAMECHANGED;

            // Without SWP_FRAMECHANGED, Windows keeps the cached non-client area and goes on
            // drawing the old frame. The zero coordinates are ignored because of NOMOVE and
            // NOSIZE.
            SetWindowPos(hWnd, IntPtr.Zero, 0, 0, 0, 0, flags);
        }

        /// <summary>
        /// Returns the restore (non-maximised) rectangle of the window in
        /// device pixels, as reported by WINDOWPLACEMENT.
        ///
        /// These are the values that will be used when the window is
        /// restored from maximised state.
        /// </summary>
        public static (int x, int y, int width, int height) GetNormalPlacement(IntPtr hWnd)
        {
            var wp = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
            GetWindowPlacement(hWnd, ref wp);
            var r = wp.rcNormalPosition;
            // Width and height are differences of edges: Left 100 and Right 900 give x 100 and
            // width 800.
            return (r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
        }

        /// <summary>
        /// Overwrites the restore rectangle in WINDOWPLACEMENT with the given
        /// physical pixel values.
        /// </summary>
        public static void FixRestoreBounds(IntPtr hWnd, Windows.Graphics.RectInt32 normalRect)
        {
            var wp = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
            // The struct is read first so that flags, showCmd and the minimized and maximized
            // positions are written back unchanged. If the read fails, nothing is written, so a
            // zeroed placement is never applied.
            if (!GetWindowPlacement(hWnd, ref wp)) return;

            // Converts the size back to edges: X 100 with Width 800 gives Left 100 and Right 900.
            wp.rcNormalPosition = new RECT
            {
                Left = normalRect.X,
                Top = normalRect.Y,
                Right = normalRect.X + normalRect.Width,
                Bottom = normalRect.Y + normalRect.Height
            };

            SetWindowPlacement(hWnd, ref wp);
        }
        
        /// <summary>
        /// SHOWWINDOW also shows a hidden window, while NOACTIVATE leaves activation to the
        /// SetForegroundWindow call that follows.
        /// </summary>
        private static void MoveToZOrderTop(IntPtr hWnd)
        {
            SetWindowPos(hWnd, HWND_TOP, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW | SWP_NOACTIVATE);
        }

        /// <summary>
        /// Reliably brings a window to the foreground, working around Windows
        /// focus-stealing prevention by temporarily attaching to the foreground
        /// window's thread input queue.
        /// </summary>
        public static void BringToFront(IntPtr hWnd)
        {
            // The attachment is disposed when the method returns, so input stays joined to the
            // foreground thread across both calls below.
            using var _ = ForegroundThreadAttachment.Attach();

            MoveToZOrderTop(hWnd);
            SetForegroundWindow(hWnd);
        }

        /// <summary>
        /// Brings all specified windows to the foreground, then ensures
        /// the main window is on top when you're done.
        /// </summary>
        public static void BringAllToFront(IReadOnlyList<IntPtr> hWnds, IntPtr mainHWnd)
        {
            // With an empty list the method returns at once, and even mainHWnd is not raised.
            if (hWnds.Count == 0)
                return;

            using var _ = ForegroundThreadAttachment.Attach();

            // Windows are raised in list order, so each one lands above the ones before it. The
            // main window is skipped here because it is raised last and must end above all of
            // them.
            foreach (var hWnd in hWnds)
            {
                if (hWnd != mainHWnd)
                    MoveToZOrderTop(hWnd);
            }

            MoveToZOrderTop(mainHWnd);
            SetForegroundWindow(mainHWnd);
        }
        
        public static void DragMoveWindow(IntPtr hwnd)
        {
            // Meant for a mouse-down handler: releasing capture and then sending a caption press
            // makes Windows run its standard move loop, as if the title bar had been grabbed.
            ReleaseCapture();
            SendMessage(hwnd, WM_NCLBUTTONDOWN, HTCAPTION, 0);
        }
        
        public static void SetWindowOpacity(IntPtr hwnd, float opacity)
        {
            // Opacity is scaled to 0..255 and truncated: 0.5 gives 127.5 and is stored as alpha
            // 127, while 1 gives 255.
            byte alpha = (byte)(opacity * 255);
            var currentEx = GetWindowLong(hwnd, GWL_EXSTYLE);
            SetWindowLong(hwnd, GWL_EXSTYLE, currentEx | WS_EX_LAYERED);

            // crKey is 0 because only LWA_ALPHA is passed; the colour key is then ignored and the
            // alpha applies to the whole window.
            SetLayeredWindowAttributes(hwnd, 0, alpha, LWA_ALPHA);
        }

        /// <summary>
        /// Temporarily attaches the current thread's input queue to the
        /// thread that owns the current foreground window.
        ///
        /// This is required before calling SetForegroundWindow when the
        /// calling process does not already own the foreground window.
        /// Without this, Windows silently blocks foreground switching
        /// to prevent focus-stealing.
        /// </summary>
        private readonly struct ForegroundThreadAttachment : IDisposable
        {
            /// <summary>
            /// True only if AttachThreadInput succeeded, so Dispose detaches only what Attach
            /// joined; a default instance detaches nothing.
            /// </summary>
            private readonly bool   _attached;
            /// <summary>
            /// The two thread ids are kept so that the detach call uses the same pair as the
            /// attach.
            /// </summary>
            private readonly uint   _currentThreadId;
            private readonly uint   _foregroundThreadId;

            private ForegroundThreadAttachment(bool attached, uint currentThreadId, uint foregroundThreadId)
            {
                _attached           = attached;
                _currentThreadId    = currentThreadId;
                _foregroundThreadId = foregroundThreadId;
            }

            public static ForegroundThreadAttachment Attach()
            {
                var fgWnd          = GetForegroundWindow();
                var fgThreadId     = GetWindowThreadProcessId(fgWnd, IntPtr.Zero);
                var currentThreadId = GetCurrentThreadId();

                var attached = false;
                // When this thread already owns the foreground window no attach is made, since a
                // thread cannot be attached to itself.
                if (fgThreadId != currentThreadId)
                    attached = AttachThreadInput(currentThreadId, fgThreadId, fAttach: true);

                return new ForegroundThreadAttachment(attached, currentThreadId, fgThreadId);
            }

            public void Dispose()
            {
                if (_attached)
                    AttachThreadInput(_currentThreadId, _foregroundThreadId, fAttach: false);
            }
        }
    }
}
