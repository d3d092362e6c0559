/*
 * Installs TeX2img by mirroring a source folder into installDirectory\TeX2img, then running the
 * copied TeX2img.exe once so it records platex, dvipdfmx and rungs from bindir as its tools.
 * Progress and any exception's message go to msgf, so a failure is reported instead of thrown.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace bibunsho
{
    /// <summary>
    /// Copies TeX2img under the install folder and points it at this TeX.
    /// </summary>
    public class TeX2img
    {
        private string folder;
        private Action<string> msgf;

        public TeX2img(string folder, Action<string> msgf)
        {
            this.folder = folder;
            this.msgf = msgf;
        }

        public void Install(string installDirectory, string bindir)
        {
            try
            {
                string t2idir = Path.Combine(installDirectory, "TeX2img");
                msgf.Invoke("TeX2img を " + t2idir + " にインストールしています……\n");
                CopyDir(folder, t2idir);
                // Each path is quoted so a bindir with spaces stays one argument. The call waits
                // for TeX2img to end so the closing message follows its work.
                using (Process p = new Process())
                {
                    // /exit saves the given settings and ends TeX2img.
                    p.StartInfo = new ProcessStartInfo()
                    {
                        FileName = Path.Combine(t2idir, "TeX2img.exe"),
                        Arguments = "/latex=\"" + Path.Combine(bindir, "platex.exe") + "\" /dvidriver=\"" + Path.Combine(bindir, "dvipdfmx.exe") + "\" /gs=\"" + Path.Combine(bindir, "rungs.exe") + "\" /exit",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    p.Start();
                    p.WaitForExit();
                }
                msgf.Invoke("TeX2img のインストールを終了しました。\n");
            }
            catch (Exception e)
            {
                msgf.Invoke(e.Message + "\nTeX2img のインストールに失敗。\n");
            }
        }

        /// <summary>
        /// Recursively copies every file and subfolder of from into to, creating folders as needed
        /// and overwriting files that already exist.
        /// </summary>
        private void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(from))
            {
                CopyDir(dir, Path.Combine(to, Path.GetFileName(dir)));
            }
        }
    }
}
