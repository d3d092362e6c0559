/*
 * Tests TeXLive against stub installers: a successful run into prefix\2020, a missing installer, a
 * failing installer, stopping a running one, and unpacking the 64-bit archive. Each test uses its
 * own temp folder, and Msgf collects every line the class passes on.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;

namespace bibunsho.Tests
{
    public class TeXLiveTests : TestFolder
    {
        private TeXLive NewTeXLive(string installerBat)
        {
            return new TeXLive(installerBat, Path.Combine(Temp, "tl-win64.zip"), Msgf);
        }

        /// <summary>
        /// Waits on a worker task for at most 30 seconds, so an installer that never ends fails the
        /// test instead of hanging it.
        /// </summary>
        private static void WaitForExit(TeXLive texlive)
        {
            Assert.True(Task.Run(texlive.WaitForExit).Wait(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void Install_RunsInstallerIntoPrefix2020()
        {
            TeXLive texlive = NewTeXLive(Path.Combine(Stubs, "iso", "install-tl-windows.bat"));

            Assert.True(texlive.Install(Temp));
            WaitForExit(texlive);

            Assert.False(texlive.Installing);
            Assert.True(texlive.LastMsgFound);
            Assert.Contains("Welcome to TeX Live!\n", Log);
            // GetDirectory is static, so this reads the folder named by the last installer output
            // line that matched the documentation pattern.
            Assert.Equal(Path.Combine(Temp, "2020"), TeXLive.GetDirectory());
            Assert.True(File.Exists(Path.Combine(Temp, "2020", "bin", "win32", "pdftex.exe")));
        }

        [Fact]
        public void Install_MissingInstaller_ReturnsFalseWithMessage()
        {
            // No file exists at this path, so Process.Start throws and Install takes its failure
            // branch.
            TeXLive texlive = NewTeXLive(Path.Combine(Temp, "install-tl-windows.bat"));

            Assert.False(texlive.Install(Temp));
            Assert.False(texlive.Installing);
            Assert.Contains("TeX Live のインストーラの起動に失敗。", Log);
        }

        [Fact]
        public void Install_FailingInstaller_LastMsgNotFound()
        {
            // A file where the installer's folder should go makes it fail.
            string prefix = Path.Combine(Temp, "file");
            File.WriteAllText(prefix, "");
            TeXLive texlive = NewTeXLive(Path.Combine(Stubs, "iso", "install-tl-windows.bat"));

            // Install still returns true because starting the installer succeeds; the failure
            // shows only in its output, which never reaches the welcome line.
            Assert.True(texlive.Install(prefix));
            WaitForExit(texlive);

            Assert.False(texlive.LastMsgFound);
            Assert.Contains("cannot create", Log);
        }

        [Fact]
        public void StopInstall_EndsRunningInstaller()
        {
            string slow = Path.Combine(Temp, "install-tl-windows.bat");
            // The script prints once and then loops forever, so its welcome line is never reached
            // and only StopInstall can end it. Where taskkill is absent, StopInstall falls back to
            // Process.Kill.
            File.WriteAllText(slow, "#!/bin/sh\necho started\nwhile :; do sleep 1; done\necho 'Welcome to TeX Live!'\n");
            File.SetUnixFileMode(slow, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            TeXLive texlive = NewTeXLive(slow);

            Assert.True(texlive.Install(Temp));
            Assert.True(texlive.Installing);
            texlive.StopInstall();
            WaitForExit(texlive);

            Assert.False(texlive.Installing);
            Assert.False(texlive.LastMsgFound);
        }

        [Fact]
        public void Install64_ReplacesBinWin64FromArchive()
        {
            string texliveDir = Path.Combine(Temp, "2020");
            Assert.Null(TeXLive.Getbin64dir(texliveDir));
            Assert.Null(TeXLive.Getbin64dir(null));
            Directory.CreateDirectory(Path.Combine(texliveDir, "bin", "win64"));
            // This leftover file shows whether bin\win64 is emptied before the archive is
            // unpacked.
            File.WriteAllText(Path.Combine(texliveDir, "bin", "win64", "old.exe"), "");
            using (ZipArchive zip = ZipFile.Open(Path.Combine(Temp, "tl-win64.zip"), ZipArchiveMode.Create))
            {
                using (StreamWriter w = new StreamWriter(zip.CreateEntry("bin/win64/pdftex.exe").Open()))
                {
                    w.Write("64");
                }
            }

            // Install64 does not use the installer path. The archive it reads is the tl-win64.zip
            // in Temp that NewTeXLive points at.
            NewTeXLive(null).Install64(texliveDir, Path.Combine(texliveDir, "bin", "win32"));

            string bin64 = Path.Combine(texliveDir, "bin", "win64");
            Assert.Equal("64", File.ReadAllText(Path.Combine(bin64, "pdftex.exe")));
            Assert.False(File.Exists(Path.Combine(bin64, "old.exe")));
            Assert.Equal(bin64, TeXLive.Getbin64dir(texliveDir));
        }

        [Fact]
        public void Install64_MissingArchive_IsReportedNotThrown()
        {
            // No archive was written, so extraction throws and Install64 reports the failure
            // through msgf.
            NewTeXLive(null).Install64(Path.Combine(Temp, "2020"), null);

            Assert.Contains("64bit バイナリのインストールに失敗。", Log);
        }
    }
}
