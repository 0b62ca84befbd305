/*
 * Base class that gives each test its own temporary root, points the XDG config and data variables
 * at it, and deletes it afterwards.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CylaNex.Tests
{
    /// <summary>
    /// Each test gets fresh settings and data folders: ApplicationData/BraviLio and
    /// LocalApplicationData/NumProof land under Root.
    /// </summary>
    public abstract class Sandbox : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "cylanex-test-" + Guid.NewGuid().ToString("N"));
        protected string ConfigDir { get { return Path.Combine(Root, "config", "BraviLio"); } }

        protected Sandbox()
        {
            Directory.CreateDirectory(Root);
            // Environment variables are process-wide, which is why the assembly turns off parallel
            // tests: two tests running at once would share these folders.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        }

        protected void WriteConfig(string name, string text)
        {
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(Path.Combine(ConfigDir, name), text);
        }

        public virtual void Dispose()
        {
            // Cleanup errors are swallowed so that a file still in use does not fail a test that
            // passed.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
