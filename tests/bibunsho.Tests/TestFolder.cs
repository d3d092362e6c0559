using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace bibunsho.Tests
{
    /// <summary>
    /// A temp folder for each test, the stubs/ folder of the repository, and a msgf that collects
    /// what it is given.
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        protected readonly string Temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        protected static readonly string Stubs = Path.GetFullPath(Path.Combine(SourceDir(), "..", "..", "stubs"));
        private readonly StringBuilder log = new StringBuilder();

        protected string Log
        {
            get { lock (log) return log.ToString(); }
        }

        protected void Msgf(string s)
        {
            lock (log) log.Append(s);
        }

        private static string SourceDir([CallerFilePath] string file = "")
        {
            return Path.GetDirectoryName(file);
        }

        public void Dispose()
        {
            Directory.Delete(Temp, true);
        }
    }
}
