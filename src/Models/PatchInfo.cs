/*
 * Deserialized update catalog: a download domain and lists of files grouped under string keys.
 */
using System.Collections.Generic;

namespace Updater.Models
{
    public class PatchInfo
    {
        public string Domain { get; set; }

        public PatchList Patch = new PatchList();
    }

    public class PatchList: Dictionary<string, List<FileDetails>> { }
}
