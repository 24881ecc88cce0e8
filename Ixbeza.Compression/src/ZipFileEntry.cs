/*
 * Describes one archive entry: its name, size and whether it is a file.
 */
using System;

namespace Ixbeza.Compression
{
    public class ZipFileEntry
    {
        public bool IsFile { get; set; }

        public string Name { get; set; }

        public Int64 Size { get; set; }
    }
}
