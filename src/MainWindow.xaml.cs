using System.Threading.Tasks;
using System.Windows;

namespace bibunsho
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        public const string WINDOWTITLE = "TeX Live 2020 セットアップ";
        public InstallInfo InstallInfo { get; } = new InstallInfo();

        public MainWindow()
        {
            InitializeComponent();
            Title = WINDOWTITLE;
            InstallingWindow installingWindow = new InstallingWindow(this);
            Page.Content = installingWindow;
            // Install is synchronous and posts to this window through the Dispatcher, so it runs
            // on a worker thread once the window is shown.
            ContentRendered += (s, e) =>
            {
                Task.Run(() => installingWindow.Install());
            };
        }
    }
}
