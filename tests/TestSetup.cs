using System;
using System.IO;
using Xunit;

// The engines and stand-ins share process-wide state (settings, listeners), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenbeRio.Tests
{
    internal static class TestFolder
    {
        public static string Create()
        {
            string path = Path.Combine(Path.GetTempPath(), "fenberio-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
