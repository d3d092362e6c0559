/*
 * Drives an unattended TeX setup from a WPF user control. The constructor resolves the bundled
 * ISO, the 64-bit archive and the helper tool paths next to the running assembly. Install then
 * copies the ISO to a fresh temp folder, mounts it through PowerShell and hands the batch
 * installer to TeXLive, after which it runs tlmgr, nkf and TeX2img setup. Progress text flows
 * through one message delegate that writes to a log file and, via the dispatcher, to MainText. The
 * Cancel flag is shared with the main window's cancel button and is checked between stages; early
 * exits after the copy unmount the image, delete the temp copy and clear the cancel handler.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using bibunsho.Properties;

namespace bibunsho
{
    /// <summary>
    /// InstallingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class InstallingWindow : UserControl
    {
        /// <summary>
        /// Path of the log inside the install directory; it is null when the log could not be
        /// created.
        /// </summary>
        private String logfile;
        /// <summary>
        /// Appending, auto-flushing writer for logfile. It is null when opening failed, and
        /// messages then reach only the screen.
        /// </summary>
        private StreamWriter logwriter;
        /// <summary>
        /// Set only by the cancel handler after the user confirms. The copy loop, the ISO mount
        /// retries and each stage of Install poll it, and Install resets it to false on entry.
        /// </summary>
        public bool Cancel { get; private set; }

        /// <summary>
        /// Created only once the ISO is mounted. The cancel handler uses it to stop a running
        /// installer, so it is still null during the copy and mount stages.
        /// </summary>
        private TeXLive texlive;
        private MainWindow MainWindow;
        /// <summary>
        /// Body run by CancelButton_Click. It is null outside Install, so clicks before or after an
        /// install do nothing.
        /// </summary>
        private Action CancelButtonClickedAction;
        /// <summary>
        /// Relative to the assembly folder. The constructor replaces it with the first matching ISO
        /// found in that folder, so the file name here only marks the folder to search.
        /// </summary>
        private string TeXLivePath = @"..\texlive\texlive2020.iso";
        private string TeXLive64Path = @"tools\tl-win64.zip";
        private string nkfPath = @"tools\nkf.exe";
        private string TeX2imgPath = @"tools\TeX2img_2_2_1";
        private string path_adjust_exe_Path = @"tools\path_adjust.exe";
        /// <summary>
        /// Text waiting to be shown because MainText was not loaded yet when a message arrived. The
        /// next message after load flushes it in one piece.
        /// </summary>
        private string allmsg = "";

        public InstallingWindow(MainWindow m)
        {
            try
            {
                MainWindow = m;
                // Every bundled path is resolved against the folder of the running assembly, not
                // the current directory, so a launch with another working folder still finds the
                // tools.
                string mydir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                {
                    DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(Path.Combine(mydir, TeXLivePath)));
                    // The pattern is unanchored and case-insensitive, so any file name containing
                    // "texlive" followed later by ".iso" matches, e.g. "TeXLive_full.ISO". The
                    // first hit in GetFiles order wins; with no hit the default path is kept.
                    Regex regex = new Regex(@"texlive.*\.iso", RegexOptions.IgnoreCase);
                    foreach (FileInfo file in di.GetFiles())
                    {
                        if (regex.Match(file.Name).Success)
                        {
                            TeXLivePath = Path.Combine(di.FullName, file.Name);
                            break;
                        }
                    }
                }
                TeXLive64Path = Path.Combine(mydir, TeXLive64Path);
                nkfPath = Path.Combine(mydir, nkfPath);
                TeX2imgPath = Path.Combine(mydir, TeX2imgPath);

                {
                    // TeX2imgPath is already absolute here, so Path.Combine returns it unchanged
                    // and the search runs in its parent folder. The first subfolder whose name
                    // contains "TeX2img" (case-sensitive) replaces the default.
                    DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(Path.Combine(mydir, TeX2imgPath)));
                    Regex regex = new Regex(@"TeX2img.*");
                    foreach (DirectoryInfo dinfo in di.GetDirectories())
                    {
                        if (regex.Match(dinfo.Name).Success)
                        {
                            TeX2imgPath = Path.Combine(di.FullName, dinfo.Name);
                            break;
                        }
                    }
                }

                // Subscribing here lets the shared cancel button reach whatever
                // CancelButtonClickedAction Install sets later.
                MainWindow.CancelButton.Click += CancelButton_Click;

            }
            catch (Exception e)
            {
                // A failure while resolving paths is only reported. The control is still
                // initialised below with whatever paths were set up to that point.
                MessageBox.Show("Fatal Error " + GetExceptionMessage(e));
            }


            InitializeComponent();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (CancelButtonClickedAction != null)
            {
                CancelButtonClickedAction();
            }
        }

        /// <summary>
        /// Returns the reporting delegate that Install and the helper classes share. A null writer
        /// gives a screen-only version, which is used when the log file cannot be opened.
        /// </summary>
        private Action<string> GetMessageFunction(StreamWriter logwriter)
        {
            return (s) =>
            {
                if(s == null) return;
                // Collapsing "\r\n" first keeps it from doubling, so "\r\n", a bare "\r" and a bare
                // "\n" all end up as "\r\n".
                s = s.Replace("\r\n", "\n");
                s = s.Replace("\r", "\n");
                s = s.Replace("\n", "\r\n");
                // The lock serialises writes from process output callbacks, which can arrive on
                // several threads at once.
                if (logwriter != null)
                {
                    lock (logwriter)
                    {
                        logwriter.Write(s);
                    }
                }
                // MainText may only be touched on its dispatcher thread, so the normalised text is
                // queued there. BeginInvoke does not wait, so callers on worker threads keep
                // running.
                MainText.Dispatcher.BeginInvoke(new Action<String>((str) => {
                    lock (allmsg)
                    {
                        allmsg += str;
                        // Before the control is loaded, text only accumulates. Once it is loaded,
                        // the backlog plus the new text is appended in one call, and the caret and
                        // scroll position move to the end.
                        if (MainText.IsLoaded)
                        {
                            MainText.AppendText(allmsg);
                            MainText.Select(MainText.Text.Length, 0);
                            MainText.ScrollToEnd();
                            allmsg = "";
                        }
                    }
                }), new object[] { s });
            };
        }
         
        /// <summary>
        /// For an AggregateException, such as one thrown by Task.Wait, only the inner messages are
        /// joined with ", "; the wrapper's own message is dropped.
        /// </summary>
        private String GetExceptionMessage(Exception e)
        {
            if (e is AggregateException)
            {
                return String.Join(", ", ((AggregateException)e).InnerExceptions.Select(s => { return s.Message; } ));
            }
            return e.Message;
        }

        /// <summary>
        /// Works in two PowerShell steps: Mount-DiskImage yields the image's device path, then
        /// Get-Volume maps that path to a drive letter. Returns null when cancelled, and throws
        /// when either step produces no usable output.
        /// </summary>
        private DriveInfo MountIso(String iso)
        {
            string driveletter = "";
            string msg = "";
            using (Process p = new Process())
            {
                // Single quotes inside the path are doubled because the path sits in a
                // single-quoted PowerShell string, e.g. "it's.iso" becomes 'it''s.iso'.
                p.StartInfo = new ProcessStartInfo()
                {
                    FileName = "powershell.exe",
                    Arguments = "-Command Write-Output (Mount-DiskImage '" + iso.Replace("'", "''") + "').DevicePath",
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                };
                string allmsg = "";

                // Standard output and error go to the same buffer, and lines are joined without
                // separators. As a result, an error message passes the emptiness check below just
                // as a device path would.
                DataReceivedEventHandler d = (s, e) =>
                {
                    allmsg += e.Data;
                };

                p.OutputDataReceived += d;
                p.ErrorDataReceived += d;
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                p.WaitForExit();

                if (allmsg.Length == 0)
                {
                    throw new Exception("Mount-DiskImage failed");
                }
                driveletter = allmsg;
            }
            if (Cancel) return null;
            // The volume may not show a letter right after mounting, so the lookup is tried up to
            // ten times in a row. The last output is kept for the final exception.
            for (int i = 0; i < 10; i++)
            {
                if (Cancel) return null;
                using (Process p = new Process())
                {
                    p.StartInfo = new ProcessStartInfo()
                    {
                        FileName = "powershell.exe",
                        Arguments = "-Command Write-Output (Get-Volume -FilePath '" + driveletter.Replace("'", "''") + "').DriveLetter",
                        CreateNoWindow = true,
                        RedirectStandardInput = true,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        UseShellExecute = false
                    };
                    string allmsg = "";

                    DataReceivedEventHandler d = (s, e) =>
                    {
                        allmsg += e.Data;
                    };

                    p.OutputDataReceived += d;
                    p.ErrorDataReceived += d;
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    p.WaitForExit();

                    // A drive letter prints as one character. Empty output, or more than 20
                    // characters such as an error text, counts as not ready yet.
                    if (allmsg.Length == 0 || allmsg.Length > 20)
                    {
                        msg = "DevicePath: " + driveletter + "\n" + allmsg;
                        continue;
                    }
                    // Only the first character is used, e.g. "E" becomes DriveInfo("E"), whose
                    // Name is E:\ and is later combined with the batch file name.
                    return new DriveInfo(allmsg.Substring(0, 1));
                }
            }
            // Reached after ten unusable answers; the message carries the device path and the last
            // output.
            throw new Exception(msg);
        }

        /// <summary>
        /// Errors from PowerShell itself are not read. False means only that powershell.exe could
        /// not be started; true is returned once it exits.
        /// </summary>
        private bool UnMountIso(String iso)
        {
            using (Process p = new Process())
            {
                p.StartInfo = new ProcessStartInfo()
                {
                    FileName = "powershell.exe",
                    Arguments = "-Command DisMount-DiskImage '" + iso.Replace("'", "''") + "'",
                    CreateNoWindow = true,
                    RedirectStandardInput = false,
                    RedirectStandardError = false,
                    RedirectStandardOutput = false,
                    UseShellExecute = false
                };
                try
                {
                    p.Start();
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    return false;
                }
                p.WaitForExit();
            }
            return true;
        }

        /// <summary>
        /// Double-buffered copy: while one 10 MiB buffer is being written, the next chunk is read
        /// into the other, and the two arrays swap each round. msgf receives one "*" each time the
        /// whole-number percentage rises, then a newline at the end.
        /// </summary>
        private void Copy(String from, String to, Action<String> msgf)
        {
            // Each chunk is 10 MiB. For a 100 MiB file each chunk adds 10 percent, so about ten
            // stars are printed; a file smaller than one chunk prints a single star.
            long len = 1024 * 1024 * 10;
            byte[] cbytes = new byte[len];
            byte[] nbytes = new byte[len];
            using (var rfile = File.Open(from, FileMode.Open, FileAccess.Read))
            using (var wfile = File.Open(to, FileMode.Create, FileAccess.Write))
            {

                long whole = rfile.Length;
                long ready = 0;

                var task_read = rfile.ReadAsync(cbytes, 0, (int)len);
                Task task_write;

                while (true)
                {
                    // On cancel the method returns at once without waiting for the outstanding
                    // read, leaving a partial destination file for the caller's temp folder
                    // cleanup.
                    if (Cancel) return;
                    task_read.Wait();
                    // The write starts before the end-of-file test, so the zero-length final read
                    // still produces a task to wait on after the loop.
                    task_write = wfile.WriteAsync(cbytes, 0, task_read.Result);
                    if (task_read.Result <= 0) break;
                    // bef and aft are whole percentages before and after this chunk. For example,
                    // 30 MiB of 95 MiB gives 31, and adding 10 MiB gives 42, so one star is
                    // printed.
                    int bef = (int)((double)ready / (double)whole * 100.0);
                    ready += task_read.Result;
                    int aft = (int)((double)ready / (double)whole * 100.0);
                    if (bef < aft)
                    {
                        msgf.Invoke("*");
                    }
                    // The next read goes into the spare buffer. The exchange then points cbytes at
                    // that buffer and nbytes at the buffer still being written, so no read targets
                    // the array being written.
                    task_read = rfile.ReadAsync(nbytes, 0, (int)len);
                    nbytes = Interlocked.Exchange(ref cbytes, nbytes);
                    task_write.Wait();
                }
                // Waits for the last write issued before the break, which has zero length.
                task_write.Wait();
                msgf.Invoke("\n");
            }
        }

        /// <summary>
        /// Recursively deletes a folder tree and returns how many entries were removed, counting
        /// both files and folders. A folder with two files and one empty subfolder gives 2 + 1 + 1
        /// = 4; a missing folder returns 0. A file that cannot be deleted throws and leaves the
        /// rest in place.
        /// </summary>
        private int DeleteDir(string tdir)
        {
            var dir = new DirectoryInfo(tdir);
            if (!dir.Exists) return 0;
            FileInfo[] files = dir.GetFiles();
            int count = 0;
            foreach (FileInfo file in files)
            {
                File.Delete(Path.Combine(tdir, file.Name));
                count++;
            }
            foreach(DirectoryInfo d in dir.GetDirectories())
            {
                count += DeleteDir(Path.Combine(tdir, d.Name));
            }
            Directory.Delete(tdir);
            return count + 1;
        }

        /// <summary>
        /// Runs the whole setup in order: log, temp copy, mount, TeX Live install, 64-bit binaries,
        /// tlmgr repository, nkf, TeX2img and PATH check. The final prompt is queued to the main
        /// window's dispatcher. Stages after the copy check Cancel and return early, clearing the
        /// cancel handler at each early exit.
        /// </summary>
        public void Install()
        {
            this.Cancel = false;

            try
            {
                Directory.CreateDirectory(MainWindow.InstallInfo.InstallDirectory);
                logfile = Path.Combine(MainWindow.InstallInfo.InstallDirectory, "bibunsho_log.txt");
                logwriter = new StreamWriter(logfile, true);
                logwriter.AutoFlush = true;
            }
            catch (Exception ex)
            {
                logfile = null;
                logwriter = null;
                // Without a log, the failure is still reported on screen through a writer-less
                // delegate.
                GetMessageFunction(null).Invoke("ログファイルの作成に失敗しました。" + GetExceptionMessage(ex) + "\n");
            }

            if (logwriter != null)
            {
                logwriter.WriteLine(string.Format("--------{0}年{1}月{2}日{3}時{4}分{5}秒起動時のログ-------", DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second));
            }
            var msgf = GetMessageFunction(logwriter);
            // Cancelling is one-way: once Cancel is true, further clicks return at once. The
            // running TeX Live installer is told to stop only if it has already started.
            CancelButtonClickedAction = () =>
            {
                if (Cancel) return;
                if (MessageBox.Show(this.MainWindow, "インストールを中止しますか？", MainWindow.WINDOWTITLE, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    Cancel = true;
                    msgf.Invoke("キャンセルされました。キャンセル処理中……\n");
                    if (texlive != null && texlive.Installing)
                    {
                        texlive.StopInstall();
                    }
                }
            };
            if (logwriter != null)
            {
                msgf.Invoke("ログを " + logfile + " に作成します。\n");
            }

            string texlive_bindir = null;
            string texlive_dir = null;
            // Queued so the text box scrolls to its end once the dispatcher reaches it.
            MainText.Dispatcher.BeginInvoke(new Action<TextBox>((txtbox) =>
            {
                txtbox.Select(txtbox.Text.Length, 0);
                txtbox.ScrollToEnd();
            }), new object[] { MainText });
            String tempdir = System.IO.Path.GetTempPath();
            bool tempuse = true;
            String temppath = "";
            String isopath = "";
            if (tempuse)
            {
                // Up to 1000 random names are tried in the temp folder until one matches neither a
                // file nor a folder. If all are taken, temppath stays empty.
                for (int i = 0; i < 1000; i++)
                {
                    String candidate = Path.Combine(tempdir, Path.GetRandomFileName());
                    if (!File.Exists(candidate) && !Directory.Exists(candidate))
                    {
                        temppath = candidate;
                        break;
                    }
                }
                // The ISO keeps its file name inside the new temp folder.
                isopath = Path.Combine(temppath, Path.GetFileName(TeXLivePath));
                msgf.Invoke(TeXLivePath + " を " + isopath + " にコピーしています……\n");
                try
                {
                    Directory.CreateDirectory(temppath);
                    Copy(TeXLivePath, isopath, msgf);
                    msgf.Invoke("コピーを終了しました。\n");
                }
                catch (Exception e1)
                {
                    // File.Copy with overwrite is the second attempt. If it also fails, the original
                    // image is used and tempuse is cleared so later cleanup skips the temp folder.
                    try
                    {
                        msgf.Invoke("コピーにいったん失敗。別モードでのコピーを試行します。" + GetExceptionMessage(e1));
                        File.Copy(TeXLivePath, isopath, true);
                    }
                    catch (Exception e2)
                    {
                        msgf.Invoke("コピーに失敗。もともとのフォルダからのインストールを行います。" + GetExceptionMessage(e2));
                        tempuse = false;
                        isopath = TeXLivePath;
                        try
                        {
                            DeleteDir(temppath);
                        }catch(Exception) { }
                    }
                }
            }
            else
            {
                isopath = TeXLivePath;
            }
            // A cancel during the copy ends the install here. Only the temp folder needs removing,
            // since nothing is mounted yet.
            if (Cancel)
            {
                CancelButtonClickedAction = null;
                try
                {
                    if (tempuse)
                    {
                        DeleteDir(temppath);
                    }
                }
                catch (Exception) { }
                return;
            }

            String texlive_bat = null;
            DriveInfo di = null;
            try
            {
                msgf.Invoke("ISO ファイルをマウントします。\n");
                // isopath is either the temp copy or, after a failed copy, the bundled image.
                // Every later unmount uses this same path.
                di = MountIso(isopath);
                if (di == null) throw new Exception("ISO ファイルのマウントに失敗。");
                // di.Name is the drive root, so the batch installer must sit at the top level of
                // the image.
                texlive_bat = Path.Combine(di.Name, "install-tl-windows.bat");
                if (!File.Exists(texlive_bat))
                {
                    throw new Exception("install-tl-windows.bat が存在しません。");
                }
                texlive = new TeXLive(texlive_bat, TeXLive64Path, msgf);
            }
            catch (Exception exc)
            {
                // Any mount failure, including the exception from MountIso when no letter appears,
                // ends the install. Unmounting is still tried because the first PowerShell step
                // may have attached the image.
                msgf.Invoke("ISO ファイルのマウントに失敗しました。再度インストールを試してみてください。現象が続く場合は出版元へ問い合わせてください。" + GetExceptionMessage(exc) + "\n");
                try
                {
                    UnMountIso(isopath);
                    if (tempuse)
                    {
                        DeleteDir(temppath);
                    }
                }
                catch (Exception) { }
                CancelButtonClickedAction = null;
                return;
            }
            if (Cancel)
            {
                CancelButtonClickedAction = null;
                UnMountIso(isopath);
                try
                {
                    if (tempuse)
                    {
                        DeleteDir(temppath);
                    }
                }
                catch (Exception) { }
                return;
            }

            // A false result ends the install with the same cleanup as a mount failure.
            if (!texlive.Install(MainWindow.InstallInfo.InstallDirectory))
            {
                CancelButtonClickedAction = null;
                msgf.Invoke("インストールに失敗しました。再度インストールを試してみてください。現象が続く場合は出版元へ問い合わせてください。\n");
                UnMountIso(isopath);
                try
                {
                    if (tempuse)
                    {
                        DeleteDir(temppath);
                    }
                }
                catch (Exception) { }
                return;
            }
            // Blocks until the installer exits. The image can only be detached and the temp copy
            // deleted after that point, which is why the unmount follows.
            texlive.WaitForExit();
            try
            {
                UnMountIso(isopath);
                if (tempuse)
                {
                    DeleteDir(temppath);
                }
            }
            catch (Exception) { }
            msgf.Invoke("TeX Live のセットアップを終了しています……\n");
            if (Cancel)
            {
                CancelButtonClickedAction = null;
                return;
            }
            // A false LastMsgFound is reported but does not stop the remaining steps.
            if (!texlive.LastMsgFound)
            {
                msgf.Invoke("TeX Live のインストールでエラーが起こった可能性がありますが、残りのインストールを続行します。\n");
            }
            if (Cancel)
            {
                CancelButtonClickedAction = null;
                return;
            }
            try
            {
                // The expected layout is a fixed subfolder of the install directory with bin\win32
                // below it. When the installer reported its final message but pdftex.exe is not
                // there, TeXLive.GetDirectory supplies the location instead. Any exception is
                // swallowed, leaving the paths as far as they got.
                texlive_dir = System.IO.Path.Combine(MainWindow.InstallInfo.InstallDirectory, "2020");
                texlive_bindir = System.IO.Path.Combine(new String[] { texlive_dir, "bin", "win32" });
                if (texlive.LastMsgFound && !File.Exists(System.IO.Path.Combine(texlive_bindir, "pdftex.exe")))
                {
                    texlive_dir = TeXLive.GetDirectory();
                    texlive_bindir = System.IO.Path.Combine(new String[] { texlive_dir, "bin", "win32" });
                }
            }
            catch (Exception) { }
            // On a 64-bit system, Install64 is given both the TeX Live root and the 32-bit bin
            // folder.
            if (Environment.Is64BitOperatingSystem)
            {
                msgf.Invoke("64bit バイナリをインストールします。\n");
                texlive.Install64(texlive_dir, texlive_bindir);
            }
            // Runs tlmgr from the 32-bit bin folder to set the package repository. Its output
            // lines are forwarded to msgf, and a failure to start is only reported, never fatal.
            using (Process p = new Process())
            {
                msgf.Invoke("tlmgr の repository 設定を更新……\n");
                p.StartInfo = new ProcessStartInfo()
                {
                    FileName = texlive_bindir + @"\tlmgr.bat",
                    Arguments = "option repository https://texlive.texjp.org/current/tlnet",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                p.OutputDataReceived += (s, e) =>
                {
                    if (e.Data != null) msgf.Invoke(e.Data + "\n");
                };
                p.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data != null) msgf.Invoke(e.Data + "\n");
                };
                try
                {
                    if (!p.Start())
                    {
                        msgf.Invoke("tlmgr の起動に失敗。\n");
                    }
                    else
                    {
                        p.BeginOutputReadLine();
                        p.BeginErrorReadLine();
                        p.WaitForExit();
                    }
                }
                catch (Exception e)
                {
                    msgf.Invoke(GetExceptionMessage(e) + "\ntlmgr の実行に失敗。\n");
                }
            }
            if (Cancel)
            {
                CancelButtonClickedAction = null;
                return;
            }

            // nkf goes into the TeX Live bin folder, while TeX2img gets both the install directory
            // and that bin folder. Both report through the same msgf.
            nkf nkf = new nkf(nkfPath, msgf);
            TeX2img t2i = new TeX2img(TeX2imgPath, msgf);

            nkf.Install(texlive_bindir);
            if (Cancel)
            {
                CancelButtonClickedAction = null;
                return;
            }
            t2i.Install(MainWindow.InstallInfo.InstallDirectory, texlive_bindir);
            if (Cancel)
            {
                CancelButtonClickedAction = null;
                return;
            }

            // Decides whether another TeX already sits on PATH. The machine PATH is split on ';'
            // and empty entries are skipped; the user PATH may be unset, hence the fallback to an
            // empty string.
            var path = System.Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine);
            var patharray = path.Split(';');
            var user_path = System.Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User);
            var user_patharray = (user_path ?? "").Split(';');
            string tex_installed = "" ;
            string tl_bin64 = TeXLive.Getbin64dir(texlive_dir);
            // The first machine PATH entry that holds pdftex.exe decides. If it is this install's
            // 32-bit folder, or on a 64-bit OS its 64-bit folder, the result is "first"; any other
            // folder gives "system". Paths are compared as full paths, lower-cased.
            foreach (var p1 in patharray)
            {
                if (p1 == "") continue;
                if (File.Exists(Path.Combine(p1, "pdftex.exe")))
                {
                    if (texlive_bindir == null || Path.GetFullPath(p1).ToLower() != Path.GetFullPath(texlive_bindir).ToLower())
                    {
                        if (Environment.Is64BitOperatingSystem)
                        {
                            if (tl_bin64 == null || Path.GetFullPath(p1).ToLower() != Path.GetFullPath(tl_bin64).ToLower())
                            {
                                tex_installed = "system";
                                break;
                            }
                        }
                        else
                        {
                            tex_installed = "system";
                            break;
                        }
                    }
                    tex_installed = "first";
                    break;
                }
            }

            // The user PATH is checked only when the machine PATH gave no answer; a pdftex.exe
            // from another folder there yields "user".
            if (tex_installed == "")
            {
                foreach (var p1 in user_patharray)
                {
                    if (p1 == "") continue;
                    if (File.Exists(Path.Combine(p1, "pdftex.exe")))
                    {
                        if (texlive_bindir == null || Path.GetFullPath(p1).ToLower() != Path.GetFullPath(texlive_bindir).ToLower())
                        {
                            if (Environment.Is64BitOperatingSystem)
                            {
                                if (tl_bin64 == null || Path.GetFullPath(p1).ToLower() != Path.GetFullPath(tl_bin64).ToLower())
                                {
                                    tex_installed = "user";
                                    break;
                                }
                            }
                            else
                            {
                                tex_installed = "user";
                                break;
                            }
                        }
                        tex_installed = "first";
                        break;
                    }
                }
            }
            // "first" means this install already wins, so it is cleared like "not found" and no
            // prompt is shown. Only "system" or "user" reach path_adjust.exe.
            if(tex_installed == "first")
            {
                tex_installed = "";
            }
            if (Cancel)
            {
                CancelButtonClickedAction = null;
                return;
            }

            // The prompt and the PATH change run on the main window's dispatcher, so Install
            // returns without waiting for the user's answer.
            string mydir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            MainWindow.Dispatcher.BeginInvoke(new Action<MainWindow>((mainwindow) =>
            {
                if (tex_installed != "" && texlive_bindir != null)
                {
                    try
                    {
                        var instpath = texlive_bindir;
                        if (Environment.Is64BitOperatingSystem)
                        {
                            // On 64-bit systems the 64-bit bin folder is put ahead of the 32-bit
                            // one in the list passed on, e.g. "<bin64>;<bin\win32>".
                            instpath = TeXLive.Getbin64dir(texlive_dir) + ";" + instpath;
                        }
                        var msg = "お使いのコンピュータには既に TeX システムが存在しているようです。\r\n" +
                            "現在セットアップ中の TeX Live を優先しますか？";
                        if(tex_installed == "system")
                        {
                            msg += "（管理者権限が必要です。）";
                        }
                        if (MessageBox.Show(mainwindow, msg, MainWindow.WINDOWTITLE, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            using (Process p = new Process())
                            {
                                // path_adjust.exe receives the scope word and the quoted folder
                                // list as its two arguments.
                                p.StartInfo = new ProcessStartInfo()
                                {
                                    FileName = Path.Combine(mydir, path_adjust_exe_Path),
                                    Arguments = tex_installed + " \"" + instpath + "\"",
                                    CreateNoWindow = true,
                                    UseShellExecute = true
                                };
                                // Changing the machine PATH uses the runas verb, which asks for
                                // elevation; the user scope runs without it.
                                if(tex_installed == "system")
                                {
                                    p.StartInfo.Verb = "runas";
                                }

                                p.OutputDataReceived += (s, e) =>
                                {
                                    msgf.Invoke(e.Data);
                                };
                                p.ErrorDataReceived += (s, e) =>
                                {
                                    msgf.Invoke(e.Data);
                                };
                                if (!p.Start())
                                {
                                    msgf.Invoke("PATHの設定に失敗。");
                                }
                                else
                                {
                                    p.WaitForExit();
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        msgf.Invoke(GetExceptionMessage(e) + "\nパスの設定に失敗。\n");
                    }
                }
                msgf.Invoke("TeX のセットアップが完了しました。\n");
                // The log is closed last, after the completion message, inside the queued
                // callback.
                if (logwriter != null)
                {
                    logwriter.WriteLine();
                    logwriter.Close();
                }
                MainText.Dispatcher.BeginInvoke(new Action<TextBox>((txtbox) =>
                {
                    txtbox.Select(txtbox.Text.Length, 0);
                    txtbox.ScrollToEnd();
                }), new object[] { MainText });
            }), new object[] { MainWindow });
            // Runs right after the prompt is queued, so the cancel button is already inactive
            // while the PATH question is shown.
            CancelButtonClickedAction = null;
        }
    }
}
