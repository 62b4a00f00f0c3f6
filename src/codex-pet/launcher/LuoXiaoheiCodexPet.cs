/*
 * A small desktop pet driven by local status reports. StateBridge serves HTTP on loopback port
 * 17352 and passes each valid POST /status report to a callback as a state plus message. PetWindow
 * is a borderless, transparent, topmost WPF window that draws a sprite cat and advances it on a 42
 * ms timer. Each tick the timer picks an idle, walk or run frame, bobs the cat, and steps the
 * window toward a random point on the virtual screen. UpdateState, SetAnimation and
 * SetClickThrough are the outside controls; the owner MainWindow supplies brush and label helpers
 * and is reopened by double-clicking the cat.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace LuoXiaoheiCodexPet {
    /// <summary>
    /// Turns local HTTP requests into callback(state, message) calls. Start is called once; Dispose
    /// stops the listener and ends the worker loop.
    /// </summary>
    internal sealed class StateBridge : IDisposable {
        private readonly Action<string, string> callback;
        private HttpListener listener;
        private Thread worker;
        private volatile bool disposed;
        /// <summary>
        /// The callback runs on the listener's worker thread, not the UI thread, so the code it
        /// calls must marshal to the dispatcher itself.
        /// </summary>
        internal StateBridge(Action<string, string> onStatus) { callback = onStatus; }
        internal void Start() {
            listener = new HttpListener();
            // Binds only the loopback address. If Start throws, for example because the port is
            // taken or access is denied, the callback gets "error" with a message and no worker
            // thread is created.
            listener.Prefixes.Add("http://127.0.0.1:17352/");
            try { listener.Start(); }
            catch { callback("error", "状态端口 17352 无法启用。"); return; }
            // A background thread, so a GetContext call blocked here does not keep the process
            // alive at exit.
            worker = new Thread(Listen) { IsBackground = true };
            worker.Start();
        }
        private void Listen() {
            while (!disposed && listener.IsListening) {
                HttpListenerContext context = null;
                // GetContext blocks until a request arrives. Stopping the listener in Dispose
                // makes it throw; the disposed flag turns that throw into an exit, while other
                // failures just wait for the next request.
                try { context = listener.GetContext(); }
                catch { if (disposed) return; continue; }
                try {
                    // Routing: GET /health answers 200, POST /status is parsed, and any other
                    // method or path gets 404.
                    if (context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == "/health") Respond(context, 200, "{\"ok\":true}");
                    else if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/status") {
                        // Decodes the body with the encoding the request declares.
                        string body = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding).ReadToEnd();
                        // Regular expressions pull out the string values instead of a JSON parser.
                        // For {"state":"running","message":"build ok"} this gives "running" and
                        // "build ok". The message pattern also accepts an empty string.
                        Match stateMatch = Regex.Match(body, "\\\"state\\\"\\s*:\\s*\\\"([^\\\"]+)\\\"");
                        Match messageMatch = Regex.Match(body, "\\\"message\\\"\\s*:\\s*\\\"([^\\\"]*)\\\"");
                        // A missing or unknown state returns 400 and does not call the callback. A
                        // valid state with no message falls back to a fixed default text.
                        if (!stateMatch.Success || !Valid(stateMatch.Groups[1].Value)) Respond(context, 400, "{\"ok\":false}");
                        else { callback(stateMatch.Groups[1].Value, messageMatch.Success ? messageMatch.Groups[1].Value : "本地状态已更新。"); Respond(context, 200, "{\"ok\":true}"); }
                    } else Respond(context, 404, "{\"ok\":false}");
                } catch { try { Respond(context, 500, "{\"ok\":false}"); } catch { } }
            }
        }
        /// <summary>
        /// Exact, case-sensitive match against five state names.
        /// </summary>
        private static bool Valid(string value) { return value == "idle" || value == "thinking" || value == "running" || value == "completed" || value == "error"; }
        /// <summary>
        /// Sends a UTF-8 JSON body with an explicit length, then closes the response, which
        /// completes the request.
        /// </summary>
        private static void Respond(HttpListenerContext context, int code, string body) {
            byte[] data = Encoding.UTF8.GetBytes(body); context.Response.StatusCode = code; context.Response.ContentType = "application/json; charset=utf-8"; context.Response.ContentLength64 = data.Length; context.Response.OutputStream.Write(data, 0, data.Length); context.Response.Close();
        }
        /// <summary>
        /// Sets disposed before stopping, so the exception the blocked GetContext throws ends the
        /// loop instead of retrying.
        /// </summary>
        public void Dispose() { disposed = true; if (listener != null) { try { listener.Stop(); listener.Close(); } catch { } } }
    }

    internal sealed class PetWindow : Window {
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Extended window style bit that lets mouse input pass through the window to whatever lies
        /// beneath.
        /// </summary>
        private const int WS_EX_TRANSPARENT = 0x20;
        [DllImport("user32.dll", SetLastError=true)] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", SetLastError=true)] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        private readonly MainWindow owner;
        private readonly DispatcherTimer timer;
        private readonly List<ImageSource> idleFrames = new List<ImageSource>();
        private readonly List<ImageSource> walkFrames = new List<ImageSource>();
        private readonly List<ImageSource> runFrames = new List<ImageSource>();
        private Image sprite;
        private TextBlock speech;
        private TextBlock status;
        private TextBlock mode;
        /// <summary>
        /// motion offsets the cat canvas for the bob, and facing mirrors the sprite horizontally
        /// when it moves left.
        /// </summary>
        private readonly TranslateTransform motion = new TranslateTransform();
        private readonly ScaleTransform facing = new ScaleTransform(1.0, 1.0);
        private string state = "idle";
        private string speed = "medium";
        private string roamGait = "walk";
        private readonly Random wander = new Random();
        private IntPtr hwnd;
        private int frame;
        /// <summary>
        /// restFrames counts the timer ticks left before the window moves again; animationTicks
        /// counts ticks since the last target was chosen and drives frame selection; tick is the
        /// phase of the bob sine.
        /// </summary>
        private int restFrames;
        private int animationTicks;
        private double tick;
        private double roamX;
        private double roamY;
        private bool closing;
        private bool clickThrough;
        private bool dragging;
        private bool roamReady;
        public PetWindow(MainWindow ownerWindow) { owner = ownerWindow; Width = 310; Height = 348; WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        // Starts 32 px in from the bottom-right corner of the primary work area.
        Topmost = true; ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize; Left = SystemParameters.WorkArea.Right - Width - 32; Top = SystemParameters.WorkArea.Bottom - Height - 32;
            var root = new Grid();
            speech = new TextBlock { Text = "小黑正在工作台里散步。", Foreground = MainWindow.Brush("#D7EFEA"), FontSize = 11, TextWrapping = TextWrapping.Wrap, MaxWidth = 181, FontFamily = new FontFamily("Microsoft YaHei UI") };
            root.Children.Add(new Border { Background = MainWindow.Brush("#163035"), BorderBrush = MainWindow.Brush("#6FAE9B"), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(12,12,12,3), Padding=new Thickness(12,9,12,9), HorizontalAlignment=HorizontalAlignment.Left, VerticalAlignment=VerticalAlignment.Top, Margin=new Thickness(20,20,0,0), Child=speech });
            var cat = BuildCat(); cat.RenderTransform = motion; cat.MouseLeftButtonDown += CatMouseDown; root.Children.Add(cat);
            var statusPanel = new StackPanel { Orientation = Orientation.Horizontal };
            status = new TextBlock { Text = "● 自在巡游", Foreground = MainWindow.Brush("#B4CBC7"), FontSize = 9 };
            mode = new TextBlock { Text = "  |  动态 · 中", Foreground = MainWindow.Brush("#7EC3B2"), FontSize = 9 }; statusPanel.Children.Add(status); statusPanel.Children.Add(mode);
            root.Children.Add(new Border { Background = MainWindow.Brush("#102327"), BorderBrush = MainWindow.Brush("#386257"), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(14), Padding=new Thickness(9,4,9,4), HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Bottom, Margin=new Thickness(0,0,0,7), Child=statusPanel });
            // The window handle only exists after SourceInitialized, so click-through is applied
            // there. Closing is cancelled and turned into Hide unless CloseSilently has set the
            // closing flag.
            Content = root; SourceInitialized += delegate { hwnd = new WindowInteropHelper(this).Handle; ApplyClickThrough(); }; Loaded += delegate { ChooseRoamTarget(true); }; Closing += delegate(object sender, CancelEventArgs e) { if (!closing) { e.Cancel = true; Hide(); } };
            // 42 ms is about 24 ticks per second. Every rest length, frame delay and step distance
            // below is counted in these ticks.
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(42) }; timer.Tick += Animate; timer.Start();
        }
        private Canvas BuildCat() {
            var canvas = new Canvas { Width = 238, Height = 230, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 23, 27) };
            var shadow = new Ellipse { Width=157, Height=19, Fill = MainWindow.Brush("#3310181B") }; Canvas.SetLeft(shadow,35); Canvas.SetTop(shadow,207); canvas.Children.Add(shadow);
            // Sprite folders are resolved against the application base directory, not the working
            // directory.
            string spriteDirectory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "pet-sprites");
            string motionDirectory = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "pet-motion");
            // Expects up to 8 idle, 6 walk and 6 run frames, numbered from 01. LoadFrames skips
            // missing files, so any list may come up short or empty.
            LoadFrames(idleFrames, spriteDirectory, "xiaohei-cursor-frame-{0:d2}.png", 8);
            LoadFrames(walkFrames, motionDirectory, "xiaohei-walk-{0:d2}.png", 6);
            LoadFrames(runFrames, motionDirectory, "xiaohei-run-{0:d2}.png", 6);
            // Uses the first frame that exists. With no frames at all, a plain ellipse is drawn
            // and sprite stays null, which ShowFrame checks before touching it.
            ImageSource firstFrame = idleFrames.Count > 0 ? idleFrames[0] : walkFrames.Count > 0 ? walkFrames[0] : runFrames.Count > 0 ? runFrames[0] : null;
            if (firstFrame != null) {
                sprite = new Image { Source = firstFrame, Width=220, Height=220, Stretch=Stretch.Uniform, RenderTransformOrigin=new Point(0.5,0.5), RenderTransform=facing };
                Canvas.SetLeft(sprite,5); canvas.Children.Add(sprite);
            } else {
                var placeholder = new Ellipse { Width=120, Height=120, Fill=MainWindow.Brush("#263B3C") }; Canvas.SetLeft(placeholder,55); Canvas.SetTop(placeholder,78); canvas.Children.Add(placeholder);
            }
            var terminalOrb = new Ellipse { Width=34, Height=34, Fill=MainWindow.Brush("#75C7A3"), Stroke=MainWindow.Brush("#D9FFD8"), StrokeThickness=1, Opacity=0.88 }; Canvas.SetLeft(terminalOrb,193); Canvas.SetTop(terminalOrb,164); canvas.Children.Add(terminalOrb);
            var terminal = new TextBlock { Text=">_", Foreground=MainWindow.Brush("#0F443B"), FontSize=10, FontWeight=FontWeights.Bold }; Canvas.SetLeft(terminal,200); Canvas.SetTop(terminal,173); canvas.Children.Add(terminal);
            return canvas;
        }
        private static void LoadFrames(List<ImageSource> target, string folder, string filePattern, int count) {
            for (int index = 1; index <= count; index++) {
                string framePath = System.IO.Path.Combine(folder, string.Format(filePattern, index));
                if (!File.Exists(framePath)) continue;
                // OnLoad reads the whole file during EndInit, so the file is not held open. Freeze
                // makes the bitmap immutable.
                var image = new BitmapImage(); image.BeginInit(); image.CacheOption=BitmapCacheOption.OnLoad; image.UriSource=new Uri(framePath); image.EndInit(); image.Freeze(); target.Add(image);
            }
        }
        private void CatMouseDown(object sender, MouseButtonEventArgs e) {
            // A double-click brings the owner window forward instead of starting a drag.
            if (e.ClickCount > 1) { owner.Show(); owner.Activate(); return; }
            if (!clickThrough && e.LeftButton == MouseButtonState.Pressed) {
                // DragMove blocks until the button is released. The dragging flag stops
                // RoamAcrossScreen moving the window meanwhile. Afterwards the cat rests for 120
                // ticks (about 5 s) and then heads for a fresh target.
                dragging = true; DragMove(); dragging = false; restFrames = 120; ChooseRoamTarget(false);
            }
        }
        internal void SetClickThrough(bool value) { clickThrough = value; ApplyClickThrough(); }
        /// <summary>
        /// Does nothing until the handle exists. It reads the current extended style and sets or
        /// clears only the transparent bit, keeping the other bits.
        /// </summary>
        private void ApplyClickThrough() { if (hwnd == IntPtr.Zero) return; int value = GetWindowLong(hwnd, GWL_EXSTYLE); SetWindowLong(hwnd, GWL_EXSTYLE, clickThrough ? value | WS_EX_TRANSPARENT : value & ~WS_EX_TRANSPARENT); }
        /// <summary>
        /// "off" freezes the cat on the first idle frame. Any other speed picks a new target and
        /// starts after a short 14-tick rest.
        /// </summary>
        internal void SetAnimation(string value) { speed = value; UpdateMotionLabel(); if (value != "off") ChooseRoamTarget(true); else ShowFrame(idleFrames, 0); }
        internal void UpdateState(string value, string message) {
            // The target is chosen before the text is set, so the state's own line replaces any
            // roaming line ChooseRoamTarget wrote. The message argument is shown only for states
            // without a fixed line, such as idle.
            state = value; ChooseRoamTarget(false);
            speech.Text = value == "thinking" ? "小黑围着无限绕圈圈：路这样走对吗？" : value == "running" ? "小黑叼着进度条飞奔：我来啦！" : value == "completed" ? "小黑原地蹦两下：好耶，收好啦！" : value == "error" ? "小黑贴着你趴好：别急，慢慢来。" : value == "composing" ? "小黑贴在输入框边：我听着呢。" : message;
            status.Text = "● " + MainWindow.StateLabel(value); status.Foreground = value == "error" ? MainWindow.Brush("#F18484") : value == "thinking" ? MainWindow.Brush("#F1C46F") : value == "completed" ? MainWindow.Brush("#F5DC79") : MainWindow.Brush("#B4CBC7");
            // Rest before moving: 4 ticks for running, 24 for thinking, 50 for every other state.
            restFrames = value == "running" ? 4 : value == "thinking" ? 24 : 50;
        }
        private void ChooseRoamTarget(bool quickStart) {
            const double edge = 18;
            double minX = SystemParameters.VirtualScreenLeft + edge;
            double minY = SystemParameters.VirtualScreenTop + edge;
            // Targets are window top-left positions anywhere on the virtual screen, across all
            // monitors, kept 18 px from its edges. Math.Max collapses the range to its minimum
            // when the window is larger than the screen.
            double maxX = Math.Max(minX, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - Width - edge);
            double maxY = Math.Max(minY, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - Height - edge);
            roamX = minX + wander.NextDouble() * (maxX - minX);
            roamY = minY + wander.NextDouble() * (maxY - minY);
            roamReady = true;
            if (quickStart) restFrames = 14;
            // Running and completed always run; thinking, composing and error always walk; any
            // other state walks about 66% of the time and otherwise runs.
            roamGait = state == "running" || state == "completed" ? "run" : state == "thinking" || state == "composing" || state == "error" ? "walk" : wander.NextDouble() < 0.66 ? "walk" : "run";
            animationTicks = 0;
            frame = 0;
            UpdateMotionLabel();
            // Roaming chatter is skipped for states that keep their own line. The null check
            // covers calls made before the speech block exists.
            if (speech == null || state == "running" || state == "thinking" || state == "completed" || state == "error") return;
            string[] walkLines = {
                "小黑慢慢走，去窗边瞅瞅。",
                "小黑甩甩尾巴，找找新点子。",
                "小黑踩着小步子，去另一头看看。"
            };
            string[] runLines = {
                "小黑突然想跑两圈：嗖一下就走啦！",
                "小黑眼睛一亮：去那边探险！",
                "小黑尾巴一甩：追上我才算赢哦！"
            };
            string[] options = roamGait == "run" ? runLines : walkLines;
            speech.Text = options[wander.Next(options.Length)];
        }
        private void UpdateMotionLabel() {
            if (mode == null) return;
            if (speed == "off") { mode.Text = "  |  原地陪你"; return; }
            string speedText = speed == "slow" ? "慢速" : speed == "fast" ? "快速" : "中速";
            mode.Text = roamGait == "run" ? "  |  快乐跑 · " + speedText : "  |  慢慢走 · " + speedText;
        }
        private void RoamAcrossScreen() {
            if (!roamReady || dragging) return;
            // While resting, each tick only counts down; the window stays put.
            if (restFrames > 0) { restFrames--; return; }
            double deltaX = roamX - Left;
            double deltaY = roamY - Top;
            double distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            // Within 4 px the target counts as reached. The cat then rests for 70 to 219 ticks and
            // a new target is chosen.
            if (distance < 4.0) {
                restFrames = wander.Next(70, 220);
                ChooseRoamTarget(false);
                return;
            }
            double speedMultiplier = speed == "slow" ? 0.76 : speed == "fast" ? 1.32 : 1.0;
            // Pixels per tick. For example, run at fast speed gives 7.2 × 1.32 = 9.504, and 11.21
            // in the running state. Walk at slow speed while thinking gives 1.75 × 0.76 × 0.76 ≈
            // 1.01.
            double movement = (roamGait == "run" ? 7.2 : 1.75) * speedMultiplier;
            if (state == "running") movement *= 1.18;
            else if (state == "thinking" || state == "composing") movement *= 0.76;
            else if (state == "error") movement *= 0.58;
            // Capping the step at the remaining distance stops the window overshooting the target.
            movement = Math.Min(movement, distance);
            facing.ScaleX = deltaX < 0 ? -1 : 1;
            Left += deltaX / distance * movement;
            Top += deltaY / distance * movement;
        }
        private void ShowFrame(List<ImageSource> sourceFrames, int index) {
            if (sprite == null || sourceFrames.Count == 0) return;
            // Math.Abs and the modulo keep any index inside the list.
            int next = Math.Abs(index) % sourceFrames.Count;
            // Reassigns the source only when the frame actually changes, not on every tick.
            if (!object.ReferenceEquals(sprite.Source, sourceFrames[next])) sprite.Source = sourceFrames[next];
        }
        private void Animate(object sender, EventArgs e) {
            // With animation off there is no bob, no frame cycling and no roaming.
            if (speed == "off") { motion.X = 0; motion.Y = 0; ShowFrame(idleFrames, 0); return; }
            double amount = speed == "slow" ? .075 : speed == "fast" ? .150 : .100;
            tick += amount;
            animationTicks++;
            if (restFrames > 0) {
                int idleDelay = speed == "fast" ? 3 : 5;
                // Each idle frame shows for idleDelay ticks. With a delay of 5 and 8 frames, tick
                // 42 gives 42 / 5 = 8, and 8 % 8 = 0, so the cycle restarts at the first frame.
                frame = idleFrames.Count == 0 ? 0 : animationTicks / idleDelay % idleFrames.Count;
                ShowFrame(idleFrames, frame);
                motion.X = 0;
                motion.Y = -Math.Abs(Math.Sin(tick * 1.2)) * 2;
            } else if (roamGait == "run") {
                // Run frames change every 2 to 4 ticks and bob up to 4.5 px, faster and higher
                // than the walk's 4 to 7 ticks and 1.5 px.
                int runDelay = speed == "slow" ? 4 : speed == "fast" ? 2 : 3;
                frame = runFrames.Count == 0 ? 0 : animationTicks / runDelay % runFrames.Count;
                ShowFrame(runFrames, frame);
                motion.X = 0;
                motion.Y = -Math.Abs(Math.Sin(tick * 4.8)) * 4.5;
            } else {
                int walkDelay = speed == "slow" ? 7 : speed == "fast" ? 4 : 5;
                frame = walkFrames.Count == 0 ? 0 : animationTicks / walkDelay % walkFrames.Count;
                ShowFrame(walkFrames, frame);
                motion.X = 0;
                motion.Y = -Math.Abs(Math.Sin(tick * 2.2)) * 1.5;
            }
            // Movement comes after the frame update. While restFrames is above zero only idle
            // frames show and the window does not move.
            RoamAcrossScreen();
        }
        /// <summary>
        /// Setting closing first lets the Closing handler allow a real close instead of hiding; the
        /// timer is stopped before the window closes.
        /// </summary>
        internal void CloseSilently() { closing = true; timer.Stop(); Close(); }
    }
}
