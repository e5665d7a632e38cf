/*
 * Checks that ComUtilities.Release gives 0 for null and for a plain managed object, and that
 * PlayerExport copies a document to a new file and reports false when saving fails.
 */
using System.IO;
using Elnerex.MindManager.Interop;
using Elnerex.MmPlayerExport;
using Xunit;

namespace Elnerex.Tests
{
    public class ElnerexTests
    {
        [Fact]
        public void ReleaseOfNullOrPlainObjectIsZero()
        {
            Assert.Equal(0, ComUtilities.Release(null));
            Assert.Equal(0, ComUtilities.Release(new object()));
        }

        [Fact]
        public void ExportWritesTheDocumentOrReturnsFalse()
        {
            string mapFile = Path.GetTempFileName();
            string outFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllText(mapFile, "<ap:Map/>");
            IPlayerExport export = new PlayerExport();

            Assert.True(export.Export(new Document(mapFile), outFile));
            Assert.Equal(File.ReadAllBytes(mapFile), File.ReadAllBytes(outFile));
            // An empty path makes SaveAs throw, which Export turns into false.
            Assert.False(export.Export(new Document(mapFile), ""));
            File.Delete(mapFile);
            File.Delete(outFile);
        }
    }
}
