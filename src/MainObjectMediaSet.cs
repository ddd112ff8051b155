using System;
using System.Collections;
using System.Collections.Generic;

namespace TORLATIX.ValvaRia.MediaDistribution
{
    /// <summary>
    /// A dictionary of dictionary with the main object ID and the list of associated files
    /// The relation is done with the main object ID and the file relative path without the root
    /// (media name and set name included)
    /// </summary>

    class MainObjectMediaSet : IEnumerable<KeyValuePair<Guid, Dictionary<string, MediaSet.FileItem>>>
    {
        Dictionary<Guid, Dictionary<string, MediaSet.FileItem>> MediaPerObject { get; set; }
            = new Dictionary<Guid, Dictionary<string, MediaSet.FileItem>>();

        public Dictionary<Guid, long> ObjectFilesSize { get; set; }
            = new Dictionary<Guid, long>();

        public Dictionary<string, Guid> ScanObjectLinks = new Dictionary<string, Guid>();

        /// <summary>
        /// Get the list of filed associated with the object ID
        /// </summary>
        public Dictionary<string, MediaSet.FileItem> this[Guid id]
        {
            get
            {
                // Returns null for an unknown id instead of throwing.
                MediaPerObject.TryGetValue(id, out Dictionary<string, MediaSet.FileItem> dic);
                return dic;
            }
        }

        /// <summary>
        /// Add a file relative path
        /// </summary>
        /// <returns>true is the add was done</returns>
        public bool AddFile(MediaSet.FileItem item)
        {
            // Files without a main object are never indexed and the caller gets false.
            if (item.MainObjectId == Guid.Empty)
            {
                return false;
            }
            if (!MediaPerObject.TryGetValue(item.MainObjectId, out Dictionary<string, MediaSet.FileItem> dic))
            {
                dic = new Dictionary<string, MediaSet.FileItem>();
                MediaPerObject.Add(item.MainObjectId, dic);
            }
            // A target already listed for the object is ignored but the call still returns true,
            // so true means the object holds the file, not that it was newly added.
            if (!dic.ContainsKey(item.Target))
            {
                dic.Add(item.Target, item);
            }
            return true;
        }


        internal void AddScanLink(MediaSet.FileItem item)
        {
            // Keys are upper-cased so the same target in different letter case maps to one link;
            // the first object added for a target keeps it.
            var t = item.Target.ToUpperInvariant();
            if (!ScanObjectLinks.ContainsKey(t))
            {
                ScanObjectLinks.Add(t, item.MainObjectId);
            }
        }

        internal void UpdateObjectsFilesSize(MediaSet.FileItem item)
        {
            // Scan headers and files without a main object do not count toward an object's total
            // size.
            if (item.MainObjectId == Guid.Empty || item.IsScanHeader)
            {
                return;
            }
            // A missing id leaves current at 0, so the first file of an object starts its total;
            // for example sizes 100 and 250 give 350.
            ObjectFilesSize.TryGetValue(item.MainObjectId, out long current);
            ObjectFilesSize[item.MainObjectId] = current + item.FileSize;
        }

        public IEnumerator<KeyValuePair<Guid, Dictionary<string, MediaSet.FileItem>>> GetEnumerator()
        {
            return MediaPerObject.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

}
