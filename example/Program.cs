/*
 * Dispatches on the first argument to one of four jobs: converting a map to Denali XML, printing a
 * map's Id, converting Denali XML back to a map, or exporting a map file through PlayerExport. The
 * two conversions hand their WriteTo method to Write, which streams the XML to standard output.
 * Main returns 0 after any job that completes and 1, with the usage text on standard error, for
 * anything it does not recognise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Elnerex.Denali.X5Support;
using Elnerex.MindManager.Interop;
using Elnerex.MmPlayerExport;

namespace Elnerex.Example
{
    /// <summary>
    /// Starts each job of both libraries from the command line.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: denali MAP.xml [BINARIES-FOLDER] [--png] | map-id MAP.xml | map DENALI.xml [--strip] | export MAP-FILE OUT-FILE";

        public static int Main(string[] args)
        {
            // With fewer than two arguments command stays null, so even a known command given
            // alone falls through to the usage text.
            string command = args.Length > 1 ? args[0] : null;
            if (command == "denali")
            {
                // The folder is the first argument after the map path that is not --png, so
                // "denali map.xml --png bins" and "denali map.xml bins --png" both pick bins; with
                // no folder the reader gets null instead of a dictionary.
                string folder = args.Skip(2).FirstOrDefault(arg => arg != "--png");
                using (Stream mapStream = File.OpenRead(args[1]))
                using (X5XmlReader reader = new X5XmlReader(mapStream, folder == null ? null : ReadBinaries(folder), args.Contains("--png")))
                {
                    Write(reader.WriteTo);
                }
            }
            else if (command == "map-id")
            {
                using (Stream mapStream = File.OpenRead(args[1]))
                using (X5XmlReader reader = new X5XmlReader(mapStream))
                {
                    // The first line is the OId text, the second the Guid built from it; the tests
                    // expect GetMapId to throw InvalidDataException for a map without OId.
                    Console.WriteLine(reader.GetBase64MapId());
                    Console.WriteLine(reader.GetMapId());
                }
            }
            else if (command == "map")
            {
                using (Stream denaliStream = File.OpenRead(args[1]))
                using (X5XmlWriter writer = new X5XmlWriter(denaliStream, args.Contains("--strip")))
                {
                    Write(writer.WriteTo);
                }
            }
            else if (command == "export" && args.Length > 2)
            {
                // Prints True or False; Export returns false when SaveAs throws, for example on an
                // empty output path.
                Console.WriteLine(new PlayerExport().Export(new Document(args[1]), args[2]));
            }
            else
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Every file under the folder, keyed by its path relative to the folder with '/' separators.
        /// </summary>
        private static Dictionary<string, byte[]> ReadBinaries(string folder)
        {
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(
                file => Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/'),
                file => File.ReadAllBytes(file));
        }

        private static void Write(Action<XmlWriter> writeTo)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            // Fragment conformance lets the writer skip document-level checks, and disposing it
            // flushes to Console.Out without closing it, since XmlWriter.Create leaves CloseOutput
            // false by default.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            using (XmlWriter writer = XmlWriter.Create(Console.Out, settings))
            {
                writeTo(writer);
            }
            // Ends the output with a newline, which the XML writer does not write after the last
            // element.
            Console.WriteLine();
        }
    }
}
