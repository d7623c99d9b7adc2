/*
 * Shows the expiry notice as a dialog window whose content is a UserControl loaded at run time
 * from a loose XAML file. The constructor puts the day count, its colour and an icon into named
 * elements of that view. Once the window handle exists, sizing and minimise/maximise options are
 * stripped. Clicks from the view's buttons and check box are handled in one place: two buttons
 * open web pages, and OK saves the skip state through CsPubFunc's static days and registry path
 * before closing.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Xml;

namespace IjChkLimit
{
    public partial class IjCheckLimitMain : Window
    {
        const uint SC_SIZE = 0xF000;
        const uint SC_MOVE = 0xF010;
        const uint SC_MINIMIZE = 0xF020;
        const uint SC_MAXIMIZE = 0xF030;
        const uint SC_CLOSE = 0xF060;

        const int GWL_STYLE = -16;
        const uint WS_SYSMENU = 0x00080000;
        const uint WS_MINIMIZEBOX = 0x00020000;
        const uint WS_MAXIMIZEBOX = 0x00010000;
        // --- 拡張スタイルの定義 ---
        const int GWL_EXSTYLE = -20;
        const int WS_EX_DLGMODALFRAME = 0x00000001;

        [DllImport("user32.dll")]
        static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll")] 
        static extern bool DeleteMenu(IntPtr hMenu, uint uPosition, uint uFlags);
        [DllImport("user32.dll")] 
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")] 
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        bool isCheckSkip = false;

        public IjCheckLimitMain(
            string quavirelIconPath,
            string viewXamlFullpath,
            int days)
        {
            // The navigate handler below is registered with handledEventsToo set to true, so
            // hyperlinks in the loaded view reach it even if something marks the event handled.
            InitializeComponent();
            // Hyperlink.RequestNavigate を捕まえるハンドラ
            this.AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(OnHyperlinkRequestNavigate), true);

            // The style changes need a window handle, which exists only from SourceInitialized on.
            this.SourceInitialized += OnSourceInitialized;

            // The view is loaded from a loose XAML file at run time. The element names Days,
            // Days2, QuavirelIcon, CheckSkip and the button names form a contract with those
            // files, and a name that is not found is simply skipped.
            var view = LoadViewFromFile<UserControl>(viewXamlFullpath)!;
            // Counts below 31 are drawn in red and 31 or more in black; for example, 30 is red.
            Brush foreColor = (days < 31) ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.Black);

            if (view.FindName("Days") is TextBlock daysText)
            {
                daysText.Text = $"{days}";
                daysText.Foreground = foreColor;
            }

            if (view.FindName("Days2") is TextBlock days2Text)
            {
                days2Text.Text = $"{days}";
                days2Text.Foreground = foreColor;
            }

            if (view.FindName("QuavirelIcon") is Image icon)
            {
                // OnLoad reads the whole image during EndInit so the file is not held open, and
                // Freeze makes the bitmap read-only.
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(quavirelIconPath, UriKind.Absolute);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                icon.Source = bmp;
            }
            this.Host.Content = view;
        }
        /// <summary>
        /// Parses the file with XamlReader. A missing file, a parse error with its position, or any
        /// other error is shown in a message box and null is returned; null is also returned when
        /// the root element is not a T.
        /// </summary>
        static T? LoadViewFromFile<T>(string viewXamlFullpath) where T : class
        {
            try
            {
                using var fs = File.OpenRead(viewXamlFullpath);
                using var reader = XmlReader.Create(fs);
                return System.Windows.Markup.XamlReader.Load(reader) as T;
            }
            catch (FileNotFoundException fnf)
            {
                MessageBox.Show("ファイルがありません: " + fnf.FileName);
            }
            catch (System.Windows.Markup.XamlParseException xe)
            {
                MessageBox.Show($"XAMLの読み込みに失敗: {xe.Message}\nLine: {xe.LineNumber}, Pos: {xe.LinePosition}");
            }
            catch (Exception ex)
            {
                MessageBox.Show("読み込み中にエラー: " + ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Runs once the window handle exists and before the window is shown. It removes Size,
        /// Minimize and Maximize from the system menu, clears the minimise and maximise box bits,
        /// and adds the dialog modal frame extended style. Nothing changes if no system menu is
        /// returned.
        /// </summary>
        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            IntPtr hMenu = GetSystemMenu(hwnd, false);
            if (hMenu != IntPtr.Zero)
            {
                DeleteMenu(hMenu, SC_SIZE, 0);
                DeleteMenu(hMenu, SC_MINIMIZE, 0);
                DeleteMenu(hMenu, SC_MAXIMIZE, 0);

                // --- 1. タイトルバーの「最小化・最大化ボタン」をスタイル変更で削除 ---
                uint style = (uint)GetWindowLong(hwnd, GWL_STYLE);
                style &= ~WS_MINIMIZEBOX;
                style &= ~WS_MAXIMIZEBOX;
                SetWindowLong(hwnd, GWL_STYLE, (int)style);

                // --- 2. 拡張スタイルに DialogModalFrame を付与 ---
                uint exStyle = (uint)GetWindowLong(hwnd, GWL_EXSTYLE);
                exStyle |= WS_EX_DLGMODALFRAME;
                SetWindowLong(hwnd, GWL_EXSTYLE, (int)exStyle);
            }
        }
        /// <summary>
        /// A CheckBox is not a Button, so at most one of the two casts succeeds. Each click on
        /// CheckSkip records its current check state; only named buttons act after that.
        /// </summary>
        private void ChildButtonClick(object sender, RoutedEventArgs e)
        {
            // Button / CheckBox は ButtonBase なので、ここでまとめて受けられる
            var btn = e.OriginalSource as Button;
            var chk = e.OriginalSource as CheckBox;

            if (chk is not null && chk.Name == "CheckSkip")
            {
                this.isCheckSkip = chk.IsChecked.GetValueOrDefault();
            }

            if (btn is null) return;

            var name = btn.Name;

            // Both link buttons open their page through the shell, which hands the URL to the
            // default browser, and leave the window open.
            if (name == "BuyNowButton")
            {
                const string url = "https://support.cadvendor.example/hc/ja/articles/360000615021/";
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                return;
            }

            if (name == "ChangeUsbButton")
            {
                const string url = "https://www.cadvendor.example/guidance/exchange_usb/";
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                return;
            }

            if (name == "OkButton")
            {
                // Stores the check box state under the bracket for the current days. For example,
                // 20 days writes SkipFlag_2, so the notice stays hidden until the count falls to
                // 15, unless the call is a command.
                CsPubFunc._SetSkipFlag(CsPubFunc._GetSkipIndex(CsPubFunc.getDays()), CsPubFunc.getRegKey(), this.isCheckSkip);
                this.Close();
            }
        }
        /// <summary>
        /// Opens the link's absolute URI with the shell's default handler.
        /// </summary>
        private void OnHyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // e.Uri にリンク先 URL が入る（クエリ・フラグメントも保持）
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true; // 既定の NavigateUri での遷移は行わない
        }
    }
}
