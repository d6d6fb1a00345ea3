/*
 * Checks the built program folder: the exe must embed the main window and the four button images
 * as resources, and the Shift_JIS postal data and help page must sit beside it. Both tests read
 * files from AppDir.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using Xunit;

namespace nsyuuno.Tests
{
    public class BuiltProgramTests
    {
        /// <summary>
        /// AppDir comes from AssemblyMetadata on the test assembly, with backslashes turned into
        /// this platform's separator; Single throws if the key is missing or repeated.
        /// </summary>
        static readonly string AppDir = Path.GetFullPath(typeof(BuiltProgramTests).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AppDir").Value!
            .Replace('\\', Path.DirectorySeparatorChar));

        // ボタンの画像が組み込まれていないと、マウスを乗せた時に GetResourceStream が例外になる
        [Fact]
        public void ExeHoldsWindowAndButtonImages()
        {
            Assembly exe = Assembly.LoadFile(Path.Combine(AppDir, "nsyuuno.exe"));
            using Stream st = exe.GetManifestResourceStream("nsyuuno.g.resources")!;
            using ResourceReader r = new ResourceReader(st);
            string[] keys = r.Cast<DictionaryEntry>().Select(e => (string)e.Key).ToArray();

            Assert.Contains("mainwindow.baml", keys);
            foreach (string png in new[] { "search", "download", "web", "help" })
                Assert.Contains("assets/" + png + ".png", keys);
        }

        // 検索は各行を「7桁の郵便番号 住所」＋末尾7文字として切り出し、起動時は最終行からデータ年月を読む
        [Fact]
        public void FilesBesideExeHoldPostalDataAndHelpPage()
        {
            // Shift_JIS is only available after registering this provider, and the exception
            // fallbacks make any undecodable byte fail the read.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding sjis = Encoding.GetEncoding("Shift_JIS", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            string[] rows = File.ReadAllLines(Path.Combine(AppDir, "nspostcode.csv"), sjis);

            Assert.True(rows.Length > 1);
            // Every row except the last: seven digits, a space, at least four non-space
            // characters, then exactly seven trailing spaces.
            foreach (string row in rows[..^1])
                Assert.Matches(@"^\d{7} \S{4,} {7}$", row);
            // The last row is a marker followed by four digits.
            Assert.Matches(@"^eNd\d{4}", rows[^1]);
            Assert.True(File.Exists(Path.Combine(AppDir, "nsyuuno.htm")));  // ヘルプボタンが開く
        }
    }
}
