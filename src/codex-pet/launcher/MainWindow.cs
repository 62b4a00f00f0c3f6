/*
 * Builds a small control window that shows the latest state and message and drives a separate
 * PetWindow. A StateBridge reports each (state, message) pair through a callback, and that
 * callback refreshes the labels here and forwards the pair to the pet. The checkbox, combo box and
 * button call straight into the pet. The bridge starts only once the window has loaded, and it is
 * disposed before the pet closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LuoXiaoheiCodexPet {
    internal sealed class MainWindow : Window {
        private readonly PetWindow pet;
        private readonly StateBridge bridge;
        /// <summary>
        /// WPF requires the UI thread to be a single-threaded apartment, so the entry point carries
        /// STAThread.
        /// </summary>
        [STAThread] private static void Main() { new Application().Run(new MainWindow()); }
        internal static SolidColorBrush Brush(string color) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
        /// <summary>
        /// Matches exact strings only; "idle", null and any unknown state all fall through to the
        /// final label.
        /// </summary>
        internal static string StateLabel(string state) {
            return state == "thinking" ? "思考中" : state == "running" ? "执行中" : state == "completed" ? "已完成" : state == "error" ? "出错了" : state == "composing" ? "输入中" : "自在巡游";
        }
        public MainWindow() {
            Title = "罗小黑 Codex 桌宠"; Width = 320; Height = 280; ResizeMode = ResizeMode.CanMinimize; Background = Brush("#102327"); FontFamily = new FontFamily("Microsoft YaHei UI");
            pet = new PetWindow(this);
            var panel = new StackPanel { Margin = new Thickness(18) };
            var stateText = new TextBlock { Text = "● " + StateLabel("idle"), Foreground = Brush("#D7EFEA"), FontSize = 16 };
            var messageText = new TextBlock { Text = "等待 Codex 状态：127.0.0.1:17352", Foreground = Brush("#B4CBC7"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 14) };
            var clickThrough = new CheckBox { Content = "鼠标穿透", Foreground = Brush("#D7EFEA"), Margin = new Thickness(0, 0, 0, 10) };
            clickThrough.Checked += delegate { pet.SetClickThrough(true); }; clickThrough.Unchecked += delegate { pet.SetClickThrough(false); };
            // speeds and speedLabels are parallel arrays, so a combo box index selects the
            // matching speed value, e.g. index 2 gives "medium". SelectedIndex is set before the
            // handler is attached, so the initial choice does not call SetAnimation.
            string[] speeds = { "off", "slow", "medium", "fast" };
            string[] speedLabels = { "原地陪你", "慢速", "中速", "快速" };
            var animation = new ComboBox { ItemsSource = speedLabels, SelectedIndex = 2, Margin = new Thickness(0, 0, 0, 10) };
            animation.SelectionChanged += delegate { pet.SetAnimation(speeds[animation.SelectedIndex]); };
            var showPet = new Button { Content = "显示小黑", Padding = new Thickness(10, 4, 10, 4), HorizontalAlignment = HorizontalAlignment.Left };
            showPet.Click += delegate { pet.Show(); };
            panel.Children.Add(stateText); panel.Children.Add(messageText); panel.Children.Add(clickThrough); panel.Children.Add(animation); panel.Children.Add(showPet);
            Content = panel;
            bridge = new StateBridge(delegate(string state, string message) {
                // BeginInvoke queues the update onto this window's dispatcher, so the controls and
                // the pet are touched only on the UI thread and the bridge's caller is not
                // blocked.
                Dispatcher.BeginInvoke(new Action(delegate { stateText.Text = "● " + StateLabel(state); messageText.Text = message; pet.UpdateState(state, message); }));
            });
            // The pet is shown before the bridge starts, so the first state update finds the pet
            // already visible.
            Loaded += delegate { pet.Show(); bridge.Start(); };
            Closed += delegate { bridge.Dispose(); pet.CloseSilently(); };
        }
    }
}
