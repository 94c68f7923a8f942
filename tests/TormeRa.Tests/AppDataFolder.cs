using System;
using System.IO;
using Xunit;

namespace TormeRa.Tests
{
    /// <summary>
    /// Points the user's local application data (XDG_DATA_HOME under Mono), where AppSettings keeps the program's
    /// data, at a new temporary folder. The tests that use it run one after another.
    /// </summary>
    public sealed class AppDataFolder : IDisposable
    {
        private readonly string m_previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public AppDataFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tormera-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(Path);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path);
        }

        public string Path { get; }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", m_previous);
            Directory.Delete(Path, true);
        }
    }

    [CollectionDefinition("AppData")]
    public class AppDataCollection
    {
    }
}
