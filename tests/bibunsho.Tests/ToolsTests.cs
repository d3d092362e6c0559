/*
 * Tests the nkf and TeX2img installers and path_adjust's AdjustPath, using stub tools from the
 * repository.
 */
using System.IO;
using Xunit;

namespace bibunsho.Tests
{
    public class ToolsTests : TestFolder
    {
        [Fact]
        public void nkf_Install_CopiesIntoBinFolder()
        {
            string bindir = Directory.CreateDirectory(Path.Combine(Temp, "bin")).FullName;

            new nkf(Path.Combine(Stubs, "tools", "nkf.exe"), Msgf).Install(bindir);

            Assert.Equal(File.ReadAllText(Path.Combine(Stubs, "tools", "nkf.exe")), File.ReadAllText(Path.Combine(bindir, "nkf.exe")));
        }

        [Fact]
        public void nkf_Install_MissingExe_IsReportedNotThrown()
        {
            // The source nkf.exe is missing, so File.Copy throws. The failure is logged and
            // nothing is created in the target.
            new nkf(Path.Combine(Temp, "nkf.exe"), Msgf).Install(Temp);

            Assert.Contains("nkf のインストールに失敗。", Log);
            Assert.False(File.Exists(Path.Combine(Temp, "nkf.exe")));
        }

        [Fact]
        public void TeX2img_Install_CopiesAndPointsAtBindir()
        {
            // bindir is never created. Install only writes it into TeX2img's arguments, and the
            // test expects those paths back without the quotes Install puts around them.
            string bindir = Path.Combine(Temp, "2020", "bin", "win32");

            new TeX2img(Path.Combine(Stubs, "tools", "TeX2img_2_2_1"), Msgf).Install(Temp, bindir);

            Assert.Equal(new[]
            {
                "/latex=" + Path.Combine(bindir, "platex.exe"),
                "/dvidriver=" + Path.Combine(bindir, "dvipdfmx.exe"),
                "/gs=" + Path.Combine(bindir, "rungs.exe"),
                "/exit",
            }, File.ReadAllLines(Path.Combine(Temp, "TeX2img", "TeX2img.settings")));
        }

        [Fact]
        public void path_adjust_PutsFoldersFirstAndDropsTheirOldEntries()
        {
            string a = Path.Combine(Temp, "a");
            string b = Path.Combine(Temp, "b");
            string other = Path.Combine(Temp, "other");
            // Worked case: folders ";a;b" give front [a, b]. From path, the upper-cased b matches
            // after lower-casing and is dropped, the empty entry is dropped, and other and last
            // stay in their order.
            string path = string.Join(";", other, b.ToUpper(), "", a, "last");

            Assert.Equal(string.Join(";", a, b, other, "last"), path_adjust.Program.AdjustPath(path, ";" + a + ";" + b));
        }
    }
}
