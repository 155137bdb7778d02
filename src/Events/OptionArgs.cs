/*
 * Event data carrying the FileDetails of the file that a download or decompression event concerns.
 */
using System;
using Updater.Models;

namespace Updater.Events
{
    public class OptionArgs : EventArgs
    {
        public FileDetails Details { get; set; }

        public OptionArgs() { }

        public OptionArgs(FileDetails catalog)
        {
            Details = catalog;
        }

    }
}
