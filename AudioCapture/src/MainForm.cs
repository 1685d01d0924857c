/*
 * Hosts a borderless window whose whole interface is a WebView2 page, and connects that page to
 * native features: moving and resizing the window, zoom, saving files, downloads, remote requests,
 * license checks and MIDI input. Page messages arrive in OnWebMessageReceived, which dispatches
 * them by prefix to the other methods. Replies go back through PostToWeb or PostWebMessageAsString
 * on the UI thread. MIDI callbacks and the command queue run on their own threads and share static
 * state guarded by midiSettingsLock, queueLock, pipeLock and notePipeLock. OnFormLoad must create
 * the WebView2 core before MIDI devices are opened or messages flow, and a splash panel covers the
 * view until the page or a timer closes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Localization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AudioCapture
{
    /// <summary>
    /// Instance fields hold window, zoom and download state. The static fields at the end hold the
    /// MIDI, queue and pipe state shared by every callback thread. activeWebView lets the static
    /// MIDI callbacks reach the view assigned in OnFormLoad.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// HandleCommand sends this message with HtCaption after ReleaseCapture. The system then
        /// treats a press inside the page as a press on the title bar and runs its own window-move
        /// loop, which a borderless form has no other way to get.
        /// </summary>
        private const int WmNcLButtonDown = 161;
        private const int HtCaption = 2;
        /// <summary>
        /// Attribute ids for DwmSetWindowAttribute. ApplyWindowColor passes the dark-mode, caption
        /// and border ids, each with a four-byte int value.
        /// </summary>
        private const int DwmUseImmersiveDarkMode = 20;
        private const int DwmWindowCornerPreference = 33;
        private const int DwmBorderColor = 34;
        private const int DwmCaptionColor = 35;
        private const int DwmTextColor = 36;
        /// <summary>
        /// While the window is restored, UpdateLayout puts this many pixels of padding around the
        /// docked web view, and the form receives mouse events only in that uncovered strip.
        /// GetResizeEdge accepts points up to 8 pixels from an edge, but only the outer 6 of those
        /// actually reach it. The padding is zero when the window is maximized.
        /// </summary>
        private const int ResizeBorder = 6;
        /// <summary>
        /// midiInOpen flag telling winmm that the callback argument is a function, so the driver
        /// calls the MidiInProc delegate directly on its own thread.
        /// </summary>
        private const uint CallbackFunction = 0x30000;
        /// <summary>
        /// The only callback message that OnMidiInput and OnRawMidiInput process. Every other
        /// message the driver sends to the callback is ignored.
        /// </summary>
        private const uint MimData = 963u;
        private WebView2 webView;
        private SplashPanel splashPanel;
        private System.Windows.Forms.Timer splashTimer;
        private string userDataFolder;
        private Color backgroundColor;
        /// <summary>
        /// currentZoom is the factor actually being applied. targetZoom is the value that
        /// OnZoomTimerTick eases currentZoom toward after SetZoomPercent changes it.
        /// </summary>
        private double currentZoom;
        private double targetZoom;
        private System.Windows.Forms.Timer zoomTimer;
        /// <summary>
        /// Recorder started and stopped by page messages in OnWebMessageReceived. The bytes it
        /// returns are handed to SaveFile.
        /// </summary>
        public LoopbackRecorder Session;
        /// <summary>
        /// The form never uses FormWindowState.Maximized: "maximized" means Bounds equals the
        /// working area. This flag, not WindowState, therefore decides padding, edge resizing, the
        /// border painted in OnPaint and the zoom formula.
        /// </summary>
        private bool isMaximized;
        /// <summary>
        /// Bounds to return to when leaving the maximized state. It is kept current by edge
        /// dragging, by the maximize toggle and by the caption drag in HandleCommand.
        /// </summary>
        private Rectangle restoreBounds;
        /// <summary>
        /// Edge being dragged, using the codes GetResizeEdge returns: 0 none, 1 left, 2 right, 3
        /// top, 4 bottom, 5 top-left, 6 top-right, 7 bottom-left, 8 bottom-right.
        /// </summary>
        private int resizeEdge;
        /// <summary>
        /// Screen cursor position and window bounds captured at mouse down. Each move computes the
        /// new bounds from these fixed starting values, so rounding never builds up over a long
        /// drag.
        /// </summary>
        private Point resizeStartCursor;
        private Rectangle resizeStartBounds;
        /// <summary>
        /// Token of the most recent download. StartDownload cancels the previous token before
        /// replacing it, and the cancel message cancels whatever token is current. downloadLock
        /// guards both the swap and the cancel.
        /// </summary>
        private CancellationTokenSource downloadCancellation;
        private readonly object downloadLock;
        /// <summary>
        /// Initial folder for the next SaveFileDialog. It is updated from every path the user
        /// confirms. When it is empty or no longer exists, SaveFile falls back to the Music folder,
        /// then the Desktop.
        /// </summary>
        private string lastSaveDirectory;

        /// <summary>
        /// Builds the window in a fixed order. It computes centered restore bounds, fills the
        /// working area as the maximized state, adds the web view, and stacks the splash panel
        /// above it. The WebView2 core is not created here; that waits for the asynchronous Load
        /// handler. The splash timer closes the splash after 7.5 seconds even if the page never
        /// reports it is ready.
        /// </summary>
        public MainForm(string iconPath, string userDataFolder)
        {
            backgroundColor = Color.FromArgb(20, 24, 33);
            currentZoom = 1.0;
            targetZoom = 1.0;
            Session = new LoopbackRecorder();
            isMaximized = true;
            // Placeholder only; it is replaced below by bounds derived from the primary screen.
            restoreBounds = new Rectangle(120, 80, 1400, 820);
            resizeStartCursor = Point.Empty;
            resizeStartBounds = Rectangle.Empty;
            downloadLock = new object();
            lastSaveDirectory = StringResources.GetString17();
            this.userDataFolder = userDataFolder;
            Text = StringResources.GetString18();
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            MinimumSize = new Size(960, 580);
            BackColor = Color.FromArgb(13, 16, 22);
            DoubleBuffered = true;
            // A missing or unreadable icon file is skipped silently. The form keeps its default
            // Icon, and that is the icon the splash panel receives as its logo fallback.
            try
            {
                if (File.Exists(iconPath))
                {
                    Icon = new Icon(iconPath);
                }
            }
            catch
            {
            }
            Screen screen = Screen.PrimaryScreen;
            // Restore size is 80 percent of the primary working area, clamped to 1100–1440 wide
            // and 680–850 high, then centered. For a 1920×1040 working area: 1536 clamps to 1440,
            // 832 stays 832, left is (1920−1440)/2 = 240 and top is (1040−832)/2 = 104.
            int width = Math.Max(1100, Math.Min(1440, (int)(screen.WorkingArea.Width * 0.8)));
            int height = Math.Max(680, Math.Min(850, (int)(screen.WorkingArea.Height * 0.8)));
            restoreBounds = new Rectangle(screen.WorkingArea.Left + (screen.WorkingArea.Width - width) / 2, screen.WorkingArea.Top + (screen.WorkingArea.Height - height) / 2, width, height);
            WindowState = FormWindowState.Normal;
            base.Padding = new Padding(0);
            // Maximized is emulated by covering the working area rather than the full screen, so
            // the taskbar stays visible.
            Bounds = screen.WorkingArea;
            isMaximized = true;
            // The handle does not exist yet, so this only stores the color and sets BackColor.
            // OnHandleCreated calls it again to apply the DWM attributes.
            ApplyWindowColor(backgroundColor);
            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            webView.DefaultBackgroundColor = Color.FromArgb(11, 15, 23);
            Controls.Add(webView);
            // The splash panel works out its own base color from the theme or its background
            // image. The form and the web view then adopt that color, so nothing of a different
            // color shows around the splash or when it is removed.
            splashPanel = new SplashPanel(Icon);
            BackColor = splashPanel.GetBaseColor();
            webView.DefaultBackgroundColor = splashPanel.GetBaseColor();
            splashPanel.Dock = DockStyle.Fill;
            Controls.Add(splashPanel);
            // Both controls are docked to fill. Bringing the splash to the front makes it cover
            // the web view until CloseSplash removes it.
            splashPanel.BringToFront();
            splashTimer = new System.Windows.Forms.Timer();
            // Fallback of 7.5 seconds. The page normally closes the splash sooner through its
            // ready message.
            splashTimer.Interval = 7500;
            splashTimer.Tick += new EventHandler(OnSplashTimerTick);
            splashTimer.Start();
            base.Load += new EventHandler(OnFormLoad);
            FormClosing += new FormClosingEventHandler(OnFormClosingHandler);
            Resize += new EventHandler(OnFormResize);
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        [DllImport("winmm.dll")]
        private static extern uint midiInGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        private static extern uint midiInGetDevCaps(UIntPtr deviceId, out MIDIINCAPS caps, uint size);

        [DllImport("winmm.dll")]
        private static extern uint midiInOpen(out IntPtr handle, uint deviceId, MidiInProc callback, IntPtr instance, uint flags);

        [DllImport("winmm.dll")]
        private static extern uint midiInStart(IntPtr handle);

        [DllImport("winmm.dll")]
        private static extern uint midiInReset(IntPtr handle);

        [DllImport("winmm.dll")]
        private static extern uint midiInStop(IntPtr handle);

        [DllImport("winmm.dll")]
        private static extern uint midiInClose(IntPtr handle);

        /// <summary>
        /// Can be called from any thread and more than once, since both the page's ready message
        /// and the timer tick call it. It moves itself to the UI thread, then stops and disposes
        /// the timer and the panel. Each field is cleared before its object is disposed, so a later
        /// call finds nothing left to do.
        /// </summary>
        private void CloseSplash()
        {
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(CloseSplash));
                    return;
                }
                if (splashTimer != null)
                {
                    splashTimer.Stop();
                    splashTimer.Dispose();
                    splashTimer = null;
                }
                if (splashPanel != null)
                {
                    // The field is copied and set to null first. Code that checks splashPanel,
                    // such as the tint handler, then stops using the panel before it is disposed.
                    SplashPanel panel = splashPanel;
                    splashPanel = null;
                    panel.StopAnimation();
                    Controls.Remove(panel);
                    panel.Dispose();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps a client point to an edge code. Corners are tested before sides, so a point within
        /// 8 pixels of two edges gets a diagonal code. Example: in a 1400×820 client, (3, 815) is
        /// both left and bottom and returns 7. The method always returns 0 while maximized, which
        /// disables resizing entirely.
        /// </summary>
        private int GetResizeEdge(Point location)
        {
            if (isMaximized)
            {
                return 0;
            }
            bool left = location.X <= 8;
            bool right = location.X >= ClientSize.Width - 8;
            bool top = location.Y <= 8;
            bool bottom = location.Y >= ClientSize.Height - 8;
            if (top && left)
            {
                return 5;
            }
            if (top && right)
            {
                return 6;
            }
            if (bottom && left)
            {
                return 7;
            }
            if (bottom && right)
            {
                return 8;
            }
            if (left)
            {
                return 1;
            }
            if (right)
            {
                return 2;
            }
            if (top)
            {
                return 3;
            }
            if (bottom)
            {
                return 4;
            }
            return 0;
        }

        /// <summary>
        /// Starts an edge drag only for the left button, only when not maximized, and only inside
        /// an edge zone. Capturing the mouse keeps move and up events arriving after the cursor
        /// leaves the thin strip or the window.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left && !isMaximized)
            {
                int edge = GetResizeEdge(e.Location);
                if (edge != 0)
                {
                    resizeEdge = edge;
                    resizeStartCursor = Cursor.Position;
                    resizeStartBounds = Bounds;
                    Capture = true;
                }
            }
        }

        /// <summary>
        /// Has two roles. During an active drag it recomputes Bounds from the snapshot taken at
        /// mouse down; otherwise it sets the cursor shape for the hovered edge. While maximized it
        /// only resets the cursor.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (isMaximized)
            {
                if (Cursor != Cursors.Default)
                {
                    Cursor = Cursors.Default;
                }
                return;
            }
            if (resizeEdge != 0 && e.Button == MouseButtons.Left)
            {
                // Uses screen coordinates rather than e.Location, because the form itself moves
                // while a left or top edge is dragged and client coordinates would shift under the
                // cursor.
                Point cursor = Cursor.Position;
                int deltaX = cursor.X - resizeStartCursor.X;
                int deltaY = cursor.Y - resizeStartCursor.Y;
                int left = resizeStartBounds.X;
                int top = resizeStartBounds.Y;
                int width = resizeStartBounds.Width;
                int height = resizeStartBounds.Height;
                int minWidth = MinimumSize.Width;
                int minHeight = MinimumSize.Height;
                // For left-side codes the left edge moves and the right edge stays fixed. The
                // shift is capped at the start width minus the minimum width. Example: start width
                // 1400, minimum 960, cursor moved 600 right gives a shift of 440, width 960, and
                // left moved 440. A negative delta is not capped and grows the window.
                if (resizeEdge == 1 || resizeEdge == 5 || resizeEdge == 7)
                {
                    int maxShiftX = resizeStartBounds.Width - minWidth;
                    int shiftX = Math.Min(deltaX, maxShiftX);
                    left += shiftX;
                    width -= shiftX;
                }
                else if (resizeEdge == 2 || resizeEdge == 6 || resizeEdge == 8)
                {
                    // For right-side codes only the width changes, and it never drops below the
                    // minimum width.
                    width = Math.Max(minWidth, resizeStartBounds.Width + deltaX);
                }
                // The top edge follows the same rule as the left edge, with the shift capped at
                // the start height minus the minimum height so the bottom edge stays put.
                if (resizeEdge == 3 || resizeEdge == 5 || resizeEdge == 6)
                {
                    int maxShiftY = resizeStartBounds.Height - minHeight;
                    int shiftY = Math.Min(deltaY, maxShiftY);
                    top += shiftY;
                    height -= shiftY;
                }
                else if (resizeEdge == 4 || resizeEdge == 7 || resizeEdge == 8)
                {
                    height = Math.Max(minHeight, resizeStartBounds.Height + deltaY);
                }
                Bounds = new Rectangle(left, top, width, height);
                // Keeping restoreBounds equal to the dragged size means a later
                // maximize-and-restore returns to this size.
                restoreBounds = Bounds;
                return;
            }
            // Not dragging: the cursor shows which edge a press would grab. Codes 5 and 8 share
            // the NW–SE arrow, and 6 and 7 share the NE–SW arrow.
            int edge = GetResizeEdge(e.Location);
            switch (edge)
            {
                case 1:
                case 2:
                    Cursor = Cursors.SizeWE;
                    break;
                case 3:
                case 4:
                    Cursor = Cursors.SizeNS;
                    break;
                case 5:
                case 8:
                    Cursor = Cursors.SizeNWSE;
                    break;
                case 6:
                case 7:
                    Cursor = Cursors.SizeNESW;
                    break;
                default:
                    Cursor = Cursors.Default;
                    break;
            }
        }

        /// <summary>
        /// Ends the drag and releases capture. UpdateLayout then recomputes the web view zoom once
        /// for the final size instead of on every move.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (resizeEdge != 0)
            {
                resizeEdge = 0;
                Capture = false;
                UpdateLayout();
            }
        }

        /// <summary>
        /// Draws a one-pixel frame in the padding strip only while restored. The width and height
        /// are reduced by one because DrawRectangle includes its right and bottom edge pixels.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!isMaximized)
            {
                using (Pen pen = new Pen(Color.FromArgb(45, 55, 72), 1f))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
                }
            }
        }

        /// <summary>
        /// Keeps the padding in step with isMaximized and sets the web view zoom. It returns early
        /// while minimized, so the zoom computed for the visible size stays in place. Any exception
        /// is swallowed, because this runs from resize and navigation events.
        /// </summary>
        private void UpdateLayout()
        {
            try
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    return;
                }
                int border = isMaximized ? 0 : ResizeBorder;
                if (base.Padding.All != border)
                {
                    base.Padding = new Padding(border);
                }
                // Maximized uses the chosen zoom unchanged. Restored scales it by how much of the
                // screen the client covers, so the page layout shrinks with the window.
                if (webView != null && webView.CoreWebView2 != null)
                {
                    if (isMaximized)
                    {
                        webView.ZoomFactor = currentZoom;
                    }
                    else
                    {
                        Screen screen = Screen.FromHandle(Handle);
                        // Example on a 1920×1040 working area with a 1400×820 client and a border
                        // of 6: the available area is 1388×808. The ratios are 0.723 and 0.777, so
                        // the smaller, 0.723, applies. A zoom of 1.0 becomes 0.723, which lies
                        // inside the 0.4–1.25 clamp. The reference is at least 1366×768, so small
                        // screens do not enlarge the page.
                        double referenceWidth = Math.Max(1366.0, screen.WorkingArea.Width);
                        double referenceHeight = Math.Max(768.0, screen.WorkingArea.Height);
                        double availableWidth = Math.Max(600.0, ClientSize.Width - border * 2);
                        double availableHeight = Math.Max(400.0, ClientSize.Height - border * 2);
                        double ratio = Math.Min(availableWidth / referenceWidth, availableHeight / referenceHeight);
                        webView.ZoomFactor = Math.Max(0.4, Math.Min(1.25, currentZoom * ratio));
                    }
                }
                Invalidate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Extends the base creation parameters by OR-ing extra bits into Style and ClassStyle.
        /// Every bit the base Form sets is kept.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;
                createParams.Style |= 720896;
                createParams.ClassStyle |= 8;
                return createParams;
            }
        }

        /// <summary>
        /// Lets any thread send a string to the page. It does nothing once the form is disposed or
        /// before the WebView2 core exists. Calls from other threads are queued to the UI thread,
        /// and every exception is swallowed, so worker threads calling it never fail.
        /// </summary>
        private void PostToWeb(string message)
        {
            try
            {
                if (IsDisposed)
                {
                    return;
                }
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => PostToWeb(message)));
                    return;
                }
                if (webView != null && webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.PostWebMessageAsString(message);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts a URL only if it starts, case-insensitively, with one of three fixed prefixes.
        /// Null or blank input returns false. Callers that get false fall back to the first prefix
        /// rather than aborting.
        /// </summary>
        private static bool IsAllowedServerUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }
            return url.StartsWith(StringResources.GetString19(), StringComparison.OrdinalIgnoreCase) || url.StartsWith(StringResources.GetString20(), StringComparison.OrdinalIgnoreCase) || url.StartsWith(StringResources.GetString21(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs one request on a background thread and relays the result to the page. The body is
        /// posted with a success prefix; any failure is posted with an error prefix and the
        /// exception message. Timeouts are 10 seconds for both connecting and reading.
        /// </summary>
        private void StartRemoteFetch(string eventName, string eventValue, string eventExtra, string baseUrl)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    // An unaccepted base URL is replaced by the first accepted prefix as is. An
                    // accepted one has its trailing slashes trimmed before the fixed path is
                    // appended.
                    string root = !IsAllowedServerUrl(baseUrl) ? StringResources.GetString19() : baseUrl.TrimEnd('/');
                    // Each of the three values is escaped with Uri.EscapeDataString, so separators
                    // inside them cannot split or extend the query. A null name and a null extra
                    // value get resource defaults, and a blank value gets its own default.
                    string text = root + StringResources.GetString310() + Uri.EscapeDataString(eventName ?? StringResources.GetString311()) + StringResources.GetString312() + Uri.EscapeDataString(string.IsNullOrWhiteSpace(eventValue) ? StringResources.GetString118() : eventValue) + StringResources.GetString313() + Uri.EscapeDataString(eventExtra ?? StringResources.GetString17());
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(text);
                    httpWebRequest.Method = StringResources.GetString314();
                    httpWebRequest.UserAgent = StringResources.GetString315();
                    httpWebRequest.Timeout = 10000;
                    httpWebRequest.ReadWriteTimeout = 10000;
                    using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                        using (Stream responseStream = httpWebResponse.GetResponseStream())
                        {
                            using (StreamReader streamReader = new StreamReader(responseStream, Encoding.UTF8))
                            {
                                string body = streamReader.ReadToEnd();
                                // Two fixed substitutions and a trim reshape the response text
                                // before it is sent to the page as a single message.
                                body = body.Replace(StringResources.GetString155(), StringResources.GetString17()).Replace(StringResources.GetString49(), StringResources.GetString156()).Trim();
                                PostToWeb(StringResources.GetString316() + body);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    PostToWeb(StringResources.GetString317() + (ex.Message ?? StringResources.GetString318()));
                }
            });
            // Background threads do not keep the process alive if the window closes while a
            // request is still pending.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Sends one UTF-8 body to a fixed path under the base URL on a background thread, with
        /// 8-second timeouts. Nothing is reported back: the response is disposed unread and every
        /// failure is ignored. An empty or blank payload returns before any thread is created.
        /// </summary>
        private void StartRemotePost(string baseUrl, string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                return;
            }
            Thread thread = new Thread(() =>
            {
                try
                {
                    string root = !IsAllowedServerUrl(baseUrl) ? StringResources.GetString19() : baseUrl.TrimEnd('/');
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(root + StringResources.GetString319());
                    httpWebRequest.Method = StringResources.GetString320();
                    httpWebRequest.ContentType = StringResources.GetString218();
                    httpWebRequest.UserAgent = StringResources.GetString315();
                    httpWebRequest.Timeout = 8000;
                    httpWebRequest.ReadWriteTimeout = 8000;
                    byte[] bytes = Encoding.UTF8.GetBytes(payload);
                    // ContentLength is the encoded byte count, not the character count, so
                    // payloads with non-ASCII text are sent complete.
                    httpWebRequest.ContentLength = bytes.Length;
                    using (Stream requestStream = httpWebRequest.GetRequestStream())
                    {
                        requestStream.Write(bytes, 0, bytes.Length);
                    }
                    using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                    }
                }
                catch
                {
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Checks the URL against three prefixes and posts an error message to the page if none
        /// matches. It then cancels any running download and starts a worker thread. The worker
        /// streams into a partial file in a temporary subfolder, reports progress, optionally
        /// checks a SHA-256, and renames the file to its final name. The page is told the final
        /// path or why it failed.
        /// </summary>
        private void StartDownload(string downloadUrl, string expectedSha256, string fileName)
        {
            if (string.IsNullOrWhiteSpace(downloadUrl) || (!downloadUrl.StartsWith(StringResources.GetString22(), StringComparison.OrdinalIgnoreCase) && !downloadUrl.StartsWith(StringResources.GetString20(), StringComparison.OrdinalIgnoreCase) && !downloadUrl.StartsWith(StringResources.GetString21(), StringComparison.OrdinalIgnoreCase)))
            {
                PostToWeb(StringResources.GetString23());
                return;
            }
            CancellationTokenSource cancellation;
            // Only one token is current at a time. Each worker keeps its own cancellation local,
            // so starting a new download only signals the older worker, which notices at its next
            // read and removes its partial file.
            lock (downloadLock)
            {
                try
                {
                    if (downloadCancellation != null)
                    {
                        downloadCancellation.Cancel();
                    }
                }
                catch
                {
                }
                cancellation = new CancellationTokenSource();
                downloadCancellation = cancellation;
            }
            Thread thread = new Thread(() =>
            {
                string folder = Path.Combine(Path.GetTempPath(), StringResources.GetString124());
                // Every character that is invalid in a file name becomes '_'; for example "a/b:c"
                // becomes "a_b_c". A blank name uses a resource default.
                string safeName = string.IsNullOrWhiteSpace(fileName) ? StringResources.GetString321() : fileName.Trim();
                char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
                foreach (char oldChar in invalidFileNameChars)
                {
                    safeName = safeName.Replace(oldChar, '_');
                }
                // The target is a fixed prefix, the cleaned name and a fixed suffix. The partial
                // file adds one more suffix. Leftovers of both from earlier attempts are deleted
                // first, so only the current download can produce the target.
                string targetPath = Path.Combine(folder, StringResources.GetString322() + safeName + StringResources.GetString125());
                string partialPath = targetPath + StringResources.GetString323();
                try
                {
                    Directory.CreateDirectory(folder);
                    if (File.Exists(partialPath))
                    {
                        File.Delete(partialPath);
                    }
                    if (File.Exists(targetPath))
                    {
                        File.Delete(targetPath);
                    }
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(downloadUrl);
                    httpWebRequest.Method = StringResources.GetString314();
                    httpWebRequest.AllowAutoRedirect = true;
                    httpWebRequest.UserAgent = StringResources.GetString315();
                    httpWebRequest.Timeout = 30000;
                    httpWebRequest.ReadWriteTimeout = 30000;
                    using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                        long contentLength = httpWebResponse.ContentLength;
                        long received = 0L;
                        Stopwatch stopwatch = Stopwatch.StartNew();
                        long lastReport = 0L;
                        using (Stream responseStream = httpWebResponse.GetResponseStream())
                        {
                            using (FileStream fileStream = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                byte[] buffer = new byte[65536];
                                int read;
                                while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    // Cancellation is checked after each read and before that
                                    // chunk is written. The partial file is closed and deleted,
                                    // and the cancelled message is posted.
                                    if (cancellation.IsCancellationRequested)
                                    {
                                        try
                                        {
                                            fileStream.Close();
                                        }
                                        catch
                                        {
                                        }
                                        try
                                        {
                                            if (File.Exists(partialPath))
                                            {
                                                File.Delete(partialPath);
                                            }
                                        }
                                        catch
                                        {
                                        }
                                        PostToWeb(StringResources.GetString121());
                                        return;
                                    }
                                    fileStream.Write(buffer, 0, read);
                                    received += read;
                                    long elapsedMilliseconds = stopwatch.ElapsedMilliseconds;
                                    // Progress is posted at most once every 150 ms. Example:
                                    // 3,145,728 of 10,485,760 bytes after 2,000 ms gives 30
                                    // percent and 3 MiB / 2 s = 1.5. When the server sends no
                                    // length, ContentLength is not positive, percent stays 0 and
                                    // the received count doubles as the total.
                                    if (elapsedMilliseconds - lastReport >= 150)
                                    {
                                        lastReport = elapsedMilliseconds;
                                        int percent = (contentLength > 0) ? ((int)Math.Min(100L, received * 100 / contentLength)) : 0;
                                        double speed = (elapsedMilliseconds > 0) ? (received / 1048576.0 / (elapsedMilliseconds / 1000.0)) : 0.0;
                                        PostToWeb(string.Format(CultureInfo.InvariantCulture, StringResources.GetString324(), percent, received, (contentLength > 0) ? contentLength : received, speed));
                                    }
                                }
                            }
                        }
                        // A final progress message with the complete counts, sent after the stream
                        // ends, since the throttled updates may have skipped the last chunks.
                        PostToWeb(string.Format(CultureInfo.InvariantCulture, StringResources.GetString325(), received, (contentLength > 0) ? contentLength : received));
                    }
                    // Catches a cancellation that arrived after the last read, before verification
                    // or the rename can run.
                    if (cancellation.IsCancellationRequested)
                    {
                        try
                        {
                            if (File.Exists(partialPath))
                            {
                                File.Delete(partialPath);
                            }
                        }
                        catch
                        {
                        }
                        PostToWeb(StringResources.GetString121());
                        return;
                    }
                    PostToWeb(StringResources.GetString326());
                    // Verification runs only when a hash was supplied. The file's digest is
                    // rendered byte by byte with a resource format string and compared with the
                    // trimmed expected value, ignoring case. On a mismatch the partial file is
                    // deleted and an error is posted.
                    if (!string.IsNullOrWhiteSpace(expectedSha256))
                    {
                        string actualHash;
                        using (SHA256 sha = SHA256.Create())
                        {
                            using (FileStream inputStream = File.OpenRead(partialPath))
                            {
                                byte[] hash = sha.ComputeHash(inputStream);
                                StringBuilder stringBuilder = new StringBuilder(hash.Length * 2);
                                foreach (byte value in hash)
                                {
                                    stringBuilder.Append(value.ToString(StringResources.GetString327()));
                                }
                                actualHash = stringBuilder.ToString();
                            }
                        }
                        if (!string.Equals(actualHash, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                if (File.Exists(partialPath))
                                {
                                    File.Delete(partialPath);
                                }
                            }
                            catch
                            {
                            }
                            PostToWeb(StringResources.GetString328());
                            return;
                        }
                    }
                    // The partial file becomes the target only after the download finished and the
                    // hash check passed, so a file at the target path is always complete.
                    if (File.Exists(targetPath))
                    {
                        File.Delete(targetPath);
                    }
                    File.Move(partialPath, targetPath);
                    PostToWeb(StringResources.GetString329() + targetPath);
                }
                catch (Exception ex)
                {
                    // Any failure removes the partial file. The error is posted only if the
                    // download was not cancelled, because the cancel path has already told the
                    // page.
                    try
                    {
                        if (File.Exists(partialPath))
                        {
                            File.Delete(partialPath);
                        }
                    }
                    catch
                    {
                    }
                    if (!cancellation.IsCancellationRequested)
                    {
                        PostToWeb(StringResources.GetString128() + ex.Message);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// MIDI devices are closed first, so no driver callback fires while the helper processes
        /// are being stopped.
        /// </summary>
        private void OnFormClosingHandler(object sender, FormClosingEventArgs e)
        {
            try
            {
                CloseMidiDevices();
            }
            catch
            {
            }
            Bootstrap.StopHelperProcesses();
        }

        /// <summary>
        /// Once the handle exists, the DWM colors can be applied. The window is also snapped to the
        /// working area of whichever screen now holds it.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ApplyWindowColor(backgroundColor);
            if (isMaximized)
            {
                Screen screen = Screen.FromHandle(Handle);
                Bounds = screen.WorkingArea;
            }
        }

        /// <summary>
        /// Window commands from the page. The text is trimmed and upper-cased with the invariant
        /// culture, then compared with four pairs of resource strings: minimize, toggle maximized,
        /// close, and caption drag. Anything else is ignored. Calls from other threads are queued
        /// to the UI thread first.
        /// </summary>
        public void HandleCommand(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => HandleCommand(command)));
                return;
            }
            string text = command.Trim().ToUpperInvariant();
            if (text == StringResources.GetString24() || text == StringResources.GetString25())
            {
                WindowState = FormWindowState.Minimized;
                return;
            }
            if (text == StringResources.GetString26() || text == StringResources.GetString27())
            {
                Screen screen = Screen.FromHandle(Handle);
                // Un-minimize first so the following Bounds change applies to a visible window.
                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Normal;
                }
                if (isMaximized)
                {
                    isMaximized = false;
                    base.Padding = new Padding(ResizeBorder);
                    // Stored bounds below the 960×580 minimum size are replaced by the same
                    // centered 80 percent default the constructor computes.
                    if (restoreBounds.Width < 960 || restoreBounds.Height < 580)
                    {
                        int width = Math.Max(1100, Math.Min(1440, (int)(screen.WorkingArea.Width * 0.8)));
                        int height = Math.Max(680, Math.Min(850, (int)(screen.WorkingArea.Height * 0.8)));
                        restoreBounds = new Rectangle(screen.WorkingArea.Left + (screen.WorkingArea.Width - width) / 2, screen.WorkingArea.Top + (screen.WorkingArea.Height - height) / 2, width, height);
                    }
                    Bounds = restoreBounds;
                }
                else
                {
                    // Entering maximized saves the current bounds so the next toggle can return to
                    // them.
                    restoreBounds = Bounds;
                    isMaximized = true;
                    base.Padding = new Padding(0);
                    Bounds = screen.WorkingArea;
                }
                UpdateLayout();
                if (webView != null)
                {
                    webView.Dock = DockStyle.Fill;
                    webView.Refresh();
                }
            }
            else
            {
                if (text == StringResources.GetString28() || text == StringResources.GetString29())
                {
                    Close();
                    return;
                }
                if (text != StringResources.GetString30() && text != StringResources.GetString31())
                {
                    return;
                }
                try
                {
                    // Dragging while maximized first restores the window under the cursor, keeping
                    // the cursor at the same relative horizontal position. Example: working area
                    // 0–1920, cursor x 960 gives relativeX 0.5. With a width of 1440 the new left
                    // is 960 − 720 = 240, and top is the cursor y minus 18 but never above the
                    // working area.
                    if (isMaximized)
                    {
                        Point position = Cursor.Position;
                        Screen screen = Screen.FromPoint(position);
                        // The fallback size here is at least 1200×720 or 80 percent of the screen
                        // under the cursor, which is a different rule from the toggle's default.
                        int width = (restoreBounds.Width >= 960) ? restoreBounds.Width : Math.Max(1200, (int)(screen.WorkingArea.Width * 0.8));
                        int height = (restoreBounds.Height >= 580) ? restoreBounds.Height : Math.Max(720, (int)(screen.WorkingArea.Height * 0.8));
                        double relativeX = (double)(position.X - screen.WorkingArea.Left) / Math.Max(1, screen.WorkingArea.Width);
                        isMaximized = false;
                        base.Padding = new Padding(ResizeBorder);
                        Bounds = new Rectangle(position.X - (int)(width * relativeX), Math.Max(screen.WorkingArea.Top, position.Y - 18), width, height);
                        restoreBounds = Bounds;
                        UpdateLayout();
                    }
                    // Releasing capture and then posting a caption press hands the move to the
                    // system, which tracks the mouse until the button is released.
                    ReleaseCapture();
                    SendMessage(Handle, WmNcLButtonDown, HtCaption, 0);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Shows a save dialog and writes the data, returning the chosen path. Cancelling returns
        /// one resource string and an error returns another, after a message box. Calls from other
        /// threads use a synchronous Invoke so the result can be returned. A format string matching
        /// the second format selects filter 2; anything else selects filter 1.
        /// </summary>
        public string SaveFile(byte[] data, string suggestedName, string format)
        {
            if (InvokeRequired)
            {
                return (string)Invoke(new Func<string>(() => SaveFile(data, suggestedName, format)));
            }
            try
            {
                using (SaveFileDialog saveFileDialog = new SaveFileDialog())
                {
                    saveFileDialog.Title = StringResources.GetString32();
                    saveFileDialog.Filter = StringResources.GetString33();
                    bool secondFormat = string.Equals(format, StringResources.GetString34(), StringComparison.OrdinalIgnoreCase);
                    saveFileDialog.FilterIndex = (secondFormat ? 2 : 1);
                    saveFileDialog.DefaultExt = (secondFormat ? StringResources.GetString34() : StringResources.GetString35());
                    saveFileDialog.AddExtension = true;
                    saveFileDialog.OverwritePrompt = true;
                    // The last folder used wins. Otherwise the Music folder is used, and the
                    // Desktop if Music does not exist.
                    if (!string.IsNullOrEmpty(lastSaveDirectory) && Directory.Exists(lastSaveDirectory))
                    {
                        saveFileDialog.InitialDirectory = lastSaveDirectory;
                    }
                    else
                    {
                        string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                        saveFileDialog.InitialDirectory = (Directory.Exists(folderPath) ? folderPath : Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                    }
                    // With no suggested name, the default is a prefix plus the current local time
                    // in a resource format plus the extension of the chosen format.
                    saveFileDialog.FileName = (string.IsNullOrEmpty(suggestedName) ? (StringResources.GetString36() + DateTime.Now.ToString(StringResources.GetString37()) + (secondFormat ? StringResources.GetString39() : StringResources.GetString38())) : suggestedName);
                    // Activating the form first makes the owned dialog appear in front of it
                    // rather than behind other windows.
                    Activate();
                    BringToFront();
                    if (saveFileDialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(saveFileDialog.FileName))
                    {
                        return StringResources.GetString40();
                    }
                    string path = saveFileDialog.FileName;
                    try
                    {
                        lastSaveDirectory = Path.GetDirectoryName(path);
                    }
                    catch
                    {
                    }
                    // The second format is used if the path has its extension or filter 2 was left
                    // selected. The extension is then rewritten to match, so the file content and
                    // its extension always agree. A name typed with the other extension is changed
                    // rather than rejected.
                    bool useSecondFormat = path.EndsWith(StringResources.GetString39(), StringComparison.OrdinalIgnoreCase) || saveFileDialog.FilterIndex == 2;
                    if (useSecondFormat && !path.EndsWith(StringResources.GetString39(), StringComparison.OrdinalIgnoreCase))
                    {
                        path = Path.ChangeExtension(path, StringResources.GetString39());
                    }
                    else if (!useSecondFormat && !path.EndsWith(StringResources.GetString38(), StringComparison.OrdinalIgnoreCase))
                    {
                        path = Path.ChangeExtension(path, StringResources.GetString38());
                    }
                    // The first format writes the bytes unchanged. The second first tries
                    // WavFileWriter.EncodeToFile and returns as soon as it succeeds.
                    if (!useSecondFormat)
                    {
                        File.WriteAllBytes(path, data);
                        return path;
                    }
                    if (WavFileWriter.EncodeToFile(data, path))
                    {
                        return path;
                    }
                    // Fallback path: the raw bytes go to a uniquely named temp file, and the
                    // helper executable is run with the temp path and target path as quoted
                    // arguments, waiting at most 30 seconds.
                    string tempPath = Path.Combine(Path.GetTempPath(), StringResources.GetString41() + Guid.NewGuid().ToString(StringResources.GetString42()) + StringResources.GetString38());
                    try
                    {
                        File.WriteAllBytes(tempPath, data);
                        string helperPath = Bootstrap.FindHelperExecutable();
                        if (!string.IsNullOrEmpty(helperPath) && File.Exists(helperPath))
                        {
                            ProcessStartInfo startInfo = new ProcessStartInfo
                            {
                                FileName = helperPath,
                                Arguments = StringResources.GetString43() + '"' + tempPath + '"' + StringResources.GetString44() + '"' + path + '"',
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                WindowStyle = ProcessWindowStyle.Hidden
                            };
                            using (Process process = Process.Start(startInfo))
                            {
                                if (process != null)
                                {
                                    process.WaitForExit(30000);
                                }
                            }
                        }
                        // If the helper is missing, failed or timed out without producing a file,
                        // the raw bytes are written under the chosen name so the user still gets a
                        // file. The temp file is always removed in the finally block.
                        if (!File.Exists(path))
                        {
                            File.WriteAllBytes(path, data);
                        }
                    }
                    finally
                    {
                        try
                        {
                            if (File.Exists(tempPath))
                            {
                                File.Delete(tempPath);
                            }
                        }
                        catch
                        {
                        }
                    }
                    return path;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, StringResources.GetString45() + ex.Message, StringResources.GetString18(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return StringResources.GetString46();
            }
        }

        /// <summary>
        /// Applies zoom using the same formula as UpdateLayout, without changing the padding. It
        /// skips the assignment when the change is under 0.0005, so the easing timer does not set
        /// an identical zoom factor every 16 ms.
        /// </summary>
        private void ApplyZoom()
        {
            try
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    return;
                }
                if (webView == null || webView.CoreWebView2 == null)
                {
                    return;
                }
                double zoom;
                if (isMaximized)
                {
                    zoom = currentZoom;
                }
                else
                {
                    int border = ResizeBorder;
                    Screen screen = Screen.FromHandle(Handle);
                    double referenceWidth = Math.Max(1366.0, screen.WorkingArea.Width);
                    double referenceHeight = Math.Max(768.0, screen.WorkingArea.Height);
                    double availableWidth = Math.Max(600.0, ClientSize.Width - border * 2);
                    double availableHeight = Math.Max(400.0, ClientSize.Height - border * 2);
                    double ratio = Math.Min(availableWidth / referenceWidth, availableHeight / referenceHeight);
                    zoom = Math.Max(0.4, Math.Min(1.25, currentZoom * ratio));
                }
                if (Math.Abs(webView.ZoomFactor - zoom) > 0.0005)
                {
                    webView.ZoomFactor = zoom;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the easing timer once on first use and leaves starting it to SetZoomPercent. The
        /// 16 ms interval gives roughly 60 updates a second.
        /// </summary>
        private void EnsureZoomTimer()
        {
            if (zoomTimer != null)
            {
                return;
            }
            zoomTimer = new System.Windows.Forms.Timer();
            zoomTimer.Interval = 16;
            zoomTimer.Tick += new EventHandler(OnZoomTimerTick);
        }

        /// <summary>
        /// Clamps the request to 90–115 percent; for example 130 becomes 1.15. A change of 0.002 or
        /// less is applied at once. A larger one sets targetZoom and starts the easing timer. The
        /// work runs on the UI thread because it touches the timer and the web view.
        /// </summary>
        public void SetZoomPercent(int percent)
        {
            if (percent < 90)
            {
                percent = 90;
            }
            if (percent > 115)
            {
                percent = 115;
            }
            double value = percent / 100.0;
            Action action = delegate
            {
                targetZoom = value;
                if (Math.Abs(targetZoom - currentZoom) <= 0.002)
                {
                    currentZoom = targetZoom;
                    ApplyZoom();
                }
                else
                {
                    EnsureZoomTimer();
                    if (!zoomTimer.Enabled)
                    {
                        zoomTimer.Start();
                    }
                }
            };
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Adds a command for the single consumer thread. The thread is created lazily inside
        /// queueLock, so concurrent first callers cannot start two. The signal is set after the
        /// lock is released, and AboveNormal priority keeps note commands prompt while the UI is
        /// busy.
        /// </summary>
        private static void EnqueueCommand(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return;
            }
            lock (queueLock)
            {
                if (queueThread == null)
                {
                    queueThread = new Thread(CommandQueueLoop);
                    queueThread.IsBackground = true;
                    queueThread.Priority = ThreadPriority.AboveNormal;
                    queueThread.Start();
                }
                commandQueue.Enqueue(command);
            }
            queueSignal.Set();
        }

        /// <summary>
        /// Applies a settings message of at least 17 '|'-separated fields; shorter messages are
        /// ignored. Field 0 is the prefix, fields 1–16 map in order to the settings below, and
        /// fields 17 and 18 are optional. Everything is assigned under midiSettingsLock, so
        /// OnMidiInput never sees a half-updated set.
        /// </summary>
        private static void ApplyMidiSettings(string message)
        {
            try
            {
                string[] parts = message.Split('|');
                if (parts.Length < 17)
                {
                    return;
                }
                string commands = StringResources.GetString17();
                lock (midiSettingsLock)
                {
                    string previousVoice1 = voice1Name;
                    string previousVoice2 = voice2Name;
                    midiEnabled = (parts[1] == StringResources.GetString47());
                    splitEnabled = (parts[2] == StringResources.GetString47());
                    // int.TryParse writes 0 when parsing fails, so a malformed number sets that
                    // setting to 0 rather than keeping its previous value.
                    int.TryParse(parts[3], out splitPoint);
                    int.TryParse(parts[4], out transpose);
                    int.TryParse(parts[5], out velocityCurve);
                    int.TryParse(parts[6], out fixedVelocity);
                    voice1Enabled = (parts[7] == StringResources.GetString47());
                    voice1Name = (parts[8] ?? StringResources.GetString17()).Trim();
                    int.TryParse(parts[9], out voice1ParamA);
                    int.TryParse(parts[10], out voice1ParamB);
                    int.TryParse(parts[11], out voice1Octave);
                    voice2Enabled = (parts[12] == StringResources.GetString47());
                    voice2Name = (parts[13] ?? StringResources.GetString17()).Trim();
                    int.TryParse(parts[14], out voice2ParamA);
                    int.TryParse(parts[15], out voice2ParamB);
                    int.TryParse(parts[16], out voice2Octave);
                    // When these trailing fields are absent, both external flags become false.
                    voice1External = (parts.Length >= 18 && parts[17] == StringResources.GetString47());
                    voice2External = (parts.Length >= 19 && parts[18] == StringResources.GetString47());
                    StringBuilder stringBuilder = new StringBuilder();
                    // Only voice names that are enabled, non-empty and different from before,
                    // ignoring case, produce a command. Resending the same settings therefore
                    // sends nothing.
                    if (voice1Enabled && voice1Name.Length > 0 && !string.Equals(voice1Name, previousVoice1, StringComparison.OrdinalIgnoreCase))
                    {
                        stringBuilder.Append(StringResources.GetString48()).Append(voice1Name).Append(StringResources.GetString49());
                    }
                    if (voice2Enabled && voice2Name.Length > 0 && !string.Equals(voice2Name, previousVoice2, StringComparison.OrdinalIgnoreCase))
                    {
                        stringBuilder.Append(StringResources.GetString48()).Append(voice2Name).Append(StringResources.GetString49());
                    }
                    commands = stringBuilder.ToString();
                }
                // The command is queued after the lock is released, so pipe retries on the queue
                // thread never run while holding midiSettingsLock.
                if (commands.Length > 0)
                {
                    EnqueueCommand(commands);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called by winmm on its own thread for each short message from a device opened in normal
        /// mode. It applies the split, transpose, velocity curve and octave settings, sends note,
        /// bend and controller commands to the engine and to external ports, and finally reports
        /// the raw bytes to the page. The page report is marked according to whether anything was
        /// played.
        /// </summary>
        private static void OnMidiInput(IntPtr handle, uint message, IntPtr instance, UIntPtr param1, UIntPtr param2)
        {
            if (message != MimData)
            {
                return;
            }
            try
            {
                // For a data message param1 packs the status in the low byte and the two data
                // bytes above it. The data bytes are masked to 7 bits.
                uint packed = (uint)(param1.ToUInt64() & 0xFFFFFFFFUL);
                int status = (int)packed & 255;
                // Status bytes from 248 upward are MIDI real-time messages such as clock. They are
                // dropped before taking the lock, because they can arrive many times per beat.
                if (status >= 248)
                {
                    return;
                }
                int data1 = (int)(packed >> 8) & 127;
                int data2 = (int)(packed >> 16) & 127;
                // Masking off the low four bits removes the channel, so 224 is pitch bend, 176
                // control change, 144 note on and 128 note off on every channel.
                int kind = status & 240;
                bool handled = false;
                lock (midiSettingsLock)
                {
                    if (midiEnabled)
                    {
                        if (kind == 224)
                        {
                            // Pitch bend is a 14-bit value centered on 8192. Example: data1 0 and
                            // data2 96 give 12288, normalized (12288 − 8192)/8192 = 0.5, which is
                            // 1.0 semitone after the factor of 2. The exact center is forced to
                            // 0.0.
                            int bend = (data1 & 127) | ((data2 & 127) << 7);
                            double normalized = (data2 == 64 && data1 == 0) ? 0.0 : ((bend - 8192.0) / 8192.0);
                            double semitones = Math.Max(-12.0, Math.Min(12.0, normalized * 2.0));
                            string bendText = semitones.ToString(StringResources.GetString50(), CultureInfo.InvariantCulture);
                            SendToEngine(StringResources.GetString51() + bendText + StringResources.GetString52() + data1 + StringResources.GetString52() + data2 + StringResources.GetString49());
                            handled = true;
                        }
                        else if (kind == 176 && data1 == 1)
                        {
                            SendToEngine(StringResources.GetString53() + data2 + StringResources.GetString49());
                            handled = true;
                        }
                        else if (kind == 176 && data1 == 64)
                        {
                            SendToEngine(StringResources.GetString54() + data2 + StringResources.GetString49());
                            handled = true;
                        }
                        else if (kind == 144 && data2 > 0)
                        {
                            // With split on, only keys above splitPoint are played here. With the
                            // default of 59, key 59 is ignored and key 60 plays.
                            if (!splitEnabled || data1 > splitPoint)
                            {
                                int velocity = data2;
                                // Curve 3 ignores the key velocity and uses fixedVelocity. Curve 1
                                // raises low velocities and curve 2 lowers them. Example at 64:
                                // curve 1 gives 81 and curve 2 gives 47. Any other value keeps the
                                // incoming velocity. The result is always clamped to 1–127.
                                if (velocityCurve == 3)
                                {
                                    velocity = Math.Max(1, Math.Min(127, fixedVelocity));
                                }
                                else if (velocityCurve == 1)
                                {
                                    velocity = Math.Max(1, Math.Min(127, (int)Math.Round(127.0 * Math.Pow(data2 / 127.0, 0.65))));
                                }
                                else if (velocityCurve == 2)
                                {
                                    velocity = Math.Max(1, Math.Min(127, (int)Math.Round(127.0 * Math.Pow(data2 / 127.0, 1.45))));
                                }
                                // Engine gain is derived from the velocity. Level has a floor of
                                // 0.22, and gain is level to the power 1.08 times 1.05, clamped to
                                // 0.22–1.28. Example: velocity 64 gives level 0.504 and gain about
                                // 0.50.
                                double level = Math.Max(0.22, Math.Min(1.0, velocity / 127.0));
                                double gain = Math.Max(0.22, Math.Min(1.28, Math.Pow(level, 1.08) * 1.05));
                                string gainText = gain.ToString(StringResources.GetString50(), CultureInfo.InvariantCulture);
                                // Each voice note is the key plus transpose plus its octave times
                                // 12, clamped to 12–108. Example: key 60, transpose 2, octave −1
                                // gives 50. Because of the clamp a sounding note is never 0, which
                                // frees 0 to mean "none" in the active-note tables.
                                int baseNote = data1 + transpose;
                                int voice1Note = Math.Max(12, Math.Min(108, baseNote + voice1Octave * 12));
                                int voice2Note = Math.Max(12, Math.Min(108, baseNote + voice2Octave * 12));
                                // Notes are stored by the incoming key, so the matching note-off
                                // releases exactly the note that was started even if transpose or
                                // octave changed in between.
                                voice1ActiveNotes[data1] = voice1Note;
                                voice2ActiveNotes[data1] = voice2Note;
                                StringBuilder stringBuilder = new StringBuilder();
                                if (voice1Enabled && voice1Name.Length > 0)
                                {
                                    stringBuilder.Append(StringResources.GetString55()).Append(voice1Name).Append(StringResources.GetString52()).Append(voice1Note)
                                        .Append(StringResources.GetString52())
                                        .Append(velocity)
                                        .Append(StringResources.GetString56())
                                        .Append(gainText)
                                        .Append(StringResources.GetString57())
                                        .Append(voice1ParamA)
                                        .Append(StringResources.GetString52())
                                        .Append(voice1ParamB)
                                        .Append(StringResources.GetString49());
                                }
                                if (voice2Enabled && voice2Name.Length > 0)
                                {
                                    stringBuilder.Append(StringResources.GetString58()).Append(voice2Name).Append(StringResources.GetString52()).Append(voice2Note)
                                        .Append(StringResources.GetString52())
                                        .Append(velocity)
                                        .Append(StringResources.GetString56())
                                        .Append(gainText)
                                        .Append(StringResources.GetString57())
                                        .Append(voice2ParamA)
                                        .Append(StringResources.GetString52())
                                        .Append(voice2ParamB)
                                        .Append(StringResources.GetString49());
                                }
                                if (stringBuilder.Length > 0)
                                {
                                    SendToEngine(stringBuilder.ToString());
                                    handled = true;
                                }
                                // External ports receive the note independently of the engine, so
                                // a voice can be external without being enabled.
                                if (voice1External)
                                {
                                    SendNoteToPort(StringResources.GetString59(), voice1Note, velocity);
                                    handled = true;
                                }
                                if (voice2External)
                                {
                                    SendNoteToPort(StringResources.GetString60(), voice2Note, velocity);
                                    handled = true;
                                }
                            }
                        }
                        else if (kind == 128 || (kind == 144 && data2 == 0))
                        {
                            int voice1Note = voice1ActiveNotes[data1];
                            int voice2Note = voice2ActiveNotes[data1];
                            if (voice1Note > 0 || voice2Note > 0)
                            {
                                voice1ActiveNotes[data1] = 0;
                                voice2ActiveNotes[data1] = 0;
                                StringBuilder stringBuilder = new StringBuilder();
                                // Engine note-offs are sent only for voices that are still
                                // enabled. The table entries are cleared regardless, so disabling
                                // a voice between press and release leaves nothing stored.
                                if (voice1Note > 0 && voice1Enabled)
                                {
                                    stringBuilder.Append(StringResources.GetString61()).Append(voice1Note).Append(StringResources.GetString49());
                                }
                                if (voice2Note > 0 && voice2Enabled)
                                {
                                    stringBuilder.Append(StringResources.GetString62()).Append(voice2Note).Append(StringResources.GetString49());
                                }
                                if (stringBuilder.Length > 0)
                                {
                                    SendToEngine(stringBuilder.ToString());
                                }
                                if (voice1Note > 0 && voice1External)
                                {
                                    SendNoteToPort(StringResources.GetString59(), voice1Note, 0);
                                }
                                if (voice2Note > 0 && voice2External)
                                {
                                    SendNoteToPort(StringResources.GetString60(), voice2Note, 0);
                                }
                                handled = true;
                            }
                        }
                    }
                }
                // The report is queued onto the web view's UI thread, since WebView2 may be
                // touched only there. Status, data1 and data2 are copied into the closure so later
                // messages do not overwrite them.
                string eventName = handled ? StringResources.GetString64() : StringResources.GetString63();
                WebView2 target = activeWebView;
                if (target != null && target.IsHandleCreated)
                {
                    target.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (target.CoreWebView2 != null)
                            {
                                target.CoreWebView2.PostWebMessageAsString(eventName + status + StringResources.GetString330() + data1 + StringResources.GetString330() + data2);
                            }
                        }
                        catch
                        {
                        }
                    }));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Callback for devices opened in raw mode. Every short message, including real-time ones,
        /// is forwarded unchanged to the page with its own prefix. MIDI settings are never read
        /// here, so no lock is taken.
        /// </summary>
        private static void OnRawMidiInput(IntPtr handle, uint message, IntPtr instance, UIntPtr param1, UIntPtr param2)
        {
            if (message != MimData)
            {
                return;
            }
            try
            {
                uint packed = (uint)(param1.ToUInt64() & 0xFFFFFFFFUL);
                int status = (int)packed & 255;
                int data1 = (int)(packed >> 8) & 127;
                int data2 = (int)(packed >> 16) & 127;
                WebView2 target = activeWebView;
                if (target != null && target.IsHandleCreated)
                {
                    target.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (target.CoreWebView2 != null)
                            {
                                target.CoreWebView2.PostWebMessageAsString(StringResources.GetString331() + status + StringResources.GetString330() + data1 + StringResources.GetString330() + data2);
                            }
                        }
                        catch
                        {
                        }
                    }));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reopens every MIDI input. Existing handles are closed first, so calling this again does
        /// not leave duplicates. A device whose name contains one resource substring is skipped.
        /// Names containing any of four others are opened with OnRawMidiInput, and all remaining
        /// devices with OnMidiInput.
        /// </summary>
        private static void OpenMidiDevices()
        {
            try
            {
                CloseMidiDevices();
                uint count = midiInGetNumDevs();
                for (uint deviceId = 0u; deviceId < count; deviceId += 1u)
                {
                    MIDIINCAPS caps;
                    // Only devices whose capability query returns 0 (success) are considered. The
                    // structure size is passed so the driver fills the layout MIDIINCAPS declares.
                    if (midiInGetDevCaps((UIntPtr)((ulong)deviceId), out caps, (uint)Marshal.SizeOf(typeof(MIDIINCAPS))) == 0u)
                    {
                        string name = (caps.szPname ?? StringResources.GetString17()).Trim();
                        if (name.IndexOf(StringResources.GetString65(), StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            bool isRaw = name.IndexOf(StringResources.GetString66(), StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(StringResources.GetString67(), StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(StringResources.GetString68(), StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(StringResources.GetString69(), StringComparison.OrdinalIgnoreCase) >= 0;
                            MidiInProc callback = isRaw ? new MidiInProc(OnRawMidiInput) : new MidiInProc(OnMidiInput);
                            IntPtr midiHandle;
                            // The device id is passed as the instance value, and only a zero
                            // result together with a non-null handle counts as opened.
                            if (midiInOpen(out midiHandle, deviceId, callback, (IntPtr)((long)deviceId), CallbackFunction) == 0u && midiHandle != IntPtr.Zero)
                            {
                                // winmm keeps only a function pointer to the delegate. Storing it
                                // in midiCallbacks keeps it reachable so the garbage collector
                                // cannot free it while the device is still calling it.
                                midiCallbacks.Add(callback);
                                midiHandles.Add(midiHandle);
                                // Only normal-mode devices appear in the list reported to the
                                // page, each name once even if two devices share it.
                                if (!isRaw && !midiDeviceNames.Contains(name))
                                {
                                    midiDeviceNames.Add(name);
                                }
                                // Input starts only after the handle and callback have been
                                // recorded, so CloseMidiDevices can always reach a running device.
                                midiInStart(midiHandle);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resets, stops and closes every open input, each in its own try block so one failing
        /// device does not leave the rest open. The lists are cleared only after every handle has
        /// been closed, so the delegates stay referenced until then.
        /// </summary>
        private static void CloseMidiDevices()
        {
            foreach (IntPtr midiHandle in midiHandles)
            {
                try
                {
                    midiInReset(midiHandle);
                    midiInStop(midiHandle);
                    midiInClose(midiHandle);
                }
                catch
                {
                }
            }
            midiHandles.Clear();
            midiCallbacks.Clear();
            midiDeviceNames.Clear();
        }

        /// <summary>
        /// Writes one command to the helper over a named pipe, adding the terminator if it is
        /// missing. Under pipeLock it makes up to four attempts. A missing or broken pipe starts
        /// the helper through Bootstrap.StartHelperProcess and reconnects, waiting 350 ms on the
        /// first try and 600 ms afterwards. If every attempt fails the command is dropped silently.
        /// </summary>
        private static void SendToEngine(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return;
            }
            string text = command.EndsWith(StringResources.GetString49()) ? command : (command + StringResources.GetString49());
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            lock (pipeLock)
            {
                // A failed connect sleeps 55 ms and tries again, and gives up after the fourth
                // attempt. Worst case this blocks the caller, often the MIDI callback thread, for
                // about two seconds plus helper start-up.
                for (int i = 0; i < 4; i++)
                {
                    if (commandPipe == null || !commandPipe.IsConnected)
                    {
                        Bootstrap.StartHelperProcess();
                        try
                        {
                            if (commandPipe != null)
                            {
                                try
                                {
                                    commandPipe.Dispose();
                                }
                                catch
                                {
                                }
                            }
                            commandPipe = new NamedPipeClientStream(StringResources.GetString70(), StringResources.GetString71(), PipeDirection.Out);
                            // The old stream is disposed before a new one replaces it, so a broken
                            // connection never leaks a handle.
                            commandPipe.Connect((i == 0) ? 350 : 600);
                        }
                        catch
                        {
                            commandPipe = null;
                            if (i < 3)
                            {
                                Thread.Sleep(55);
                                continue;
                            }
                            break;
                        }
                    }
                    try
                    {
                        commandPipe.Write(bytes, 0, bytes.Length);
                        commandPipe.Flush();
                        // A successful write and flush ends the loop. A failed write disposes the
                        // pipe and sets it to null, so the next iteration reconnects and resends
                        // the same bytes.
                        break;
                    }
                    catch
                    {
                        try
                        {
                            commandPipe.Dispose();
                        }
                        catch
                        {
                        }
                        commandPipe = null;
                    }
                }
            }
        }

        /// <summary>
        /// Sends one three-byte note message to a per-port pipe. The status is 144 when velocity is
        /// above zero and 128 otherwise, so velocity 0 sends 128, note, 0. Note and velocity are
        /// clamped to 0–127. Port names are trimmed and upper-cased to form the cache key and pipe
        /// name.
        /// </summary>
        private static void SendNoteToPort(string port, int note, int velocity)
        {
            string portName = (port ?? StringResources.GetString59()).Trim().ToUpperInvariant();
            byte status = (byte)((velocity > 0) ? 144 : 128);
            byte noteByte = (byte)Math.Max(0, Math.Min(127, note));
            byte velocityByte = (byte)Math.Max(0, Math.Min(127, velocity));
            byte[] message = new byte[] { status, noteByte, velocityByte };
            lock (notePipeLock)
            {
                NamedPipeClientStream namedPipeClientStream = null;
                // A pipe is reused while connected. Otherwise the old stream is disposed and a new
                // one is connected with a 25 ms limit, keeping the delay short when a port has no
                // listener.
                if (!notePipes.TryGetValue(portName, out namedPipeClientStream) || namedPipeClientStream == null || !namedPipeClientStream.IsConnected)
                {
                    try
                    {
                        if (namedPipeClientStream != null)
                        {
                            try
                            {
                                namedPipeClientStream.Dispose();
                            }
                            catch
                            {
                            }
                        }
                        namedPipeClientStream = new NamedPipeClientStream(StringResources.GetString70(), StringResources.GetString72() + portName, PipeDirection.Out);
                        namedPipeClientStream.Connect(25);
                        notePipes[portName] = namedPipeClientStream;
                    }
                    catch
                    {
                        // If the connection fails the message is dropped. Removing the entry makes
                        // the next note try again.
                        notePipes.Remove(portName);
                        return;
                    }
                }
                try
                {
                    namedPipeClientStream.Write(message, 0, 3);
                    namedPipeClientStream.Flush();
                }
                catch
                {
                    try
                    {
                        namedPipeClientStream.Dispose();
                    }
                    catch
                    {
                    }
                    // A write failure drops the cached pipe. This note is lost, and the next one
                    // reconnects.
                    notePipes.Remove(portName);
                }
            }
        }

        /// <summary>
        /// Accepts exactly six hex digits with an optional leading '#'; for example "#1E2430"
        /// becomes (30, 36, 48). Any other length or non-hex input is ignored. The color is applied
        /// on the UI thread.
        /// </summary>
        public void SetBackgroundHex(string hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return;
            }
            string text = hex.Trim().TrimStart('#');
            int red;
            int green;
            int blue;
            if (text.Length == 6 && int.TryParse(text.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out red) && int.TryParse(text.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out green) && int.TryParse(text.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out blue))
            {
                Color color = Color.FromArgb(red, green, blue);
                Action action = () =>
                {
                    ApplyWindowColor(color);
                };
                if (InvokeRequired)
                {
                    BeginInvoke(action);
                    return;
                }
                action();
            }
        }

        /// <summary>
        /// Stores the color as the form background and, once a handle exists, asks DWM for dark
        /// mode and matching caption and border colors. Return codes are ignored, so systems
        /// without these attributes just keep their defaults.
        /// </summary>
        private void ApplyWindowColor(Color color)
        {
            backgroundColor = color;
            try
            {
                BackColor = color;
            }
            catch { }
            if (!IsHandleCreated)
            {
                return;
            }
            try
            {
                int enabled = 1;
                DwmSetWindowAttribute(Handle, DwmUseImmersiveDarkMode, ref enabled, 4);
                // DWM expects a COLORREF with red in the low byte. Example: (20, 24, 33) packs to
                // 33·65536 + 24·256 + 20 = 2168852.
                int colorRef = (color.B << 16) | (color.G << 8) | color.R;
                DwmSetWindowAttribute(Handle, DwmCaptionColor, ref colorRef, 4);
                DwmSetWindowAttribute(Handle, DwmBorderColor, ref colorRef, 4);
            }
            catch { }
        }

        /// <summary>
        /// Asynchronous Load handler that sets up WebView2 step by step. It creates an environment
        /// in the user data folder with fixed browser arguments, waits for the core, wires up the
        /// MIDI and page handlers, injects the settings script, and only then navigates. Any
        /// exception before navigation is shown in a message box and leaves the page empty.
        /// </summary>
        private async void OnFormLoad(object sender, EventArgs e)
        {
            try
            {
                WebResourceHandler resourceHandler = new WebResourceHandler();
                string[] arguments = new string[]
                {
                    StringResources.GetString368(),
                    StringResources.GetString369(),
                    StringResources.GetString370(),
                    StringResources.GetString371(),
                    StringResources.GetString372(),
                    StringResources.GetString373(),
                    StringResources.GetString374(),
                    StringResources.GetString375()
                };
                // The browser arguments are joined with a resource separator into a single options
                // string.
                string browserArgs = string.Join(StringResources.GetString156(), arguments);
                CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(browserArgs, null, null, false, null);
                // The environment is stored on the resource handler, which needs it to create
                // responses when it serves requests later.
                resourceHandler.Environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
                await webView.EnsureCoreWebView2Async(resourceHandler.Environment);
                // activeWebView must be set before OpenMidiDevices, because the static MIDI
                // callbacks post to it from the moment the first device starts.
                activeWebView = webView;
                OpenMidiDevices();
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                webView.CoreWebView2.ContextMenuRequested += OnContextMenuRequested;
                try
                {
                    // If the filter or handler cannot be registered, loading continues without
                    // local resources instead of aborting.
                    webView.CoreWebView2.AddWebResourceRequestedFilter(StringResources.GetString376(), CoreWebView2WebResourceContext.All);
                    webView.CoreWebView2.WebResourceRequested += resourceHandler.ServeResource;
                }
                catch
                {
                }
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                webView.ZoomFactor = currentZoom;
                webView.NavigationCompleted += OnNavigationCompleted;
                webView.CoreWebView2.PermissionRequested += OnPermissionRequested;
                webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                try
                {
                    // The settings files are read on a worker thread so the UI thread stays
                    // responsive. ZoomPercent starts at 100, and BuildSettingsScript overwrites it
                    // with the saved value clamped to 90–115.
                    SettingsScriptBuilder settingsBuilder = new SettingsScriptBuilder();
                    settingsBuilder.ZoomPercent = 100;
                    string script = await Task.Run(new Func<string>(settingsBuilder.BuildSettingsScript));
                    currentZoom = settingsBuilder.ZoomPercent / 100.0;
                    targetZoom = currentZoom;
                    // UpdateLayout applies the loaded zoom at once, including the restored-window
                    // scaling.
                    UpdateLayout();
                    if (!string.IsNullOrEmpty(script))
                    {
                        // The script is registered before navigation so it runs in the first
                        // document, before the page's own scripts.
                        await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
                    }
                }
                catch
                {
                }
                // Navigation comes last, so every handler and the startup script are in place
                // before the page can send messages.
                webView.CoreWebView2.Navigate(StringResources.GetString377());
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringResources.GetString378() + ex.Message, StringResources.GetString18(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void OnSplashTimerTick(object sender, EventArgs e)
        {
            CloseSplash();
        }

        private void OnFormResize(object sender, EventArgs e)
        {
            UpdateLayout();
        }

        /// <summary>
        /// Eases the zoom by moving 32 percent of the remaining gap each tick, then snaps and stops
        /// once the gap is 0.002 or less. Example from 1.0 to 1.15: the gap shrinks 0.15, 0.102,
        /// 0.069 and so on, taking about 12 ticks, roughly 190 ms.
        /// </summary>
        private void OnZoomTimerTick(object sender, EventArgs e)
        {
            double delta = targetZoom - currentZoom;
            if (Math.Abs(delta) <= 0.002)
            {
                currentZoom = targetZoom;
                ApplyZoom();
                zoomTimer.Stop();
            }
            else
            {
                currentZoom += delta * 0.32;
                ApplyZoom();
            }
        }

        /// <summary>
        /// Consumer loop for EnqueueCommand, running for the life of the process. It waits for the
        /// signal, or at most 250 ms so a missed signal cannot stall it. It then drains the queue
        /// and sends outside queueLock, so producers never wait for pipe retries.
        /// </summary>
        private static void CommandQueueLoop()
        {
            while (true)
            {
                queueSignal.WaitOne(250);
                while (true)
                {
                    string text = null;
                    lock (queueLock)
                    {
                        if (commandQueue.Count == 0)
                        {
                            break;
                        }
                        // A single queued command is sent as is. Several are merged into one write
                        // with a terminator after each, so a burst of commands costs a single pipe
                        // write.
                        if (commandQueue.Count == 1)
                        {
                            text = commandQueue.Dequeue();
                        }
                        else
                        {
                            StringBuilder stringBuilder = new StringBuilder();
                            while (commandQueue.Count > 0)
                            {
                                string item = commandQueue.Dequeue();
                                if (!string.IsNullOrEmpty(item))
                                {
                                    stringBuilder.Append(item);
                                    if (!item.EndsWith(StringResources.GetString49()))
                                    {
                                        stringBuilder.Append(StringResources.GetString49());
                                    }
                                }
                            }
                            text = stringBuilder.ToString();
                        }
                    }
                    if (!string.IsNullOrEmpty(text))
                    {
                        SendToEngine(text);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the browser context menu only where text can be edited or is selected, and then
        /// only items whose names are in a fixed allow list. Elsewhere, or when nothing is left,
        /// the menu is suppressed. Any exception suppresses it as well.
        /// </summary>
        private static void OnContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            try
            {
                CoreWebView2ContextMenuTarget contextMenuTarget = e.ContextMenuTarget;
                bool editable = contextMenuTarget != null && (contextMenuTarget.IsEditable || contextMenuTarget.HasSelection);
                if (!editable)
                {
                    e.MenuItems.Clear();
                    e.Handled = true;
                }
                else
                {
                    HashSet<string> allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        StringResources.GetString73(),
                        StringResources.GetString74(),
                        StringResources.GetString75(),
                        StringResources.GetString76(),
                        StringResources.GetString77(),
                        StringResources.GetString78(),
                        StringResources.GetString79(),
                        StringResources.GetString80()
                    };
                    // Iterating backwards means RemoveAt never shifts an item that has not been
                    // checked yet.
                    for (int index = e.MenuItems.Count - 1; index >= 0; index--)
                    {
                        CoreWebView2ContextMenuItem menuItem = e.MenuItems[index];
                        string text = ((menuItem == null) ? StringResources.GetString17() : (menuItem.Name ?? StringResources.GetString17()));
                        if (!allowed.Contains(text))
                        {
                            e.MenuItems.RemoveAt(index);
                        }
                    }
                    if (e.MenuItems.Count == 0)
                    {
                        e.Handled = true;
                    }
                }
            }
            catch { e.Handled = true; }
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                UpdateLayout();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Grants permission requests only from the page's own origin. Any other origin keeps the
        /// Default state, leaving the decision to WebView2's normal handling.
        /// </summary>
        private static void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            e.State = IsAppOrigin(e.Uri) ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Default;
        }

        /// <summary>
        /// Compares scheme, host and port of the requested URL with the start URL, ignoring case. A
        /// URL that cannot be parsed as absolute is never treated as the app's origin.
        /// </summary>
        private static bool IsAppOrigin(string url)
        {
            Uri requested;
            Uri start;
            if (!Uri.TryCreate(url, UriKind.Absolute, out requested) || !Uri.TryCreate(StringResources.GetString377(), UriKind.Absolute, out start))
            {
                return false;
            }
            return Uri.Compare(requested, start, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Dispatches page messages in a fixed order, using exact matches or prefixes from
        /// resources. A message that matches an earlier prefix never reaches a later check, so the
        /// order matters when one prefix begins another. WebView2 raises this event on the UI
        /// thread, and every failure is swallowed.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string text = e.TryGetWebMessageAsString();
                if (string.IsNullOrEmpty(text)) return;

                if (text.StartsWith(StringResources.GetString81()))
                {
                    // The fixed offset 8 assumes this prefix is exactly 8 characters long. A
                    // longer prefix would leak into the command, and a shorter one would cut it.
                    string command = text.Substring(8);
                    EnqueueCommand(command);
                    return;
                }

                if (text.StartsWith(StringResources.GetString82()))
                {
                    // The offset 9 assumes a 9-character prefix. The rest must be
                    // port|note|velocity, and both numbers must parse before a note is sent.
                    string paramStr = text.Substring(9);
                    string[] args = paramStr.Split('|');
                    int note;
                    int velocity;
                    if (args.Length >= 3 && int.TryParse(args[1], out note) && int.TryParse(args[2], out velocity))
                    {
                        SendNoteToPort(args[0], note, velocity);
                    }
                    return;
                }

                // This exact message is accepted and deliberately produces no action.
                if (text == StringResources.GetString83()) { return; }

                if (text.StartsWith(StringResources.GetString84()))
                {
                    ApplyMidiSettings(text);
                    return;
                }

                if (text == StringResources.GetString85())
                {
                    try
                    {
                        // The device list is sent only when at least one normal-mode device is
                        // open. With none, the page gets no reply at all.
                        if (midiDeviceNames.Count > 0)
                        {
                            webView.CoreWebView2.PostWebMessageAsString(StringResources.GetString86() + string.Join(StringResources.GetString52(), midiDeviceNames));
                        }
                    }
                    catch { }
                    return;
                }

                if (text == StringResources.GetString87()) { CloseSplash(); return; }

                if (text.StartsWith(StringResources.GetString88()))
                {
                    // This prefix is stripped by its actual length. SetBackgroundHex runs
                    // synchronously here because this handler is already on the UI thread, so
                    // backgroundColor is updated before the splash is tinted. An invalid hex value
                    // leaves the previous color, and the splash is tinted with that.
                    string hex = text.Substring(StringResources.GetString88().Length).Trim();
                    SetBackgroundHex(hex);
                    try
                    {
                        if (splashPanel != null)
                        {
                            splashPanel.ApplyTint(backgroundColor);
                        }
                    }
                    catch { }
                    return;
                }

                // The whole message is passed on unchanged. HandleCommand compares the full
                // upper-cased text, not just the part after the prefix.
                if (text.StartsWith(StringResources.GetString89())) { HandleCommand(text); return; }

                if (text.StartsWith(StringResources.GetString90()))
                {
                    string zoomText = text.Substring(StringResources.GetString90().Length).Trim();
                    int percent;
                    if (int.TryParse(zoomText, NumberStyles.Integer, CultureInfo.InvariantCulture, out percent))
                    {
                        SetZoomPercent(percent);
                    }
                    return;
                }

                if (text == StringResources.GetString91())
                {
                    // The page gets a reply carrying one of two resource strings, depending on
                    // whether capture actually started.
                    bool started = Session.StartCapture();
                    try
                    {
                        if (webView != null && webView.CoreWebView2 != null)
                        {
                            webView.CoreWebView2.PostWebMessageAsString(StringResources.GetString92() + (started ? StringResources.GetString94() : StringResources.GetString93()));
                        }
                    }
                    catch { }
                    return;
                }

                if (text.StartsWith(StringResources.GetString95()))
                {
                    // An optional ":format|name" follows the 8-character prefix. Example:
                    // ":x|take" gives format "x" and name "take". Text without '|' is the format
                    // alone, and no colon keeps the default format with an empty name.
                    string rest = (text.Length > 8 && text[8] == ':') ? text.Substring(9).Trim() : StringResources.GetString17();
                    string format = StringResources.GetString35();
                    string name = StringResources.GetString17();
                    int separator = rest.IndexOf('|');
                    if (separator >= 0)
                    {
                        format = rest.Substring(0, separator).Trim();
                        name = rest.Substring(separator + 1).Trim();
                    }
                    else if (!string.IsNullOrEmpty(rest))
                    {
                        format = rest;
                    }
                    byte[] recording = Session.StopCapture();
                    // Recordings of 44 bytes or fewer are reported as empty instead of being
                    // offered for saving.
                    if (recording != null && recording.Length > 44)
                    {
                        // BeginInvoke lets this handler return before the modal save dialog opens.
                        // The saved path, or SaveFile's status string, is then posted back.
                        BeginInvoke(new Action(() =>
                        {
                            string saved = SaveFile(recording, name, format);
                            try
                            {
                                if (webView != null && webView.CoreWebView2 != null)
                                {
                                    webView.CoreWebView2.PostWebMessageAsString(StringResources.GetString338() + (saved ?? StringResources.GetString17()));
                                }
                            }
                            catch { }
                        }));
                    }
                    else
                    {
                        try
                        {
                            if (webView != null && webView.CoreWebView2 != null)
                            {
                                webView.CoreWebView2.PostWebMessageAsString(StringResources.GetString96());
                            }
                        }
                        catch { }
                    }
                    return;
                }

                if (text == StringResources.GetString97())
                {
                    try
                    {
                        // Replies with the machine fingerprint first, then with either the stored
                        // license text or a no-license message.
                        string fingerprint = Bootstrap.ComputeMachineFingerprint();
                        if (webView != null && webView.CoreWebView2 != null)
                        {
                            webView.CoreWebView2.PostWebMessageAsString(StringResources.GetString98() + fingerprint);
                            string license;
                            if (Bootstrap.LoadLicense(fingerprint, out license))
                            {
                                webView.CoreWebView2.PostWebMessageAsString(StringResources.GetString99() + license);
                            }
                            else
                            {
                                webView.CoreWebView2.PostWebMessageAsString(StringResources.GetString100());
                            }
                        }
                    }
                    catch { }
                    return;
                }

                if (text.StartsWith(StringResources.GetString101()))
                {
                    try
                    {
                        string token = text.Substring(StringResources.GetString101().Length).Trim();
                        string fingerprint = Bootstrap.ComputeMachineFingerprint();
                        string licensee;
                        string plan;
                        string expires;
                        string error;
                        // A token that verifies against this machine's fingerprint is saved, and
                        // the page receives the license text plus a notice containing the encoded
                        // licensee name. A failed check sends a notice with the encoded error, or
                        // a default text when there is none.
                        if (Bootstrap.VerifyLicenseToken(token, fingerprint, out licensee, out plan, out expires, out error))
                        {
                            Bootstrap.SaveLicense(token, fingerprint);
                            string licenseText = Bootstrap.BuildLicenseText(token, fingerprint, licensee, plan, expires);
                            if (webView != null && webView.CoreWebView2 != null)
                            {
                                webView.CoreWebView2.PostWebMessageAsString(StringResources.GetString99() + licenseText);
                                string notice = StringResources.GetString102() + Bootstrap.EncodeValue(licensee) + StringResources.GetString103();
                                webView.CoreWebView2.PostWebMessageAsString(StringResources.GetString104() + notice);
                            }
                        }
                        else if (webView != null && webView.CoreWebView2 != null)
                        {
                            string notice = StringResources.GetString105() + Bootstrap.EncodeValue(error ?? StringResources.GetString106()) + StringResources.GetString103();
                            webView.CoreWebView2.PostWebMessageAsString(StringResources.GetString104() + notice);
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            if (webView != null && webView.CoreWebView2 != null)
                            {
                                // Exceptions during activation are shown to the page as a notice
                                // rather than lost.
                                string notice = StringResources.GetString105() + Bootstrap.EncodeValue(StringResources.GetString107() + ex.Message) + StringResources.GetString103();
                                webView.CoreWebView2.PostWebMessageAsString(StringResources.GetString104() + notice);
                            }
                        }
                        catch { }
                    }
                    return;
                }

                if (text == StringResources.GetString108())
                {
                    try
                    {
                        string machineIdPath = Bootstrap.GetMachineIdPath();
                        // Deletes the stored machine id and tells the page no license is present.
                        if (File.Exists(machineIdPath)) { File.Delete(machineIdPath); }
                        if (webView != null && webView.CoreWebView2 != null)
                        {
                            webView.CoreWebView2.PostWebMessageAsString(StringResources.GetString100());
                        }
                    }
                    catch { }
                    return;
                }

                if (text.StartsWith(StringResources.GetString109()))
                {
                    try
                    {
                        string url = text.Substring(StringResources.GetString109().Length).Trim();
                        // The link is opened with the shell only when it starts with one of two
                        // fixed prefixes. Anything else is ignored without a reply.
                        if (url.StartsWith(StringResources.GetString110()) || url.StartsWith(StringResources.GetString111()))
                        {
                            ProcessStartInfo startInfo = new ProcessStartInfo(url);
                            startInfo.UseShellExecute = true;
                            Process.Start(startInfo);
                        }
                    }
                    catch { }
                    return;
                }

                if (text == StringResources.GetString112())
                {
                    try
                    {
                        string machineId = Bootstrap.GetOrCreateMachineId();
                        string osVersion = Environment.OSVersion != null ? Environment.OSVersion.VersionString : StringResources.GetString113();
                        // Replies with the machine id and the operating system version string
                        // joined by a separator.
                        PostToWeb(StringResources.GetString114() + machineId + StringResources.GetString115() + osVersion);
                    }
                    catch { }
                    return;
                }

                if (text.StartsWith(StringResources.GetString116()))
                {
                    string[] args = text.Split('|');
                    // Fields are separated by '|'. Missing fields take defaults: resource strings
                    // for the name and value, the machine id for the extra value, and the first
                    // accepted prefix for the base URL.
                    string eventName = args.Length > 1 ? args[1].Trim() : StringResources.GetString117();
                    string eventValue = args.Length > 2 ? args[2].Trim() : StringResources.GetString118();
                    string eventExtra = args.Length > 3 ? args[3].Trim() : Bootstrap.GetOrCreateMachineId();
                    string baseUrl = args.Length > 4 ? args[4].Trim() : StringResources.GetString19();
                    StartRemoteFetch(eventName, eventValue, eventExtra, baseUrl);
                    return;
                }

                if (text.StartsWith(StringResources.GetString119()))
                {
                    string rest = text.Substring(StringResources.GetString119().Length);
                    int sep = rest.IndexOf('|');
                    // A separator at index 0 means an empty base URL, so the message is ignored.
                    // The base URL is everything before the first '|' and the payload is
                    // everything after it.
                    if (sep > 0)
                    {
                        string baseUrl = rest.Substring(0, sep).Trim();
                        string payload = rest.Substring(sep + 1).Trim();
                        StartRemotePost(baseUrl, payload);
                    }
                    return;
                }

                if (text == StringResources.GetString120())
                {
                    // Cancels under downloadLock and tells the page at once. The worker then
                    // deletes its partial file at its next check without posting an error.
                    lock (downloadLock) { try { if (downloadCancellation != null) { downloadCancellation.Cancel(); } } catch { } }
                    PostToWeb(StringResources.GetString121());
                    return;
                }

                if (text.StartsWith(StringResources.GetString122()))
                {
                    string[] args = text.Split('|');
                    // Fields are url|sha|name. Missing fields become empty strings, so the hash
                    // check is skipped and a default file name is used.
                    string downloadUrl = args.Length > 1 ? args[1].Trim() : StringResources.GetString17();
                    string sha = args.Length > 2 ? args[2].Trim() : StringResources.GetString17();
                    string name = args.Length > 3 ? args[3].Trim() : StringResources.GetString17();
                    StartDownload(downloadUrl, sha, name);
                    return;
                }

                if (text.StartsWith(StringResources.GetString123()))
                {
                    try
                    {
                        string file = text.Substring(StringResources.GetString123().Length).Trim();
                        // GetFullPath resolves relative segments before the checks, so only an
                        // existing file with the download suffix under the download temp folder is
                        // accepted.
                        string tempRoot = Path.GetFullPath(Path.Combine(Path.GetTempPath(), StringResources.GetString124()));
                        string fullFile = Path.GetFullPath(file);
                        if (File.Exists(fullFile) && fullFile.EndsWith(StringResources.GetString125(), StringComparison.OrdinalIgnoreCase) && fullFile.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            // MIDI devices and helper processes are released before the downloaded
                            // file starts, and then the process exits with code 0.
                            try { CloseMidiDevices(); } catch { }
                            Bootstrap.StopHelperProcesses();
                            ProcessStartInfo startInfo = new ProcessStartInfo { FileName = fullFile, Arguments = StringResources.GetString126(), UseShellExecute = true };
                            Process.Start(startInfo);
                            Environment.Exit(0);
                        }
                        else { PostToWeb(StringResources.GetString127()); }
                    }
                    catch (Exception ex) { PostToWeb(StringResources.GetString128() + ex.Message); }
                    return;
                }

                if (!text.StartsWith(StringResources.GetString129())) return;

                string payloadText = text.Substring(StringResources.GetString129().Length);
                // The save payload is format|name|base64. It needs a non-empty format and a second
                // separator, and everything after the second '|' is the data. An invalid base64
                // string throws and is swallowed by the outer try.
                int firstPipe = payloadText.IndexOf('|');
                int secondPipe = firstPipe >= 0 ? payloadText.IndexOf('|', firstPipe + 1) : -1;
                if (firstPipe > 0 && secondPipe > firstPipe)
                {
                    string fileFormat = payloadText.Substring(0, firstPipe).Trim();
                    string fileName = payloadText.Substring(firstPipe + 1, secondPipe - firstPipe - 1).Trim();
                    string base64 = payloadText.Substring(secondPipe + 1).Trim();
                    byte[] data = Convert.FromBase64String(base64);

                    // As with recordings, the dialog opens after this handler returns, and the
                    // result is posted back.
                    BeginInvoke(new Action(() =>
                    {
                        string saved = SaveFile(data, fileName, fileFormat);
                        try { if (webView != null && webView.CoreWebView2 != null) { webView.CoreWebView2.PostWebMessageAsString(StringResources.GetString338() + (saved ?? StringResources.GetString17())); } }
                        catch { }
                    }));
                }
            }
            catch { }
        }

        /// <summary>
        /// Serializes SendToEngine between the MIDI callback thread and the queue thread, so
        /// commands are never interleaved and only one thread replaces the pipe.
        /// </summary>
        private static readonly object pipeLock = new object();

        /// <summary>
        /// The single outbound connection to the helper, created on demand and set to null after
        /// any failure.
        /// </summary>
        private static NamedPipeClientStream commandPipe = null;

        private static readonly object queueLock = new object();

        private static readonly Queue<string> commandQueue = new Queue<string>();

        /// <summary>
        /// Auto-reset, so each Set wakes the loop once. Sets made while the loop is already
        /// draining merge, because the drain takes everything queued so far.
        /// </summary>
        private static readonly AutoResetEvent queueSignal = new AutoResetEvent(initialState: false);

        /// <summary>
        /// Set once by the first EnqueueCommand and never replaced.
        /// </summary>
        private static Thread queueThread = null;

        private static readonly object notePipeLock = new object();

        /// <summary>
        /// One cached pipe per external port, with case-insensitive keys. SendNoteToPort passes
        /// upper-cased names.
        /// </summary>
        private static readonly Dictionary<string, NamedPipeClientStream> notePipes = new Dictionary<string, NamedPipeClientStream>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Handles of every opened input, closed and cleared together by CloseMidiDevices.
        /// </summary>
        private static List<IntPtr> midiHandles = new List<IntPtr>();

        /// <summary>
        /// Keeps each callback delegate referenced for as long as winmm can call it.
        /// </summary>
        private static List<MidiInProc> midiCallbacks = new List<MidiInProc>();

        private static List<string> midiDeviceNames = new List<string>();

        /// <summary>
        /// Static so the static MIDI callbacks can reach the view. It stays null until OnFormLoad
        /// has created the core, and reports made before then are dropped.
        /// </summary>
        private static WebView2 activeWebView = null;

        /// <summary>
        /// Guards every setting below and both active-note tables. OnMidiInput reads them and
        /// ApplyMidiSettings writes them.
        /// </summary>
        private static readonly object midiSettingsLock = new object();

        private static bool midiEnabled = false;

        private static bool splitEnabled = true;

        /// <summary>
        /// Keys at or below this value are not played while split is enabled.
        /// </summary>
        private static int splitPoint = 59;

        private static int transpose = 0;

        /// <summary>
        /// 0 passes velocity through, 1 and 2 apply the power curves, and 3 uses fixedVelocity.
        /// </summary>
        private static int velocityCurve = 0;

        private static int fixedVelocity = 100;

        private static bool voice1Enabled = false;

        private static string voice1Name = StringResources.GetString17();

        private static int voice1ParamA = 0;

        private static int voice1ParamB = 0;

        private static int voice1Octave = 0;

        private static bool voice2Enabled = false;

        private static string voice2Name = StringResources.GetString17();

        private static int voice2ParamA = 0;

        private static int voice2ParamB = 0;

        private static int voice2Octave = 0;

        private static bool voice1External = false;

        private static bool voice2External = false;

        /// <summary>
        /// Indexed by incoming key 0–127. Each entry holds the note started for that key, or 0 when
        /// none is sounding.
        /// </summary>
        private static readonly int[] voice1ActiveNotes = new int[128];

        private static readonly int[] voice2ActiveNotes = new int[128];

        /// <summary>
        /// Full-window cover shown until the page is ready. With a background bitmap it draws a
        /// cached scaled frame plus animated glows placed by coordinates in the bitmap's own
        /// pixels. Without one it fills a theme color and draws the logo in a rounded frame. A 22
        /// ms timer triggers each repaint.
        /// </summary>
        private sealed class SplashPanel : Control
        {
            /// <summary>
            /// Coordinates in the background bitmap's pixel space. OnPaint maps them to the screen
            /// through imageRect, scaled against a 1629×965 source size.
            /// </summary>
            private const float KeyRowY = 649.5f;
            private const float PadRowY = 754f;
            private const float LampX = 809f;
            private const float LampY = 289f;
            private readonly System.Windows.Forms.Timer animationTimer;
            private readonly Stopwatch clock;
            private Bitmap logoImage;
            private Bitmap backgroundImage;
            private Bitmap glowSprite;
            /// <summary>
            /// Background already scaled to the current client size. EnsureFrame rebuilds it only
            /// when the size changes, so each animation frame is a single unscaled copy.
            /// </summary>
            private Bitmap cachedFrame;
            private Color highlightColor;
            private Color baseColor;
            private Color accentColor;
            private Color accentLightColor;
            private int cachedWidth = -1;
            private int cachedHeight = -1;
            /// <summary>
            /// Where the background lands inside the control. OnPaint uses it to place the lamp and
            /// key glows on the matching spots of the image.
            /// </summary>
            private RectangleF imageRect = RectangleF.Empty;

            /// <summary>
            /// Theme colors are loaded first. When a background bitmap exists, the base color is
            /// forced to a fixed near-black and ApplyTint is disabled. The source bitmap is
            /// disposed once PrepareBackground has copied it. If the logo resource is missing, the
            /// window icon stands in.
            /// </summary>
            public SplashPanel(Icon icon)
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, value: true);
                LoadThemeColors(out highlightColor, out baseColor, out accentColor, out accentLightColor);
                Bitmap bitmap = LoadBitmap(StringResources.GetString272(), StringResources.GetString273());
                if (bitmap != null)
                {
                    baseColor = Color.FromArgb(255, 1, 5, 14);
                    PrepareBackground(bitmap, out backgroundImage, out glowSprite);
                    try
                    {
                        bitmap.Dispose();
                    }
                    catch
                    {
                    }
                }
                BackColor = baseColor;
                logoImage = LoadBitmap(StringResources.GetString274(), StringResources.GetString275());
                if (logoImage == null && icon != null)
                {
                    try
                    {
                        logoImage = icon.ToBitmap();
                    }
                    catch
                    {
                    }
                }
                clock = Stopwatch.StartNew();
                animationTimer = new System.Windows.Forms.Timer();
                animationTimer.Interval = 22;
                animationTimer.Tick += OnAnimationTick;
                animationTimer.Start();
            }

            public Color GetBaseColor()
            {
                return baseColor;
            }

            /// <summary>
            /// Applies only in logo mode. Base is 68 percent of the color and highlight is 135
            /// percent plus 8, capped at 255. Example: (20, 24, 33) gives base (13, 16, 22) and
            /// highlight (35, 40, 52).
            /// </summary>
            public void ApplyTint(Color color)
            {
                if (backgroundImage != null)
                {
                    return;
                }
                try
                {
                    baseColor = Color.FromArgb(255, Math.Max(0, (int)(color.R * 0.68)), Math.Max(0, (int)(color.G * 0.68)), Math.Max(0, (int)(color.B * 0.68)));
                    highlightColor = Color.FromArgb(255, Math.Min(255, (int)(color.R * 1.35 + 8.0)), Math.Min(255, (int)(color.G * 1.35 + 8.0)), Math.Min(255, (int)(color.B * 1.35 + 8.0)));
                    BackColor = baseColor;
                    Invalidate();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Called by CloseSplash and again from Dispose, so on the usual close path it runs
            /// twice.
            /// </summary>
            public void StopAnimation()
            {
                try
                {
                    if (animationTimer != null)
                    {
                        animationTimer.Stop();
                        animationTimer.Dispose();
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Releases all four bitmaps, each inside its own try block and then set to null,
            /// before the base control is disposed.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    StopAnimation();
                    if (logoImage != null)
                    {
                        try
                        {
                            logoImage.Dispose();
                        }
                        catch
                        {
                        }
                        logoImage = null;
                    }
                    if (backgroundImage != null)
                    {
                        try
                        {
                            backgroundImage.Dispose();
                        }
                        catch
                        {
                        }
                        backgroundImage = null;
                    }
                    if (glowSprite != null)
                    {
                        try
                        {
                            glowSprite.Dispose();
                        }
                        catch
                        {
                        }
                        glowSprite = null;
                    }
                    if (cachedFrame != null)
                    {
                        try
                        {
                            cachedFrame.Dispose();
                        }
                        catch
                        {
                        }
                        cachedFrame = null;
                    }
                }
                base.Dispose(disposing);
            }

            /// <summary>
            /// Copies the source into a 32-bit ARGB background and builds an 84×84 glow sprite.
            /// Sources smaller than 1200×700 get an unchanged copy and an empty sprite. Larger ones
            /// have the sprite cut from a circle around one key, and two regions of the copy
            /// blended with mirrored pixels.
            /// </summary>
            private static void PrepareBackground(Bitmap sourceImage, out Bitmap background, out Bitmap glow)
            {
                int width = sourceImage.Width;
                int height = sourceImage.Height;
                background = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                using (Graphics graphics = Graphics.FromImage(background))
                {
                    graphics.DrawImage(sourceImage, 0, 0, width, height);
                }
                // The sprite covers a square of side 2 × radius centered on the key, so sprite
                // pixel (dx + 42, dy + 42) matches source offset (dx, dy).
                int radius = 42;
                int glowSize = radius * 2;
                glow = new Bitmap(glowSize, glowSize, PixelFormat.Format32bppArgb);
                if (width < 1200 || height < 700)
                {
                    return;
                }
                try
                {
                    Rectangle rect = new Rectangle(0, 0, width, height);
                    // Both bitmaps are locked in the same 32-bit ARGB format, so each pixel is
                    // four bytes stored blue, green, red, alpha, and an index of row·stride +
                    // column·4 points at blue.
                    BitmapData backgroundData = background.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    BitmapData glowData = glow.LockBits(new Rectangle(0, 0, glowSize, glowSize), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    int stride = backgroundData.Stride;
                    int glowStride = glowData.Stride;
                    byte[] pixels = new byte[stride * height];
                    byte[] glowPixels = new byte[glowStride * glowSize];
                    Marshal.Copy(backgroundData.Scan0, pixels, 0, pixels.Length);
                    int keyX = 735;
                    int keyY = 649;
                    int mirrorX = 815;
                    int mirrorY = 649;
                    for (int dy = -radius; dy < radius; dy++)
                    {
                        int row = keyY + dy;
                        if (row < 0 || row >= height)
                        {
                            continue;
                        }
                        for (int dx = -radius; dx < radius; dx++)
                        {
                            int column = keyX + dx;
                            if (column < 0 || column >= width)
                            {
                                continue;
                            }
                            // Alpha is 1 within 15.2 pixels, then falls to 0 at the radius with an
                            // exponent of 2.1. Example: distance 28.6 gives falloff 0.5, and
                            // 0.5^2.1 ≈ 0.233, which is alpha 59. Points outside the radius stay
                            // fully transparent.
                            double distance = Math.Sqrt(dx * dx + dy * dy);
                            if (distance > radius)
                            {
                                continue;
                            }
                            double alpha;
                            if (distance <= 15.2)
                            {
                                alpha = 1.0;
                            }
                            else
                            {
                                double falloff = (distance - 15.2) / (radius - 15.2);
                                alpha = Math.Pow(Math.Max(0.0, 1.0 - falloff), 2.1);
                            }
                            int sourceIndex = row * stride + column * 4;
                            int glowIndex = (dy + radius) * glowStride + (dx + radius) * 4;
                            glowPixels[glowIndex] = pixels[sourceIndex];
                            glowPixels[glowIndex + 1] = pixels[sourceIndex + 1];
                            glowPixels[glowIndex + 2] = pixels[sourceIndex + 2];
                            glowPixels[glowIndex + 3] = (byte)Math.Max(0, Math.Min(255, (int)Math.Round(alpha * 255.0)));
                        }
                    }
                    // This rectangle is blended with its horizontal mirror: x takes pixels from
                    // column 1629 − x. Edges fade in over 16 pixels on the left, 12 on the right
                    // and 14 at the top and bottom. Example: four pixels inside the left edge on a
                    // middle row, blend 0.25 keeps 75 percent of the original pixel.
                    int left = 628;
                    int right = 762;
                    int top = 608;
                    int bottom = 688;
                    for (int y = top; y <= bottom; y++)
                    {
                        double fadeY = 1.0;
                        if (y - top < 14)
                        {
                            fadeY = (y - top) / 14.0;
                        }
                        else if (bottom - y < 14)
                        {
                            fadeY = (bottom - y) / 14.0;
                        }
                        for (int x = left; x <= right; x++)
                        {
                            double fadeX = 1.0;
                            if (x - left < 16)
                            {
                                fadeX = (x - left) / 16.0;
                            }
                            else if (right - x < 12)
                            {
                                fadeX = (right - x) / 12.0;
                            }
                            double blend = fadeX * fadeY;
                            int mirroredX = Math.Max(0, Math.Min(width - 1, 1629 - x));
                            int index = y * stride + x * 4;
                            int sourceIndex = y * stride + mirroredX * 4;
                            double offsetX = x - 735.5;
                            double offsetY = y - 649.5;
                            // Within 16.5 pixels of the key center the pixels are copied outright
                            // from the same offset around a second point, instead of the mirrored
                            // column.
                            if (Math.Sqrt(offsetX * offsetX + offsetY * offsetY) <= 16.5)
                            {
                                int sourceX = Math.Max(0, Math.Min(width - 1, (int)Math.Round(mirrorX + offsetX)));
                                int sourceY = Math.Max(0, Math.Min(height - 1, (int)Math.Round(mirrorY + offsetY)));
                                sourceIndex = sourceY * stride + sourceX * 4;
                                blend = 1.0;
                            }
                            // Only the three color bytes are blended, so the alpha of the
                            // background copy is left as it was.
                            pixels[index] = (byte)(pixels[index] * (1.0 - blend) + pixels[sourceIndex] * blend);
                            pixels[index + 1] = (byte)(pixels[index + 1] * (1.0 - blend) + pixels[sourceIndex + 1] * blend);
                            pixels[index + 2] = (byte)(pixels[index + 2] * (1.0 - blend) + pixels[sourceIndex + 2] * blend);
                        }
                    }
                    // A second region below, blended with its mirror in the same way but capped at
                    // 92 percent, with an 18-pixel fade at the bottom.
                    int padLeft = 682;
                    int padRight = 772;
                    int padTop = 716;
                    int padBottom = 825;
                    for (int y = padTop; y <= padBottom; y++)
                    {
                        double fadeY = 1.0;
                        if (y - padTop < 14)
                        {
                            fadeY = (y - padTop) / 14.0;
                        }
                        else if (padBottom - y < 18)
                        {
                            fadeY = (padBottom - y) / 18.0;
                        }
                        for (int x = padLeft; x <= padRight; x++)
                        {
                            double fadeX = 1.0;
                            if (x - padLeft < 16)
                            {
                                fadeX = (x - padLeft) / 16.0;
                            }
                            else if (padRight - x < 16)
                            {
                                fadeX = (padRight - x) / 16.0;
                            }
                            double blend = fadeX * fadeY * 0.92;
                            int mirroredX = Math.Max(0, Math.Min(width - 1, 1629 - x));
                            int index = y * stride + x * 4;
                            int sourceIndex = y * stride + mirroredX * 4;
                            pixels[index] = (byte)(pixels[index] * (1.0 - blend) + pixels[sourceIndex] * blend);
                            pixels[index + 1] = (byte)(pixels[index + 1] * (1.0 - blend) + pixels[sourceIndex + 1] * blend);
                            pixels[index + 2] = (byte)(pixels[index + 2] * (1.0 - blend) + pixels[sourceIndex + 2] * blend);
                        }
                    }
                    // The edited arrays are copied back before both bitmaps are unlocked,
                    // otherwise the edits would be lost.
                    Marshal.Copy(pixels, 0, backgroundData.Scan0, pixels.Length);
                    Marshal.Copy(glowPixels, 0, glowData.Scan0, glowPixels.Length);
                    background.UnlockBits(backgroundData);
                    glow.UnlockBits(glowData);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Rebuilds the cached frame only when the size changes and a background exists. The
            /// scale is the fit scale enlarged by 8 percent, but never beyond the fill scale.
            /// Example: 1629×965 in 1400×820 gives fit 0.850 and fill 0.859, so 0.859 applies,
            /// drawing 1400×829 with 4.6 pixels cropped at the top and bottom.
            /// </summary>
            private void EnsureFrame(int width, int height)
            {
                if (backgroundImage == null || width <= 0 || height <= 0 || (cachedFrame != null && cachedWidth == width && cachedHeight == height))
                {
                    return;
                }
                if (cachedFrame != null)
                {
                    try
                    {
                        cachedFrame.Dispose();
                    }
                    catch
                    {
                    }
                    cachedFrame = null;
                }
                cachedWidth = width;
                cachedHeight = height;
                float imageWidth = backgroundImage.Width;
                float imageHeight = backgroundImage.Height;
                float fitScale = Math.Min(width / imageWidth, height / imageHeight);
                float fillScale = Math.Max(width / imageWidth, height / imageHeight);
                float scale = Math.Min(fillScale, fitScale * 1.08f);
                float scaledWidth = imageWidth * scale;
                float scaledHeight = imageHeight * scale;
                float offsetX = (width - scaledWidth) * 0.5f;
                float offsetY = (height - scaledHeight) * 0.5f;
                imageRect = new RectangleF(offsetX, offsetY, scaledWidth, scaledHeight);
                cachedFrame = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
                using (Graphics graphics = Graphics.FromImage(cachedFrame))
                {
                    // The same near-black the constructor sets as the base color fills any bars
                    // the image does not cover.
                    graphics.Clear(Color.FromArgb(255, 1, 5, 14));
                    graphics.SmoothingMode = SmoothingMode.HighQuality;
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(backgroundImage, imageRect);
                }
            }

            /// <summary>
            /// Finds a value with plain string searches rather than a JSON parser. It locates the
            /// key wrapped in a resource delimiter, ignoring case, then the next colon, then the
            /// next two double quotes, and returns the text between them trimmed. A missing piece
            /// or any exception returns the fallback.
            /// </summary>
            private static string ReadJsonString(string json, string key, string fallback)
            {
                try
                {
                    if (string.IsNullOrEmpty(json))
                    {
                        return fallback;
                    }
                    string text = StringResources.GetString133() + key + StringResources.GetString133();
                    int keyIndex = json.IndexOf(text, StringComparison.OrdinalIgnoreCase);
                    if (keyIndex < 0)
                    {
                        return fallback;
                    }
                    int colonIndex = json.IndexOf(':', keyIndex + text.Length);
                    if (colonIndex < 0)
                    {
                        return fallback;
                    }
                    int startQuote = json.IndexOf('"', colonIndex + 1);
                    if (startQuote < 0)
                    {
                        return fallback;
                    }
                    int endQuote = json.IndexOf('"', startQuote + 1);
                    if (endQuote <= startQuote)
                    {
                        return fallback;
                    }
                    // The value ends at the next double quote, so the value must be a quoted
                    // string with no escaped quotes inside it.
                    return json.Substring(startQuote + 1, endQuote - startQuote - 1).Trim();
                }
                catch
                {
                    return fallback;
                }
            }

            /// <summary>
            /// Converts HSL to RGB. Hue is wrapped into 0–360, and saturation and lightness are
            /// percentages clamped to 0–100. Example: hue 220, saturation 32.4, lightness 7.2 gives
            /// (12, 16, 24), the default theme's base tone.
            /// </summary>
            private static Color HslToColor(double hue, double saturation, double lightness)
            {
                double h = (hue % 360.0 + 360.0) % 360.0;
                double s = Math.Max(0.0, Math.Min(100.0, saturation)) / 100.0;
                double l = Math.Max(0.0, Math.Min(100.0, lightness)) / 100.0;
                // Chroma, the second-largest component and the lightness offset follow the usual
                // HSL formulas. The hue sector then decides which of red, green and blue receives
                // each value.
                double chroma = (1.0 - Math.Abs(2.0 * l - 1.0)) * s;
                double second = chroma * (1.0 - Math.Abs(h / 60.0 % 2.0 - 1.0));
                double match = l - chroma / 2.0;
                double red = 0.0;
                double green = 0.0;
                double blue = 0.0;
                if (h < 60.0)
                {
                    red = chroma;
                    green = second;
                    blue = 0.0;
                }
                else if (h < 120.0)
                {
                    red = second;
                    green = chroma;
                    blue = 0.0;
                }
                else if (h < 180.0)
                {
                    red = 0.0;
                    green = chroma;
                    blue = second;
                }
                else if (h < 240.0)
                {
                    red = 0.0;
                    green = second;
                    blue = chroma;
                }
                else if (h < 300.0)
                {
                    red = second;
                    green = 0.0;
                    blue = chroma;
                }
                else
                {
                    red = chroma;
                    green = 0.0;
                    blue = second;
                }
                int r = Math.Max(0, Math.Min(255, (int)Math.Round((red + match) * 255.0)));
                int g = Math.Max(0, Math.Min(255, (int)Math.Round((green + match) * 255.0)));
                int b = Math.Max(0, Math.Min(255, (int)Math.Round((blue + match) * 255.0)));
                return Color.FromArgb(255, r, g, b);
            }

            /// <summary>
            /// Accepts exactly six hex digits with an optional '#'. Any other length, or digits
            /// Convert.ToInt32 rejects, returns the fallback.
            /// </summary>
            private static Color ParseHexColor(string hex, Color fallback)
            {
                try
                {
                    if (string.IsNullOrEmpty(hex))
                    {
                        return fallback;
                    }
                    string text = hex.Trim().TrimStart('#');
                    if (text.Length == 6)
                    {
                        return Color.FromArgb(255, Convert.ToInt32(text.Substring(0, 2), 16), Convert.ToInt32(text.Substring(2, 2), 16), Convert.ToInt32(text.Substring(4, 2), 16));
                    }
                }
                catch
                {
                }
                return fallback;
            }

            /// <summary>
            /// Reads theme, brightness and saturation from a JSON settings file under the documents
            /// folder; if the file is missing, the defaults are used. Each known theme name selects
            /// a hue, saturation, lightness factor and accent color from a fixed table. Unknown
            /// names keep hue 220 and saturation 36.
            /// </summary>
            private static void LoadThemeColors(out Color highlight, out Color baseTone, out Color accent, out Color accentLight)
            {
                string theme = StringResources.GetString276();
                int brightness = 100;
                int saturationPercent = 100;
                try
                {
                    string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    string path = Path.Combine(folderPath, StringResources.GetString18(), StringResources.GetString277(), StringResources.GetString278());
                    if (File.Exists(path))
                    {
                        string json = File.ReadAllText(path, Encoding.UTF8);
                        // The theme name is lower-cased before it is compared with the table.
                        // Brightness and saturation default to 100 when absent.
                        theme = ReadJsonString(json, StringResources.GetString279(), StringResources.GetString276()).ToLowerInvariant();
                        brightness = Bootstrap.ExtractIntValue(json, StringResources.GetString280(), 100);
                        saturationPercent = Bootstrap.ExtractIntValue(json, StringResources.GetString281(), 100);
                    }
                }
                catch
                {
                }
                double hue = 220.0;
                double saturation = 36.0;
                double lightnessFactor = 1.0;
                string accentHex = StringResources.GetString282();
                if (theme == StringResources.GetString283())
                {
                    hue = 215.0;
                    saturation = 12.0;
                    lightnessFactor = 0.72;
                    accentHex = StringResources.GetString298();
                }
                else if (theme == StringResources.GetString284())
                {
                    hue = 215.0;
                    saturation = 22.0;
                    lightnessFactor = 1.08;
                    accentHex = StringResources.GetString299();
                }
                else if (theme == StringResources.GetString285())
                {
                    hue = 210.0;
                    saturation = 16.0;
                    lightnessFactor = 1.18;
                    accentHex = StringResources.GetString298();
                }
                else if (theme == StringResources.GetString286())
                {
                    hue = 252.0;
                    saturation = 45.0;
                    lightnessFactor = 1.05;
                    accentHex = StringResources.GetString300();
                }
                else if (theme == StringResources.GetString287())
                {
                    hue = 276.0;
                    saturation = 48.0;
                    lightnessFactor = 1.06;
                    accentHex = StringResources.GetString301();
                }
                else if (theme == StringResources.GetString288())
                {
                    hue = 226.0;
                    saturation = 54.0;
                    lightnessFactor = 1.04;
                    accentHex = StringResources.GetString299();
                }
                else if (theme == StringResources.GetString289())
                {
                    hue = 204.0;
                    saturation = 58.0;
                    lightnessFactor = 1.08;
                    accentHex = StringResources.GetString298();
                }
                else if (theme == StringResources.GetString290())
                {
                    hue = 158.0;
                    saturation = 50.0;
                    lightnessFactor = 1.02;
                    accentHex = StringResources.GetString302();
                }
                else if (theme == StringResources.GetString291())
                {
                    hue = 192.0;
                    saturation = 56.0;
                    lightnessFactor = 1.08;
                    accentHex = StringResources.GetString303();
                }
                else if (theme == StringResources.GetString292())
                {
                    hue = 174.0;
                    saturation = 48.0;
                    lightnessFactor = 1.06;
                    accentHex = StringResources.GetString303();
                }
                else if (theme == StringResources.GetString293())
                {
                    hue = 332.0;
                    saturation = 46.0;
                    lightnessFactor = 1.04;
                    accentHex = StringResources.GetString304();
                }
                else if (theme == StringResources.GetString294())
                {
                    hue = 352.0;
                    saturation = 46.0;
                    lightnessFactor = 1.04;
                    accentHex = StringResources.GetString305();
                }
                else if (theme == StringResources.GetString295())
                {
                    hue = 28.0;
                    saturation = 46.0;
                    lightnessFactor = 1.04;
                    accentHex = StringResources.GetString306();
                }
                else if (theme == StringResources.GetString296())
                {
                    hue = 43.0;
                    saturation = 42.0;
                    lightnessFactor = 1.04;
                    accentHex = StringResources.GetString307();
                }
                else if (theme == StringResources.GetString297())
                {
                    hue = 235.0;
                    saturation = 24.0;
                    lightnessFactor = 0.84;
                    accentHex = StringResources.GetString298();
                }
                // The lightness scale is brightness/100 times the theme factor, clamped to
                // 0.25–2.2. Saturation is scaled by its percent and capped at 95. Base lightness
                // is 7.2 times the scale, kept within 3–22, and highlight lightness is 14.5 times
                // the scale, kept within 6–32.
                double lightScale = Math.Max(0.25, Math.Min(2.2, brightness / 100.0 * lightnessFactor));
                double effectiveSaturation = Math.Max(0.0, Math.Min(95.0, saturation * (saturationPercent / 100.0)));
                baseTone = HslToColor(hue, effectiveSaturation * 0.9, Math.Max(3.0, Math.Min(22.0, 7.2 * lightScale)));
                highlight = HslToColor(hue, Math.Min(95.0, effectiveSaturation * 1.02), Math.Max(6.0, Math.Min(32.0, 14.5 * lightScale)));
                accent = ParseHexColor(accentHex, Color.FromArgb(104, 149, 255));
                // The light accent lies halfway between the accent and white. Example: the
                // fallback (104, 149, 255) gives (179, 202, 255).
                accentLight = Color.FromArgb(255, Math.Min(255, (accent.R + 255) / 2), Math.Min(255, (accent.G + 255) / 2), Math.Min(255, (accent.B + 255) / 2));
            }

            /// <summary>
            /// Tries the embedded resource first, then three files under the application folder in
            /// order. It returns a new Bitmap copy, so the stream or file can be closed without
            /// invalidating the image. It returns null when nothing is found or loading throws.
            /// </summary>
            private static Bitmap LoadBitmap(string resourceName, string fileName)
            {
                try
                {
                    string mimeType;
                    byte[] imageBytes = Bootstrap.GetResourceBytes(resourceName, out mimeType);
                    if (imageBytes != null && imageBytes.Length > 0)
                    {
                        using (MemoryStream stream = new MemoryStream(imageBytes))
                        {
                            using (Image image = Image.FromStream(stream))
                            {
                                return new Bitmap(image);
                            }
                        }
                    }
                    string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    string[] candidates = new string[]
                    {
                        Path.Combine(baseDirectory, StringResources.GetString308(), fileName),
                        Path.Combine(baseDirectory, StringResources.GetString309(), fileName),
                        Path.Combine(baseDirectory, fileName)
                    };
                    foreach (string path in candidates)
                    {
                        if (File.Exists(path))
                        {
                            using (Image image = Image.FromFile(path))
                            {
                                return new Bitmap(image);
                            }
                        }
                    }
                }
                catch
                {
                }
                return null;
            }

            private static GraphicsPath CreateRoundedRect(RectangleF rect, float radius)
            {
                // Builds the outline from four quarter arcs, starting at the top-left and going
                // clockwise. The radius must not exceed half the smaller side. The caller owns and
                // disposes the returned path.
                GraphicsPath graphicsPath = new GraphicsPath();
                float diameter = radius * 2f;
                graphicsPath.AddArc(rect.X, rect.Y, diameter, diameter, 180f, 90f);
                graphicsPath.AddArc(rect.Right - diameter, rect.Y, diameter, diameter, 270f, 90f);
                graphicsPath.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
                graphicsPath.AddArc(rect.X, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
                graphicsPath.CloseFigure();
                return graphicsPath;
            }

            /// <summary>
            /// Has two modes. With a background it copies the cached frame and adds a pulsing lamp
            /// and a glow wave across five keys. Otherwise it fills the base color and draws the
            /// logo. Time comes from one stopwatch, so the animation speed does not depend on the
            /// timer interval.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;
                int width = ClientSize.Width;
                int height = ClientSize.Height;
                if (width <= 0 || height <= 0)
                {
                    return;
                }
                double totalSeconds = clock.Elapsed.TotalSeconds;
                if (backgroundImage != null)
                {
                    EnsureFrame(width, height);
                    if (cachedFrame != null)
                    {
                        graphics.DrawImageUnscaled(cachedFrame, 0, 0);
                    }
                    graphics.SmoothingMode = SmoothingMode.HighQuality;
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // Source pixel positions are turned into screen positions through the scale of
                    // imageRect. Glow sizes use the average of the two scales.
                    float scaleX = imageRect.Width / 1629f;
                    float scaleY = imageRect.Height / 965f;
                    float scale = (scaleX + scaleY) * 0.5f;
                    // The pulse runs between 0 and 1 with a period of about 2.24 seconds. It grows
                    // the lamp ellipse from 90 to 106 percent of its size and raises the lamp
                    // alpha from 28 to 72.
                    float pulse = (float)(0.5 + 0.5 * Math.Sin(totalSeconds * 2.8));
                    float lampCenterX = imageRect.X + LampX * scaleX;
                    float lampCenterY = imageRect.Y + LampY * scaleY;
                    float lampRadiusX = 72f * scale * (0.9f + 0.16f * pulse);
                    float lampRadiusY = 42f * scale * (0.9f + 0.16f * pulse);
                    using (GraphicsPath lampPath = new GraphicsPath())
                    {
                        lampPath.AddEllipse(lampCenterX - lampRadiusX, lampCenterY - lampRadiusY, lampRadiusX * 2f, lampRadiusY * 2f);
                        using (PathGradientBrush lampBrush = new PathGradientBrush(lampPath))
                        {
                            lampBrush.CenterColor = Color.FromArgb((int)(28f + 44f * pulse), 255, 226, 130);
                            lampBrush.SurroundColors = new Color[] { Color.FromArgb(0, 255, 170, 40) };
                            graphics.FillPath(lampBrush, lampPath);
                        }
                    }
                    // The phase sweeps 0 to 5 every 2.33 seconds. Distance is wrapped around the
                    // ring, so after the last key the glow continues at the first. Example at
                    // phase 1.3: key 1 has intensity 0.69, key 2 has 0.13, and key 0, at distance
                    // 1.3, is skipped.
                    double phase = totalSeconds * 2.15 % 5.0;
                    float keyRowCenterY = imageRect.Y + KeyRowY * scaleY;
                    float padRowCenterY = imageRect.Y + PadRowY * scaleY;
                    for (int i = 0; i < 5; i++)
                    {
                        double distance = Math.Abs(phase - i);
                        if (distance > 2.5)
                        {
                            distance = 5.0 - distance;
                        }
                        // Intensity follows a Gaussian of the distance. Values of 0.02 or less,
                        // reached beyond about 0.97 of a key, are not drawn at all.
                        float intensity = (float)Math.Exp((0.0 - distance * distance) / 0.24);
                        if (intensity <= 0.02f)
                        {
                            continue;
                        }
                        float keyCenterX = imageRect.X + KeyPositions[i] * scaleX;
                        float glowRadiusX = 86f * scale * (0.75f + 0.35f * intensity);
                        float glowRadiusY = Math.Max(2.2f, 4.2f * scale);
                        using (GraphicsPath glowPath = new GraphicsPath())
                        {
                            glowPath.AddEllipse(keyCenterX - glowRadiusX, keyRowCenterY - glowRadiusY, glowRadiusX * 2f, glowRadiusY * 2f);
                            using (PathGradientBrush glowBrush = new PathGradientBrush(glowPath))
                            {
                                glowBrush.CenterColor = Color.FromArgb((int)(195f * intensity), 255, 240, 165);
                                glowBrush.SurroundColors = new Color[] { Color.FromArgb(0, 255, 180, 40) };
                                graphics.FillPath(glowBrush, glowPath);
                            }
                        }
                        if (glowSprite != null)
                        {
                            float spriteSize = 84f * scale;
                            Rectangle rectangle = new Rectangle((int)Math.Round(keyCenterX - spriteSize * 0.5f), (int)Math.Round(keyRowCenterY - spriteSize * 0.5f), (int)Math.Round(spriteSize), (int)Math.Round(spriteSize));
                            using (ImageAttributes imageAttributes = new ImageAttributes())
                            {
                                ColorMatrix colorMatrix = new ColorMatrix();
                                // The color matrix scales only alpha, so the sprite fades with
                                // intensity while its colors stay the same.
                                colorMatrix.Matrix33 = Math.Min(1f, intensity * 1.08f);
                                imageAttributes.SetColorMatrix(colorMatrix);
                                graphics.DrawImage(glowSprite, rectangle, 0, 0, glowSprite.Width, glowSprite.Height, GraphicsUnit.Pixel, imageAttributes);
                            }
                        }
                        // A softer pad glow is drawn on the second row under the same key, with
                        // its alpha following the same intensity.
                        float padRadiusX = 36f * scale;
                        float padRadiusY = 44f * scale;
                        using (GraphicsPath padPath = new GraphicsPath())
                        {
                            padPath.AddEllipse(keyCenterX - padRadiusX, padRowCenterY - padRadiusY * 0.7f, padRadiusX * 2f, padRadiusY * 1.4f);
                            using (PathGradientBrush padBrush = new PathGradientBrush(padPath))
                            {
                                padBrush.CenterColor = Color.FromArgb((int)(120f * intensity), 255, 188, 52);
                                padBrush.SurroundColors = new Color[] { Color.FromArgb(0, 255, 145, 20) };
                                graphics.FillPath(padBrush, padPath);
                            }
                        }
                    }
                    return;
                }
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // Logo mode scales with DPI but never below 1. The logo is 96 pixels at 96 DPI,
                // placed slightly above center.
                float dpiScale = Math.Max(1f, graphics.DpiX / 96f);
                float centerX = width * 0.5f;
                float centerY = height * 0.46f;
                using (SolidBrush brush = new SolidBrush(baseColor))
                {
                    graphics.FillRectangle(brush, 0, 0, width, height);
                }
                float logoSize = 96f * dpiScale;
                float logoX = centerX - logoSize * 0.5f;
                float logoY = centerY - 100f * dpiScale;
                RectangleF rect = new RectangleF(logoX, logoY, logoSize, logoSize);
                using (GraphicsPath logoPath = CreateRoundedRect(rect, 22f * dpiScale))
                {
                    if (logoImage != null)
                    {
                        // The graphics state is saved and restored around the clip, so the border
                        // drawn next is not clipped to the rounded shape.
                        GraphicsState state = graphics.Save();
                        graphics.SetClip(logoPath);
                        graphics.DrawImage(logoImage, rect);
                        graphics.Restore(state);
                    }
                    using (Pen pen = new Pen(Color.FromArgb(135, 255, 186, 92), 1.4f * dpiScale))
                    {
                        graphics.DrawPath(pen, logoPath);
                    }
                }
            }

            /// <summary>
            /// Runs about 45 times a second while the splash is visible. Invalidate only schedules
            /// a repaint; OnPaint does the drawing.
            /// </summary>
            private void OnAnimationTick(object sender, EventArgs e)
            {
                try
                {
                    Invalidate();
                }
                catch
                {
                }
            }

            /// <summary>
            /// X positions of the five keys in source pixels, read in order by the glow wave.
            /// </summary>
            private static readonly float[] KeyPositions = new float[] { 735.5f, 776.2f, 815.5f, 854.5f, 893.5f };
        }

        /// <summary>
        /// Serves filtered web requests from embedded resources. OnFormLoad sets Environment before
        /// subscribing ServeResource.
        /// </summary>
        private sealed class WebResourceHandler
        {
            public CoreWebView2Environment Environment;

            /// <summary>
            /// One special path returns fixed text. Any other path is unescaped and looked up with
            /// Bootstrap.GetResourceBytes; a hit returns 200 with headers built around its MIME
            /// type, and a miss returns 404. If this throws, no response is set and WebView2
            /// handles the request as usual.
            /// </summary>
            public void ServeResource(object sender, CoreWebView2WebResourceRequestedEventArgs e)
            {
                try
                {
                    Uri uri = new Uri(e.Request.Uri);
                    string path = Uri.UnescapeDataString(uri.AbsolutePath ?? StringResources.GetString332());
                    if (path.Equals(StringResources.GetString231(), StringComparison.OrdinalIgnoreCase))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(StringResources.GetString232());
                        e.Response = Environment.CreateWebResourceResponse(new MemoryStream(bytes, writable: false), 200, StringResources.GetString94(), StringResources.GetString333());
                        return;
                    }
                    string mimeType;
                    byte[] data = Bootstrap.GetResourceBytes(path, out mimeType);
                    if (data != null)
                    {
                        e.Response = Environment.CreateWebResourceResponse(new MemoryStream(data, writable: false), 200, StringResources.GetString94(), StringResources.GetString334() + mimeType + StringResources.GetString335());
                    }
                    else
                    {
                        byte[] notFound = Encoding.UTF8.GetBytes(StringResources.GetString336());
                        e.Response = Environment.CreateWebResourceResponse(new MemoryStream(notFound, writable: false), 404, StringResources.GetString336(), StringResources.GetString337());
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds the startup script from saved files on a worker thread. It also sets ZoomPercent
        /// from the saved settings, clamped to 90–115, for OnFormLoad to read afterwards.
        /// </summary>
        private sealed class SettingsScriptBuilder
        {
            public int ZoomPercent;

            /// <summary>
            /// Reads the settings file and seven data files from a folder under the documents
            /// folder. It resolves the library and user folders, each of which a pointer file can
            /// override. It then loads their index files, with a resource value when missing, and
            /// concatenates everything between fixed fragments in a fixed order that the page
            /// script depends on.
            /// </summary>
            public string BuildSettingsScript()
            {
                string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string dataFolder = Path.Combine(documentsPath, StringResources.GetString339());
                string settings = Bootstrap.ReadLicenseFile(Path.Combine(dataFolder, StringResources.GetString278()));
                string file1 = Bootstrap.ReadLicenseFile(Path.Combine(dataFolder, StringResources.GetString340()));
                string file2 = Bootstrap.ReadLicenseFile(Path.Combine(dataFolder, StringResources.GetString341()));
                string file3 = Bootstrap.ReadLicenseFile(Path.Combine(dataFolder, StringResources.GetString342()));
                string file4 = Bootstrap.ReadLicenseFile(Path.Combine(dataFolder, StringResources.GetString343()));
                string file5 = Bootstrap.ReadLicenseFile(Path.Combine(dataFolder, StringResources.GetString344()));
                string file6 = Bootstrap.ReadLicenseFile(Path.Combine(dataFolder, StringResources.GetString345()));
                string file7 = Bootstrap.ReadLicenseFile(Path.Combine(dataFolder, StringResources.GetString346()));
                string libraryFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringResources.GetString347());
                string libraryPointer = Path.Combine(dataFolder, StringResources.GetString348());
                // The pointer file's contents replace the default library folder only when they
                // name a folder that exists. Read errors keep the default.
                if (File.Exists(libraryPointer))
                {
                    try
                    {
                        // Whitespace and a leading byte-order mark are removed, since files saved
                        // by editors often start with one.
                        string pointed = File.ReadAllText(libraryPointer, Encoding.UTF8).Trim().TrimStart('\uFEFF');
                        if (!string.IsNullOrEmpty(pointed) && Directory.Exists(pointed))
                        {
                            libraryFolder = pointed;
                        }
                    }
                    catch
                    {
                    }
                }
                string libraryIndexPath = Path.Combine(libraryFolder, StringResources.GetString349());
                // A missing library index becomes a resource value instead of an empty string.
                string libraryIndex = File.Exists(libraryIndexPath) ? Bootstrap.ReadLicenseFile(libraryIndexPath) : StringResources.GetString132();
                // Two substitutions escape the folder path before it is embedded in the script
                // text.
                string libraryFolderText = libraryFolder.Replace(StringResources.GetString152(), StringResources.GetString153()).Replace(StringResources.GetString133(), StringResources.GetString154());
                string userFolder = Path.Combine(documentsPath, StringResources.GetString350());
                string userPointer = Path.Combine(dataFolder, StringResources.GetString351());
                if (File.Exists(userPointer))
                {
                    try
                    {
                        string pointed = File.ReadAllText(userPointer, Encoding.UTF8).Trim().TrimStart('\uFEFF');
                        // The user folder override is also refused when it is the library folder.
                        // Trailing backslashes are removed before comparing, so "C:\x" and "C:\x\"
                        // count as the same folder.
                        if (!string.IsNullOrEmpty(pointed) && Directory.Exists(pointed) && !string.Equals(pointed.TrimEnd('\\'), libraryFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                        {
                            userFolder = pointed;
                        }
                    }
                    catch
                    {
                    }
                }
                string userIndexPath = Path.Combine(userFolder, StringResources.GetString349());
                // If the user folder has no index at its top level, one inside a fixed subfolder
                // is used instead.
                if (!File.Exists(userIndexPath))
                {
                    string nestedIndexPath = Path.Combine(userFolder, StringResources.GetString352(), StringResources.GetString349());
                    if (File.Exists(nestedIndexPath))
                    {
                        userIndexPath = nestedIndexPath;
                    }
                }
                string userIndex = File.Exists(userIndexPath) ? Bootstrap.ReadLicenseFile(userIndexPath) : StringResources.GetString132();
                string userFolderText = userFolder.Replace(StringResources.GetString152(), StringResources.GetString153()).Replace(StringResources.GetString133(), StringResources.GetString154());
                string appFolder = Path.Combine(documentsPath, StringResources.GetString18());
                string appFolderText = appFolder.Replace(StringResources.GetString152(), StringResources.GetString153()).Replace(StringResources.GetString133(), StringResources.GetString154());
                // A missing or unreadable zoom value defaults to 100. The clamp keeps the range
                // the same as SetZoomPercent.
                int zoom = Bootstrap.ExtractIntValue(settings, StringResources.GetString353(), 100);
                ZoomPercent = Math.Max(90, Math.Min(115, zoom));
                return string.Concat(new string[]
                {
                    StringResources.GetString354(), settings,
                    StringResources.GetString355(), file1,
                    StringResources.GetString356(), file2,
                    StringResources.GetString357(), file3,
                    StringResources.GetString358(), file4,
                    StringResources.GetString359(), file5,
                    StringResources.GetString360(), file6,
                    StringResources.GetString361(), file7,
                    StringResources.GetString362(), appFolderText,
                    StringResources.GetString363(), libraryFolderText,
                    StringResources.GetString364(), userFolderText,
                    StringResources.GetString365(), libraryIndex,
                    StringResources.GetString366(), userIndex,
                    StringResources.GetString367()
                });
            }
        }

        /// <summary>
        /// Sequential layout matching the winmm input-capabilities structure. Marshal.SizeOf of
        /// this type is passed to midiInGetDevCaps, and the device name is a fixed 32-character
        /// buffer that CharSet.Auto marshals as Unicode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MIDIINCAPS
        {
            public ushort wMid;

            public ushort wPid;

            public uint vDriverVersion;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;

            public uint dwSupport;
        }

        /// <summary>
        /// Signature winmm uses to call back with input. Instances passed to midiInOpen must stay
        /// referenced, which midiCallbacks ensures, until the device is closed.
        /// </summary>
        private delegate void MidiInProc(IntPtr handle, uint message, IntPtr instance, UIntPtr param1, UIntPtr param2);
    }
}
