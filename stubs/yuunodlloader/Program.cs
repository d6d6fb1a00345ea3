// yuunodlloader.exe の代役（スタブ）。
// 本物は最新の nspostcode.csv をメーカーのサーバーからダウンロードするが、これは何もダウンロードしない。
// ダウンロードボタンの案内どおり、nsyuuno の終了を待ってから同じフォルダの nsyuuno.exe を起動し直すだけ。
using System;
using System.Diagnostics;
using System.IO;

namespace yuunodlloader
{
    static class Program
    {
        static void Main()
        {
            // 起動元の nsyuuno が終了するまで待つ
            foreach (Process p in Process.GetProcessesByName("nsyuuno"))
                p.WaitForExit();

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            Process.Start(new ProcessStartInfo(Path.Combine(dir, "nsyuuno.exe")) { WorkingDirectory = dir });
        }
    }
}
