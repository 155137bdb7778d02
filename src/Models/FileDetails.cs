/*
 * Describes one catalog file: where it is installed (root or named folder), its expected MD5
 * checksum and length, and its link. Path, Url and Attempt are filled in while it downloads.
 */
using System;

namespace Updater.Models
{
    public class FileDetails
    {
        public string Checksum { get; set; }

        public bool Compressed { get; set; }

        public string Folder { get; set; }

        public long Lenght { get; set; }

        public string Link { get; set; }

        public string Name { get; set; }

        public string Path { get; internal set; }

        public FiletType Type { get; set; }

        public string Url { get; internal set; }

        public int Version { get; set; }

        public int Attempt { get; set; }
    }

    public enum FiletType : byte
    {
        ROOT,
        FOLDER
    }
}
