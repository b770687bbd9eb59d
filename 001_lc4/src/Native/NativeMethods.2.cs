/*
 * Wraps user32 and kernel32 calls to change window styles, read and rewrite the restore rectangle,
 * raise windows and give them focus, start a title-bar drag and set opacity. Style changes read
 * the current style word, add or clear bits and write it back, so bits not named stay as they
 * were. Raising goes through ForegroundThreadAttachment, which for the length of the call links
 * this thread's input to the foreground window's thread before SetForegroundWindow runs.
 */
using System;
using System.Collections.Generic;

namespace lc4.Native
{
    /// <summary>WinUI3 のウィンドウ操作に必要な Win32 API をまとめたクラス</summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Indexes that pick the extended style word and the style word in the get/set style calls.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int GWL_STYLE = -16;

        /// <summary>
        /// Frame bits; WS_CAPTION equals WS_BORDER | WS_DLGFRAME (0x00800000 | 0x00400000 =
        /// 0x00C00000).
        /// </summary>
        private const long WS_CAPTION = 0x00C00000L;
        private const long WS_THICKFRAME = 0x00040000L;
        private const long WS_MINIMIZEBOX = 0x00020000L;
        private const long WS_MAXIMIZEBOX = 0x00010000L;
        private const long WS_SYSMENU = 0x00080000L;
        private const long WS_BORDER = 0x00800000L;
        private const long WS_DLGFRAME = 0x00400000L;
        /// <summary>
        /// Tool windows are left out of the taskbar and the Alt+Tab list.
        /// </summary>
        private const long WS_EX_TOOLWINDOW = 0x00000080L;

        /// <summary>
        /// With SWP_NOMOVE and SWP_NOSIZE set, the zero position and size passed to SetWindowPos
        /// are ignored.
        /// </summary>
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_FRAMECHANGED = 0x0020;

        /// <summary>
        /// A left-button press on HTCAPTION makes the system treat the click as one on the title
        /// bar.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int WS_EX_LAYERED = 0x80000;
        private const int HTCAPTION = 0x2;
        /// <summary>
        /// Tells SetLayeredWindowAttributes to apply the alpha byte and not the color key.
        /// </summary>
        private const uint LWA_ALPHA = 0x00000002;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]      
        static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);
        
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowPlacement")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowPlacement")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(
            IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Passing IntPtr.Zero as the second argument returns only the thread id and writes no
        /// process id.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();

        /// <summary>
        /// Links or unlinks the input state of two threads; each successful link is later undone by
        /// the attachment's Dispose.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "AttachThreadInput")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// The 32-bit style accessors are used only by SetWindowOpacity.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes", SetLastError = true)]
        static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

        /// <summary>
        /// ORs WS_EX_TOOLWINDOW into the current extended style, keeping the other bits; a second
        /// call leaves the style unchanged.
        /// </summary>
        public static void HideFromTaskSwitcher(IntPtr hWnd)
        {
            long exStyle = GetWindowLongPtr(hWnd, GWL_EXSTYLE).ToInt64();
            exStyle |= WS_EX_TOOLWINDOW;
            SetWindowLongPtr(hWnd, GWL_EXSTYLE, new IntPtr(exStyle));
        }

        /// <summary>
        /// SetWindowPos with SWP_FRAMECHANGED follows the style write, because a style change alone
        /// does not make Windows recompute the frame; NOMOVE, NOSIZE and NOZORDER keep everything
        /// else.
        /// </summary>
        public static void RemoveWindowFrameCompletely(IntPtr hWnd)
        {
            long style = GetWindowLongPtr(hWnd, GWL_STYLE).ToInt64();
            style &= ~(WS_CAPTION | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_SYSMENU | WS_BORDER | WS_DLGFRAME);
            SetWindowLongPtr(hWnd, GWL_STYLE, new IntPtr(style));
            SetWindowPos(hWnd, IntPtr.Zero, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
        }

        /// <summary>ウィンドウの「本来の（最大化前の）」位置・サイズを取得する</summary>
        public static (int x, int y, int w, int h) GetNormalPlacement(IntPtr hWnd)
        {
            // length must hold the struct's marshalled size before GetWindowPlacement is called.
            var wp = new WINDOWPLACEMENT { length = System.Runtime.InteropServices.Marshal.SizeOf<WINDOWPLACEMENT>() };
            GetWindowPlacement(hWnd, ref wp);
            var r = wp.rcNormalPosition;
            // Width and height come from the edges: Left 100 and Right 900 give w = 800.
            return (r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
        }

        /// <summary>ウィンドウの「本来の（最大化前の）」位置・サイズを強制的に書き換える</summary>
        public static void FixRestoreBounds(IntPtr hWnd, Windows.Graphics.RectInt32 normalRect)
        {
            var wp = new WINDOWPLACEMENT { length = System.Runtime.InteropServices.Marshal.SizeOf<WINDOWPLACEMENT>() };
            // If the current placement cannot be read, nothing is written, so the fields not
            // replaced below always come from the window.
            if (!GetWindowPlacement(hWnd, ref wp)) return;

            // RectInt32 holds a size while RECT holds edges, so X 50 with Width 1280 becomes Right
            // 1330; show state and min/max points keep the values just read.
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
        /// A zero insert-after handle places the window at the top of the z-order.
        /// </summary>
        private static readonly IntPtr HWND_TOP = IntPtr.Zero;

        /// <summary>
        /// Raises and shows the window without moving, sizing or activating it; activation is left
        /// to SetForegroundWindow.
        /// </summary>
        private static void MoveToZOrderTop(IntPtr hWnd)
        {
            SetWindowPos(hWnd, HWND_TOP, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }

        /// <summary>ウィンドウを最前面に移動させ、入力フォーカスを確実に奪う</summary>
        public static void BringToFront(IntPtr hWnd)
        {
            // The link covers both calls below and is undone when the using scope ends.
            using var attachment = ForegroundThreadAttachment.Attach();
            MoveToZOrderTop(hWnd);
            SetForegroundWindow(hWnd);
        }

        /// <summary>一連のウィンドウを重なり順を変えずに最前面に持ってくる（mainHWnd が最後＝最前面）</summary>
        public static void BringAllToFront(IReadOnlyList<IntPtr> hWnds, IntPtr mainHWnd)
        {
            // An empty list returns here, so mainHWnd is not raised either.
            if (hWnds.Count == 0) return;
            using var attachment = ForegroundThreadAttachment.Attach();
            // mainHWnd 以外を先に前面へ送る（順序不問）
            foreach (var h in hWnds)
            {
                // mainHWnd is skipped here so it is raised only once, after all the others.
                if (h != mainHWnd) MoveToZOrderTop(h);
            }
            // mainHWnd は最後に前面へ送る（これが最前面になる）
            MoveToZOrderTop(mainHWnd);
            // mainHWnd is raised last whether or not hWnds contains it, and is the window given
            // focus.
            SetForegroundWindow(mainHWnd);
        }

        /// <summary>
        /// 既存の入力スレッドと前面ウィンドウのスレッドを一時的に関連付けることで、
        /// 他プロセスのウィンドウでも確実にフォーカスを奪えるようにするスコープ（AttachThreadInput ライフサイクル管理）
        /// </summary>
        private readonly struct ForegroundThreadAttachment : IDisposable
        {
            /// <summary>
            /// Records whether AttachThreadInput succeeded, so Dispose undoes only a link this
            /// scope made.
            /// </summary>
            private readonly bool _attached;
            private readonly uint _currentThreadId;
            private readonly uint _foregroundThreadId;

            private ForegroundThreadAttachment(bool attached, uint currentThreadId, uint foregroundThreadId)
            {
                _attached = attached;
                _currentThreadId = currentThreadId;
                _foregroundThreadId = foregroundThreadId;
            }

            public static ForegroundThreadAttachment Attach()
            {
                var foregroundWindow = GetForegroundWindow();
                var foregroundThreadId = GetWindowThreadProcessId(foregroundWindow, IntPtr.Zero);
                var currentThreadId = GetCurrentThreadId();
                var attached = false;
                // No link is made when the foreground window already belongs to this thread.
                if (foregroundThreadId != currentThreadId)
                {
                    attached = AttachThreadInput(currentThreadId, foregroundThreadId, true);
                }
                return new ForegroundThreadAttachment(attached, currentThreadId, foregroundThreadId);
            }

            /// <summary>
            /// Unlinks with the two thread ids stored by Attach; does nothing when no link was
            /// made.
            /// </summary>
            public void Dispose()
            {
                if (_attached)
                {
                    AttachThreadInput(_currentThreadId, _foregroundThreadId, false);
                }
            }
        }

        /// <summary>
        /// Releasing capture first lets the system take the mouse; the move it then starts follows
        /// the mouse until the left button is released.
        /// </summary>
        public static void DragMoveWindow(IntPtr hwnd)
        {
            ReleaseCapture();
            SendMessage(hwnd, WM_NCLBUTTONDOWN, HTCAPTION, 0);
        }

        public static void SetWindowOpacity(IntPtr hwnd, float opacity)
        {
            // The cast truncates: 0.5 gives 127.5, which becomes 127, and 1.0 gives 255.
            byte alpha = (byte)(opacity * 255);
            int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            // WS_EX_LAYERED must be set before layered attributes take effect; the OR keeps the
            // other extended bits.
            SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_LAYERED);
            // The color key 0 has no effect because only LWA_ALPHA is passed.
            SetLayeredWindowAttributes(hwnd, 0, alpha, LWA_ALPHA);
        }

        //-------------------------------------------
        // WindowPlacement 構造体
        //-------------------------------------------
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct POINT
        {
            public int X;
            public int Y;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Sequential layout matches the Win32 field order, so the struct can be passed by ref to
        /// Get/SetWindowPlacement.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct WINDOWPLACEMENT
        {
            public int length;
            public int flags;
            public int showCmd;
            public POINT ptMinPosition;
            public POINT ptMaxPosition;
            /// <summary>
            /// The window's normal (restored) bounds, stored as edges.
            /// </summary>
            public RECT rcNormalPosition;
        }
    }
}
