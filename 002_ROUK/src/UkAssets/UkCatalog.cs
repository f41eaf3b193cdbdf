using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace ROUK.UkAssets
{
    /// <summary>
    /// A reader for ULTRAKILL's Addressables "catalog.json": which asset-path keys
    /// exist in its asset bundles, mapped to an AssetGUID plus the bundle that holds it.
    /// The format is read directly: four flat lists holding strings and ints,
    /// reachable with File + JsonUtility.
    /// </summary>
    internal class UkCatalog
    {
        /// <summary>The Addressables folder the catalog was read from.</summary>
        public readonly string aaDir;
        /// <summary>
        /// Lookups ignore case, so "assets/x.prefab" and "Assets/X.prefab" find the same entry; a
        /// later duplicate path overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<string, Entry> byPath = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Field names must match the catalog's JSON keys exactly, or JsonUtility leaves them null.
        /// </summary>
        [Serializable]
        private class CatalogJson
        {
            public string[] m_InternalIds;
            public string m_KeyDataString;
            public string m_BucketDataString;
            public string m_EntryDataString;
        }

        public struct Entry
        {
            public string guid; // AssetGUID
            public string bundle; // bundle file holding it, relative to aaDir; null = can't tell (no bundle dependency)
        }

        public UkCatalog(string aaDir)
        {
            this.aaDir = aaDir;
            string json = File.ReadAllText(Path.Combine(aaDir, "catalog.json"));
            CatalogJson c = JsonUtility.FromJson<CatalogJson>(json);
            byte[] keys = Convert.FromBase64String(c.m_KeyDataString);
            byte[] buckets = Convert.FromBase64String(c.m_BucketDataString);
            byte[] entries = Convert.FromBase64String(c.m_EntryDataString);

            // key data = int32 count, then per key a type byte, then
            // type 0|1: int32 length + string (1 = UTF-16), type 4: int32 value.
            int keyCount = BitConverter.ToInt32(keys, 0);
            // table[i] stays null when the key loop stops early on an unknown type; the path
            // filter below skips those slots.
            object[] table = new object[keyCount];
            int kp = 4;
            for (int i = 0; i < keyCount; i++)
            {
                byte type = keys[kp++];
                if (type == 0 || type == 1)
                {
                    int len = BitConverter.ToInt32(keys, kp);
                    kp += 4;
                    // len is a byte count, so a UTF-16 key of 5 characters has len 10.
                    table[i] = (type == 1 ? Encoding.Unicode : Encoding.ASCII).GetString(keys, kp, len);
                    kp += len;
                }
                else if (type == 4)
                {
                    table[i] = BitConverter.ToInt32(keys, kp);
                    kp += 4;
                }
                else
                    break; // unknown marshalling type; what's read so far is still usable
            }

            // entry data: int32 count, then per entry seven int32 fields - 28 bytes
            int entryCount = BitConverter.ToInt32(entries, 0);
            // Entry i starts at byte 4 + i * 28; entry 2 begins at offset 60.
            int[][] ebuf = new int[entryCount][];
            for (int i = 0; i < entryCount; i++)
            {
                int[] e = new int[7];
                for (int j = 0; j < 7; j++)
                    e[j] = BitConverter.ToInt32(entries, 4 + i * 28 + j * 4);
                ebuf[i] = e;
            }

            // bucket data: int32 bucket count, then per bucket int32 dataOffset,
            // int32 count, then `count` int32 entry indices
            int bucketCount = BitConverter.ToInt32(buckets, 0);
            int[][] bucketEntries = new int[bucketCount][];
            int bp = 4;
            for (int i = 0; i < bucketCount; i++)
            {
                // The data offset is skipped; only the entry indices are used.
                bp += 4; // dataOffset
                int count = BitConverter.ToInt32(buckets, bp);
                bp += 4;
                int[] idx = new int[count];
                for (int j = 0; j < count; j++)
                {
                    idx[j] = BitConverter.ToInt32(buckets, bp);
                    bp += 4;
                }
                bucketEntries[i] = idx;
            }

            // bucket[i] belongs to the key at table[i] and lists entry indices; the only
            // ones we want are buckets keyed by an asset PATH ("Assets/...") with an entry
            // whose internal id is a bare GUID
            int n = Math.Min(bucketCount, keyCount);
            for (int i = 0; i < n; i++)
            {
                if (!(table[i] is string path) || !path.StartsWith("Assets/")) continue;
                foreach (int ei in bucketEntries[i])
                {
                    int[] e = ebuf[ei];
                    // Field 0 of an entry indexes m_InternalIds; field 2 is the dependency bucket
                    // read below.
                    string g = c.m_InternalIds[e[0]];
                    if (g.Contains("\\") || g.Contains("/")) continue; // not a GUID, try the next one
                    // the bundle's internal id may start with a "{...}" placeholder;
                    // what follows it is the bundle's relative path
                    string bundle = null;
                    int bIdx = e[2]; // the bucket of the bundle this entry depends on
                    // A negative or out-of-range dependency, or an empty bucket, leaves bundle
                    // null.
                    if (bIdx >= 0 && bIdx < bucketCount && bucketEntries[bIdx].Length > 0)
                    {
                        // Only the first entry of the dependency bucket is taken as the bundle.
                        string raw = c.m_InternalIds[ebuf[bucketEntries[bIdx][0]][0]];
                        int brace = raw.IndexOf('}');
                        // "{X}\\a\\b.bundle" becomes "a/b.bundle"; without a brace the whole id is
                        // kept, still trimmed and slash-normalised.
                        bundle = (brace >= 0 ? raw.Substring(brace + 1) : raw).TrimStart('\\', '/').Replace('\\', '/');
                    }
                    byPath[path] = new Entry { guid = g, bundle = bundle };
                    // Only the first GUID-like entry per path is kept.
                    break;
                }
            }
        }

        public int Count => byPath.Count;

        public bool TryGet(string assetPath, out Entry entry) => byPath.TryGetValue(assetPath, out entry);

        public IEnumerable<KeyValuePair<string, Entry>> All => byPath;
    }
}
