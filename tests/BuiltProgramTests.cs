using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using Xunit;

namespace nsyuuno.Tests
{
    public class BuiltProgramTests
    {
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
    }
}
