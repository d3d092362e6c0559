using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace bibunsho
{
    /// <summary>
    /// Runs TeX Live's installer from the mounted image and adds the 64-bit binaries.
    /// </summary>
    public class TeXLive
    {
        private string installerBat;
        private string win64Zip;
        private Action<string> msgf;
        private Process process;
        /// <summary>
        /// The folder named in the installer's closing text, or null while none has been named.
        /// </summary>
        private static string directory;

        public bool Installing { get; private set; }
        public bool LastMsgFound { get; private set; }

        public TeXLive(string installerBat, string win64Zip, Action<string> msgf)
        {
            this.installerBat = installerBat;
            this.win64Zip = win64Zip;
            this.msgf = msgf;
        }

        /// <summary>
        /// Starts the installer and returns at once. TEXLIVE_INSTALL_PREFIX makes its default
        /// folder installDirectory\2020.
        /// </summary>
        public bool Install(string installDirectory)
        {
            process = new Process();
            process.StartInfo = new ProcessStartInfo()
            {
                FileName = installerBat,
                CreateNoWindow = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            process.StartInfo.EnvironmentVariables["TEXLIVE_INSTALL_PREFIX"] = installDirectory;
            Regex docline = new Regex(@"^See (.+)/index\.html for links to documentation\.$");
            DataReceivedEventHandler d = (s, e) =>
            {
                if (e.Data == null) return;
                if (e.Data == "Welcome to TeX Live!")
                {
                    LastMsgFound = true;
                }
                Match m = docline.Match(e.Data);
                if (m.Success)
                {
                    directory = Path.GetFullPath(m.Groups[1].Value);
                }
                msgf.Invoke(e.Data + "\n");
            };
            process.OutputDataReceived += d;
            process.ErrorDataReceived += d;
            process.EnableRaisingEvents = true;
            process.Exited += (s, e) =>
            {
                Installing = false;
            };
            Installing = true;
            try
            {
                process.Start();
            }
            catch (Exception e)
            {
                Installing = false;
                msgf.Invoke(e.Message + "\nTeX Live のインストーラの起動に失敗。\n");
                return false;
            }
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return true;
        }

        /// <summary>
        /// Returns once the installer has ended and all its output has been passed on.
        /// </summary>
        public void WaitForExit()
        {
            process.WaitForExit();
        }

        /// <summary>
        /// Ends the installer with the programs it started, since the .bat runs TeX Live's perl
        /// as a child of cmd.exe. taskkill is Windows' own; elsewhere only the process is ended.
        /// </summary>
        public void StopInstall()
        {
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo("taskkill", "/F /T /PID " + process.Id) { CreateNoWindow = true, UseShellExecute = false }))
                {
                    p.WaitForExit();
                }
            }
            catch (Exception) { }
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (Exception e)
            {
                msgf.Invoke(e.Message + "\nTeX Live のインストーラの停止に失敗。\n");
            }
        }

        public static string GetDirectory()
        {
            return directory;
        }

        /// <summary>
        /// The archive holds bin/win64/..., so bin\win64 is emptied and the archive is unpacked in
        /// texliveDir. bindir32 is not needed for this.
        /// </summary>
        public void Install64(string texliveDir, string bindir32)
        {
            try
            {
                msgf.Invoke(win64Zip + " を展開しています……\n");
                string bin64 = Path.Combine(texliveDir, "bin", "win64");
                if (Directory.Exists(bin64))
                {
                    Directory.Delete(bin64, true);
                }
                ZipFile.ExtractToDirectory(win64Zip, texliveDir);
                msgf.Invoke("64bit バイナリのインストールを終了しました。\n");
            }
            catch (Exception e)
            {
                msgf.Invoke(e.Message + "\n64bit バイナリのインストールに失敗。\n");
            }
        }

        public static string Getbin64dir(string texliveDir)
        {
            if (texliveDir == null) return null;
            string bin64 = Path.Combine(texliveDir, "bin", "win64");
            return Directory.Exists(bin64) ? bin64 : null;
        }
    }
}
