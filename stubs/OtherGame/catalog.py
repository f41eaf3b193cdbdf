# Writes the stand-in install's catalog.json from its stand-in bundle files, in the other game's catalog form
# (base64 key, bucket and entry data; see 002_ROUK/src/UkAssets/UkCatalog.cs).
# Run from anywhere after adding or moving an asset line in a bundle file (or after a merge touching catalog.json):
#     python3 stubs/OtherGame/catalog.py
# A bundle file holds one asset a line, "<asset path>" or "<asset path> = <part>; <part>"; '#' starts a note.
# An asset's id is the MD5 of its path in hex, as stubs/OtherGameContent/OtherGame.cs reads it.
import base64, glob, hashlib, json, os, struct

aa = glob.glob(os.path.join(os.path.dirname(os.path.abspath(__file__)), "*_Data", "StreamingAssets", "aa"))[0]
bundles = sorted(os.path.relpath(os.path.join(d, f), aa).replace(os.sep, "/")
                 for d, _, fs in os.walk(aa) for f in fs if f.endswith(".bundle"))

ids, keys, entries, buckets = [], [], [], []
for bundle in bundles:
    # The bundle's own key and entry; its assets' entries depend on this key's bucket.
    bundle_key = len(keys)
    keys.append(bundle)
    ids.append("{Addressables.RuntimePath}\\" + bundle.replace("/", "\\"))
    entries.append([len(ids) - 1, 0, -1, 0, 0, 0, 0])
    buckets.append([len(entries) - 1])
    for line in open(os.path.join(aa, bundle), encoding="utf-8"):
        line = line.strip()
        if not line or line.startswith("#"):
            continue
        path = line.split(" = ", 1)[0].strip()
        keys.append(path)
        ids.append(hashlib.md5(path.encode("utf-8")).hexdigest())
        entries.append([len(ids) - 1, 1, bundle_key, 0, 0, 0, 0])
        buckets.append([len(entries) - 1])

key_data = struct.pack("<i", len(keys))
for k in keys:
    b = k.encode("utf-16-le")
    key_data += struct.pack("<bi", 1, len(b)) + b
bucket_data = struct.pack("<i", len(buckets)) + b"".join(struct.pack("<ii", 0, len(b)) + struct.pack("<%di" % len(b), *b) for b in buckets)
entry_data = struct.pack("<i", len(entries)) + b"".join(struct.pack("<7i", *e) for e in entries)

with open(os.path.join(aa, "catalog.json"), "w", encoding="utf-8") as f:
    json.dump({"m_InternalIds": ids,
               "m_KeyDataString": base64.b64encode(key_data).decode(),
               "m_BucketDataString": base64.b64encode(bucket_data).decode(),
               "m_EntryDataString": base64.b64encode(entry_data).decode()}, f, indent=1)
    f.write("\n")
print("catalog.json: %d assets in %d bundles" % (len(keys) - len(bundles), len(bundles)))
