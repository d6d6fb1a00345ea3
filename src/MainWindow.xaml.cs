/*
 * Runs a postcode lookup window: at startup it reads every line of nspostcode.csv into lst,
 * restores checkbox settings from an ini file in a per-user data folder, and, when started with
 * arguments of the form "title>>>code", searches that code at once. Kensaku matches typed keywords
 * against lst after both sides are folded to narrow katakana, and LB1_Item_Sub copies the chosen
 * code, or code and address, to the clipboard. When the window closes with arguments present, the
 * clipboard text and address are written to ynoC.sys, and the window with the given title is sent
 * a WM_COPYDATA notice. Button images are retinted on hover or focus.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace nsyuuno
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Per-user folder under ApplicationData, named after the application's base directory;
        /// nsyuuno.ini and ynoC.sys are kept here.
        /// </summary>
        private string dataFolder;
        /// <summary>
        /// 0 in normal use, 1 once DirectSearch runs. At 1, progress updates are skipped, a single
        /// hit closes the app, and settings are not saved on close.
        /// </summary>
        private int DirectS = 0;  // 検索区分
        /// <summary>
        /// Each line of nspostcode.csv with underscores removed; the last entry is the eNd marker
        /// that carries the data year and month.
        /// </summary>
        private List<string> lst = new List<string>();

        /// <summary>
        /// Empty when there are no arguments, which makes Window_Closed_Sub return before any
        /// handoff.
        /// </summary>
        private string CommandLine = "";  // 起動時パラメータ（「親ウィンドウタイトル>>>郵便番号」）

        public MainWindow()
        {
            InitializeComponent();

            // The parameter-mode option group and the progress bar start hidden; TX0 later shows
            // the last copied text.
            GB2.Visibility = Visibility.Collapsed;
            PB0.Visibility = Visibility.Collapsed;
            TX0.Text = "";

            // ユーザーフォルダ固定化対応
            dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).Name;
            // Created on first run so the ini and ynoC.sys writes have somewhere to go.
            if (!Directory.Exists(dataFolder))
                Directory.CreateDirectory(dataFolder);

            // 過去バージョンのiniファイルが引継ぎ元となる
            string updateFrom = dataFolder.Substring(dataFolder.Length - 2);
            int i;
            // The last two characters of the folder name are read as a number; e.g. a folder
            // ending in 30 checks sibling folders ending in 29, 28 and 27, in that order.
            if (int.TryParse(updateFrom, out i) && 28 <= i)
            {
                for (int j = 1; j < 4; j++)
                {
                    string tempFolder = dataFolder.Substring(0, dataFolder.Length - 2) + (i - j).ToString();
                    string updatefile = "";
                    if (Directory.Exists(tempFolder))
                    {
                        updatefile = @"\nsyuuno.ini";
                        // An ini already in the current folder is never overwritten.
                        if (File.Exists(dataFolder + updatefile))
                            break;
                        else if (File.Exists(tempFolder + updatefile))
                        {
                            File.Copy(tempFolder + updatefile, dataFolder + updatefile);
                            break;
                        }
                        // The first older folder that exists ends the search, even if it holds no
                        // ini.
                        break;
                    }
                }
            }

            // 郵便番号ファイル読込（「eNd2301xx」は必ず最終行にあること）
            string bf = "";
            string fp = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName + @"\nspostcode.csv";
            try
            {
                // Any failure while opening or reading the file lands in the catch below, which
                // shows a message and ends the process.
                using (StreamReader r = new StreamReader(fp, Encoding.GetEncoding("Shift_JIS")))
                    while ((bf = r.ReadLine()) != null)
                        lst.Add(bf.Replace("_", ""));  // アンダーバーが入っているとコード帳のデータとして認識できないので除去
            }
            catch
            {
                MessageBox.Show("データファイルに問題があります", this.Title);
                Environment.Exit(0);
            }

            FileVersionInfo ver = FileVersionInfo.GetVersionInfo(typeof(App).Assembly.Location);
            // With a last line of "eNd2301xx", endStr is "2301xx" and the label reads
            // "データ：2023/01". The minor version is padded to two digits, so 1.5 shows as "1.05".
            string endStr = lst[lst.Count - 1].Replace("eNd", "");
            lbVer.Content = "データ：20" + endStr.Substring(0, 2) + "/" + endStr.Substring(2, 2) + "  (Ver. "
             + ver.FileMajorPart.ToString() + "." + ver.FileMinorPart.ToString("00") + ")     ";

            // Runs before DirectSearch so the saved checkbox states are in place when a direct
            // search starts.
            iniFile_Load();

            string[] cmds = Environment.GetCommandLineArgs();
            if (cmds.Length > 1)
            {
                // Arguments are joined with single spaces, so a parent title split by the shell
                // into several arguments is rebuilt; e.g. "My", "App>>>123-4567" becomes "My
                // App>>>123-4567".
                for (int j = 1; j < cmds.Length; j++)
                    CommandLine += (" " + cmds[j]);
                CommandLine = CommandLine.Trim();

                // Parameter mode swaps the option group; LB1_Item_Sub and Window_Closed_Sub test
                // GB1's visibility to tell which mode is active.
                GB1.Visibility = Visibility.Collapsed;
                GB2.Visibility = Visibility.Visible;
                this.Title += "-" + CommandLine;

                DirectSearch();
            }

            this.TX1.Focus();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Runs on every close, including the Shutdown calls made by Kensaku and LB1_Item_Sub.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Window_Closed_Sub();

            if (DirectS == 0)
                iniFile_Save();
        }

        private void Window_Closed_Sub()
        {
            // Read first because it holds what LB1_Item_Sub last copied, which is handed to the
            // parent.
            string bf = Clipboard.GetText();
            string txt = "";
            string atl = "";

            // 親アプリのウィンドウタイトルを起動時パラメータから採る
            if (CommandLine != "")
            {
                // The parent title is the text before ">>>", or the whole argument string when
                // there is no marker.
                if (CommandLine.IndexOf(">>>") == -1)
                    atl = CommandLine;
                else
                    atl = CommandLine.Substring(0, CommandLine.IndexOf(">>>"));
            }
            else
            {
                return;
            }

            // 親ウィンドウが見つからない時は AppActivate が例外を出すので無視する
            try { Microsoft.VisualBasic.Interaction.AppActivate(atl); }
            catch (ArgumentException) { }

            // 起動時パラメータがある場合は住所も渡す
            if (GB1.Visibility == Visibility.Collapsed)
            {
                // The address goes to the parent only in parameter mode with CK20 checked;
                // otherwise the second line of the file is empty.
                if (CK20.IsChecked == true)
                    txt = TX1.Text;
            }

            try
            {
                // ynoC.sys is overwritten with three Shift_JIS lines: clipboard text, address and
                // a blank. A write failure is ignored, and the notice is still sent.
                using (StreamWriter w = new StreamWriter(dataFolder + @"\ynoC.sys", false, Encoding.GetEncoding("Shift_JIS")))
                {
                    w.WriteLine(bf);
                    w.WriteLine(txt);
                    w.WriteLine("");
                }
            }
            catch { }

            // Sent after the file is closed, so the parent can read the finished file when "120_1"
            // arrives.
            Message_Send(atl, "120_1");
        }

        // 親アプリへWM_COPYDATAでメッセージを送る
        private void Message_Send(string aTitle, string msg)
        {
            // Matches the window title exactly; 0 means no such window, and nothing is sent.
            int hWnd = FindWindow(null, aTitle);
            if (hWnd == 0)
                return;

            COPYDATASTRUCT cds;
            cds.dwData = IntPtr.Zero;
            // The string is copied to unmanaged memory as ANSI; cbData counts the characters plus
            // the terminating null, e.g. 6 bytes for "120_1".
            cds.lpData = Marshal.StringToHGlobalAnsi(msg);
            cds.cbData = msg.Length + 1;

            // 0x004A is the WM_COPYDATA message id. SendMessage returns only after the receiver
            // has handled the message, so the buffer can be freed right after.
            SendMessage((IntPtr)hWnd, 0x004A, IntPtr.Zero, ref cds);
            Marshal.FreeHGlobal(cds.lpData);
        }

        [DllImport("User32.dll")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// The fields must stay in this order to match the native COPYDATASTRUCT layout: a
        /// pointer-sized value, a 32-bit byte count, then the data pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        // ボタンメニューにマウスカーソルが乗る時の処理
        private void Menu_MouseEnter(object sender, MouseEventArgs e)
        {
            button_Enter_Sub(sender);
        }

        // ボタンメニューからマウスカーソルが離れる時の処理
        private void Menu_MouseLeave(object sender, MouseEventArgs e)
        {
            button_Leave_Sub(sender);
        }

        // ボタンにフォーカスが移る時の処理
        private void button_GotFocus(object sender, RoutedEventArgs e)
        {
            button_Enter_Sub(sender);
        }

        // ボタンからフォーカスが離れる時の処理
        private void button_LostFocus(object sender, RoutedEventArgs e)
        {
            button_Leave_Sub(sender);
        }

        /// <summary>
        /// Shared by mouse-enter and got-focus so hover and keyboard focus look the same. The image
        /// is reloaded from the resource each time.
        /// </summary>
        private void button_Enter_Sub(object sender)
        {
            Button bt = (Button)sender;
            string btn_tag = bt.Tag.ToString();  // XAMLで指定したTag属性を画像ファイル名として使う

            // 青成分を減らした画像を表示する
            using (var st = Application.GetResourceStream(new Uri("Assets/" + btn_tag, UriKind.Relative)).Stream)
            {
                System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(st);
                for (int i = 0; i < bmp.Width; i++)
                    for (int j = 0; j < bmp.Height; j++)
                    {
                        System.Drawing.Color bmcolor = bmp.GetPixel(i, j);
                        // Integer division leaves blue at either 0 or 128; e.g. 200 becomes 128
                        // and 100 becomes 0. The three-argument FromArgb sets alpha to 255, so
                        // transparent pixels become opaque.
                        bmp.SetPixel(i, j, System.Drawing.Color.FromArgb(bmcolor.R, bmcolor.G, bmcolor.B / 128 * 128));
                    }

                // GetHbitmap creates a GDI object that disposing the Bitmap does not free;
                // DeleteObject below releases it.
                IntPtr hImage = bmp.GetHbitmap();
                ImageBrush brush = new ImageBrush();
                brush.ImageSource = Imaging.CreateBitmapSourceFromHBitmap(hImage, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                bt.Background = brush;

                DeleteObject(hImage);
                bmp.Dispose();
            }
        }

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Restores the untinted resource image. It uses the same handle cleanup as
        /// button_Enter_Sub.
        /// </summary>
        private void button_Leave_Sub(object sender)
        {
            Button bt = (Button)sender;
            string btn_tag = bt.Tag.ToString();  // XAMLで指定したTag属性を画像ファイル名として使う

            // 元の画像を表示する
            using (var st = Application.GetResourceStream(new Uri("Assets/" + btn_tag, UriKind.Relative)).Stream)
            {
                System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(st);
                IntPtr hImage = bmp.GetHbitmap();
                ImageBrush brush = new ImageBrush();
                brush.ImageSource = Imaging.CreateBitmapSourceFromHBitmap(hImage, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                bt.Background = brush;

                DeleteObject(hImage);
                bmp.Dispose();
            }
        }

        // BitmapSourceをSystem.Drawing.Bitmapに変換するメソッド
        public static System.Drawing.Bitmap ToBitmap(BitmapSource bitmapSource)
        {
            if (bitmapSource == null)
                return null;

            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(
                bitmapSource.PixelWidth,
                bitmapSource.PixelHeight,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb
            );

            System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(
                new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb
            );

            bitmapSource.CopyPixels(
                Int32Rect.Empty,
                bitmapData.Scan0,
                bitmapData.Height * bitmapData.Stride,
                bitmapData.Stride
            );

            bitmap.UnlockBits(bitmapData);

            return bitmap;
        }

        private void Menu_weldevo_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.weldevo.example");
        }

        private void Menu_Help_Click(object sender, RoutedEventArgs e)
        {
            // The relative name resolves against the current working directory; if the file is
            // absent the click does nothing.
            string helpFile = "nsyuuno.htm";
            if (File.Exists(helpFile))
                Process.Start(helpFile);
        }

        private void Menu_Download_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("最新郵便番号データをダウンロードします\n一旦アプリケーションを終了して再起動します", this.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            // The downloader is started before this process shuts down; shutdown still goes
            // through Window_Closed.
            Process.Start("yuunodlloader.exe");
            Application.Current.Shutdown();  // 自らを終了する
        }

        // 郵便番号検索機能
        private void DirectSearch()
        {
            // DirectS 初期値は0、起動時パラメーターで郵便番号が渡された時は1
            if (CommandLine.IndexOf(">>>") == -1)
                return;

            // E.g. "Parent>>>123-4567" gives "1234567", and TX1 then shows "123-4567". Input that
            // is not numeric, or is shorter than three characters, leaves the window idle for a
            // manual search.
            string w = CommandLine.Substring(CommandLine.IndexOf(">>>") + 3);
            w = w.Replace("-", "");

            int i;
            if (!int.TryParse(w, out i) || w.Length < 3)
                return;

            TX1.Text = w.Substring(0, 3) + "-" + w.Substring(3);
            // Set before Kensaku so the search runs in direct mode.
            DirectS = 1;
            Kensaku();
        }

        private void Menu_Search_Click(object sender, RoutedEventArgs e)
        {
            Kensaku();
        }

        private void TX1_KeyUp(object sender, KeyEventArgs e)
        {            
        }

        private void TX1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Kensaku();
            }
        }

        /// <summary>
        /// async void with awaits inside, so keystrokes can call it again mid-search; the visible
        /// progress bar serves as the re-entry guard.
        /// </summary>
        private async void Kensaku()
        {
            if (PB0.Visibility == Visibility.Visible)
                return;

            if (lst.Count < 1)
            {
                MessageBox.Show("データファイルがありません", this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (TX1.Text.Length < 1)
            {
                MessageBox.Show("キーワードを入力してください");
                return;
            }

            LB1.Items.Clear();
            PB0.Value = 0;
            PB0.Maximum = lst.Count;
            PB0.Visibility = Visibility.Visible;

            // 入力されたデータをカタカナ・半角に統一してから比較する
            string w = TX1.Text;
            w = Microsoft.VisualBasic.Strings.StrConv(w, Microsoft.VisualBasic.VbStrConv.Katakana);  // ひらがなはカタカナに
            w = Microsoft.VisualBasic.Strings.StrConv(w, Microsoft.VisualBasic.VbStrConv.Narrow);    // 全角文字を半角に
            w = w.Replace("-", "");                                                          // マイナスを除去し比較を楽にする

            // Keywords are split on spaces (a full-width space has already become narrow) and must
            // all appear in a line. Two spaces in a row give an empty keyword, which matches every
            // line.
            string[] kw = w.Split(' ');

            int n2 = 0;

            foreach (string ls1 in lst)
            {
                string ls2 = ls1;

                // データ側もカタカナ・半角に統一してから比較する
                ls2 = Microsoft.VisualBasic.Strings.StrConv(ls2, Microsoft.VisualBasic.VbStrConv.Katakana);  // ひらがなはカタカナに
                ls2 = Microsoft.VisualBasic.Strings.StrConv(ls2, Microsoft.VisualBasic.VbStrConv.Narrow);    // 全角文字を半角に

                int iCnt = 0;
                for (int i = 0; i < kw.Length; i++)
                {
                    if (-1 < ls2.IndexOf(kw[i]))
                        iCnt++;
                }

                if (iCnt == kw.Length && !ls1.StartsWith("eNd"))  // 最終行（データ年月）は一覧に出さない
                    LB1.Items.Add(ls1.Substring(0, 3) + "-" + ls1.Substring(3, ls1.Length - 7 - 3));

                if (DirectS == 0)  // この条件以外はLoopが速すぎてUIスレッドが対応できない
                {
                    PB0.Value++;
                    n2++;
                    // True on every multiple of 1000; the 1 ms await yields so the progress bar
                    // repaints and input is handled.
                    if (n2 / 1000 * 1000 == n2)
                    {
                        await System.Threading.Tasks.Task.Delay(1);
                    }
                }
            }

            PB0.Visibility = Visibility.Collapsed;

            // 起動時パラメーターで検索して1件だけの場合は自動でアプリを終了させる
            if (DirectS == 1 && LB1.Items.Count == 1)
            {
                // The checks make the selection below copy the address and close the app through
                // LB1_Item_Sub and Window_Closed_Sub.
                CK2.IsChecked = true;
                CK20.IsChecked = true;
                LB1.SelectedIndex = 0;
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Also wired to MouseUp so clicking the already-selected row copies it again, which
        /// SelectionChanged alone would not do.
        /// </summary>
        private void LB1_MouseUp(object sender, MouseButtonEventArgs e)
        {
            LB1_Item_Sub();
        }

        private void LB1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LB1_Item_Sub();
        }

        private void LB1_Item_Sub()
        {
            // Clearing LB1 or having no selection raises this with index -1, so nothing happens.
            if (LB1.SelectedIndex == -1)
                return;

            string w = "";
            if (CK1.IsChecked == false)
            {
                w = LB1.SelectedItem.ToString();
                // Skips the first nine characters, i.e. "123-4567" and the one character after it
                // when the line begins with a seven-digit code.
                TX1.Text = w.Substring(9);
            }
            else
            {
                // With CK1 checked, three characters are skipped from the start of the address.
                // A following "県" is also dropped, and the code is put back in front.
                w = LB1.SelectedItem.ToString().Substring(12);
                if (w.Substring(0, 1) == "県")
                    w = w.Substring(1);
                TX1.Text = w;
                // Rebuilds the copy text as the nine-character code prefix followed by the trimmed
                // address.
                w = LB1.SelectedItem.ToString().Substring(0, 9) + w;
            }

            // 自アプリケーションの場合は独自処理
            if (GB1.Visibility == Visibility.Visible)
            {
                if (CK10.IsChecked == true)
                    w = "〒" + w;

                // Without CK11 only the code is kept: 8 characters such as "123-4567", or 9 when 〒
                // was added.
                if (CK11.IsChecked == false)
                    w = w.Substring(0, w.StartsWith("〒") ? 9 : 8);
            }
            else
            {
                // In parameter mode only the 8-character code is copied, whatever the checkboxes
                // say; the address travels through ynoC.sys instead.
                w = w.Substring(0, 8);
            }

            // 元アプリにて、貼り付けしやすくするためにクリップボードへ格納する
            Clipboard.Clear();
            Clipboard.SetText(w);
            SystemSounds.Beep.Play();

            TX0.Text = w;

            // With CK2 checked, one pick closes the app; Window_Closed then performs the handoff.
            if (CK2.IsChecked == true)
                Application.Current.Shutdown();
        }

        /// <summary>
        /// Skips the header line, then reads five lines in the order that iniFile_Save writes them:
        /// CK1, CK2, CK10, CK11, CK20. Only the exact text "True" checks a box; any other text, a
        /// missing line (null) or a read error leaves the XAML default.
        /// </summary>
        private void iniFile_Load()
        {
            string iniFileName = dataFolder + @"\nsyuuno.ini";
            if (!File.Exists(iniFileName))
                return;

            try
            {
                using (StreamReader r = new StreamReader(iniFileName))
                {
                    r.ReadLine();  // skip
                    if (r.ReadLine() == "True")
                        CK1.IsChecked = true;

                    if (r.ReadLine() == "True")
                        CK2.IsChecked = true;

                    if (r.ReadLine() == "True")
                        CK10.IsChecked = true;

                    if (r.ReadLine() == "True")
                        CK11.IsChecked = true;

                    if (r.ReadLine() == "True")
                        CK20.IsChecked = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes a header, the five checkbox states, and seventeen blank lines. A null IsChecked
        /// writes an empty line, which loads back as unchecked. Write errors are ignored.
        /// </summary>
        private void iniFile_Save()
        {
            string iniFileName = dataFolder + @"\nsyuuno.ini";
            try
            {
                using (StreamWriter w = new StreamWriter(iniFileName, false))
                {
                    w.WriteLine("[yno28]");
                    w.WriteLine(CK1.IsChecked.ToString());
                    w.WriteLine(CK2.IsChecked.ToString());
                    w.WriteLine(CK10.IsChecked.ToString());
                    w.WriteLine(CK11.IsChecked.ToString());
                    w.WriteLine(CK20.IsChecked.ToString());
                    w.WriteLine("");
                    w.WriteLine("");
                    w.WriteLine("");
                    w.WriteLine("");
                    w.WriteLine("");
                    w.WriteLine("");
                    w.WriteLine("");
                    w.WriteLine("");
                    w.WriteLine("");
                    w.WriteLine("");
                    w.WriteLine("");
                    w.WriteLine("");
                    w.WriteLine("");
                    w.WriteLine("");
                    w.WriteLine("");
                    w.WriteLine("");
                    w.WriteLine("");
                }
            }
            catch
            {
            }
        }

    }
}
