namespace bibunsho
{
    /// <summary>
    /// The folder the setup goes under: TeX Live in InstallDirectory\2020, the log and TeX2img
    /// beside it. C:\texlive is TeX Live's own default prefix.
    /// </summary>
    public class InstallInfo
    {
        public string InstallDirectory { get; } = @"C:\texlive";
    }
}
