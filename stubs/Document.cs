// Stand-in for the host application's interop type Elnerex.MindManager.Interop.Document, which is
// not part of this project: a document opened from a map file that can save itself elsewhere.
using System.IO;

namespace Elnerex.MindManager.Interop
{
    public class Document
    {
        private readonly string _path;

        /// <summary>
        /// Opens the document from the map file at path.
        /// </summary>
        public Document(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Writes the bytes of the map file that the document was opened from to fileName.
        /// </summary>
        public void SaveAs(string fileName)
        {
            File.WriteAllBytes(fileName, File.ReadAllBytes(_path));
        }
    }
}
