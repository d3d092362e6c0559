/*
 * Copies the given nkf.exe into bindir under the name nkf.exe, replacing any file already there,
 * and reports success or the exception's message through msgf rather than throwing.
 */
using System;
using System.IO;

namespace bibunsho
{
    /// <summary>
    /// Adds nkf.exe to the TeX Live bin folder.
    /// </summary>
    public class nkf
    {
        private string nkfExe;
        private Action<string> msgf;

        public nkf(string nkfExe, Action<string> msgf)
        {
            this.nkfExe = nkfExe;
            this.msgf = msgf;
        }

        public void Install(string bindir)
        {
            try
            {
                File.Copy(nkfExe, Path.Combine(bindir, "nkf.exe"), true);
                msgf.Invoke("nkf を " + bindir + " にインストールしました。\n");
            }
            catch (Exception e)
            {
                msgf.Invoke(e.Message + "\nnkf のインストールに失敗。\n");
            }
        }
    }
}
