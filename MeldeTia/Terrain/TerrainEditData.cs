/*
 * Stores per-chunk terrain sculpt and paint edits as a Unity asset and persists them as one
 * compressed string. Editing code asks for a chunk's buffers through the GetOrCreate methods,
 * which keep the working list and the coordinate lookup in step. Around Unity serialization, the
 * working list is packed into packedData before saving and rebuilt from it after loading. The
 * older per-chunk list is read only when no payload exists. Buffer sizes follow resolution and
 * paintResolution, which must be set before buffers are requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace MeldeTia.Terrain
{
    [CreateAssetMenu(fileName = "TerrainEditData", menuName = "MeldeTia/Terrain/Edit Data")]
    public class TerrainEditData : ScriptableObject, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Marker value in paintLayer for a cell no brush has touched; it is the top of the byte
        /// range, so layer indices 0 to 254 remain usable.
        /// </summary>
        public const byte NoPaint = 255;

        [SerializeField] private int resolution;        // height resolution edits were captured against
        [SerializeField] private int paintResolution;   // alphamap resolution, same idea
        [SerializeField] private List<ChunkEdit> chunks = new List<ChunkEdit>(); // legacy, pre-packing format
        [SerializeField] private string packedData;     // gzip+base64 payload — all the actual edits

        [NonSerialized] private readonly List<ChunkEdit> _chunks = new List<ChunkEdit>();
        private readonly Dictionary<Vector2Int, ChunkEdit> _map = new Dictionary<Vector2Int, ChunkEdit>();

        public int Resolution => resolution;
        public int PaintResolution => paintResolution;
        public IReadOnlyList<ChunkEdit> Chunks => _chunks;

        /// <summary>
        /// Fills each resolution only while it is still zero, so an asset that already holds edits
        /// keeps the sizes its buffers were captured at. Call it before the GetOrCreate buffer
        /// methods; with a zero resolution they hand back zero-length arrays.
        /// </summary>
        public void EnsureResolutions(int heightRes, int paintRes)
        {
            if (resolution == 0)
                resolution = heightRes;
            if (paintResolution == 0)
                paintResolution = paintRes;
        }

        public bool TryGet(Vector2Int coord, out ChunkEdit edit)
        {
            return _map.TryGetValue(coord, out edit);
        }

        /// <summary>
        /// New entries go into both the list and the lookup; the list order is the order Pack
        /// writes chunks in.
        /// </summary>
        public ChunkEdit GetOrCreate(Vector2Int coord)
        {
            if (_map.TryGetValue(coord, out var edit))
                return edit;
            edit = new ChunkEdit { coord = coord };
            _chunks.Add(edit);
            _map[coord] = edit;
            return edit;
        }

        /// <summary>
        /// Returns resolution squared floats, e.g. a resolution of 33 gives 1089. An existing
        /// buffer of another length is replaced with a zeroed one, dropping its old deltas.
        /// </summary>
        public float[] GetOrCreateHeight(Vector2Int coord)
        {
            var edit = GetOrCreate(coord);
            int count = resolution * resolution;
            if (edit.heightDelta == null || edit.heightDelta.Length != count)
                edit.heightDelta = new float[count];
            return edit.heightDelta;
        }

        // Returns both alphamap layers together. paintLayer starts at NoPaint (not touched), so
        // only the cells actually painted are marked.
        public void GetOrCreatePaint(Vector2Int coord, out byte[] layer, out byte[] weight)
        {
            var edit = GetOrCreate(coord);
            int count = paintResolution * paintResolution;

            // Each buffer is checked on its own, so a wrong-sized weight buffer is reallocated
            // without touching a layer buffer that already fits.
            if (edit.paintLayer == null || edit.paintLayer.Length != count)
            {
                edit.paintLayer = new byte[count];
                for (int i = 0; i < count; i++)
                    edit.paintLayer[i] = NoPaint;
            }
            if (edit.paintWeight == null || edit.paintWeight.Length != count)
                edit.paintWeight = new byte[count];

            layer = edit.paintLayer;
            weight = edit.paintWeight;
        }

        // Wipes every chunk's height buffer but keeps the ChunkEdit entries and any paint data.
        // Returns true if there was anything to clear.
        public bool ClearAllHeight()
        {
            bool any = false;
            foreach (var c in _chunks)
            {
                if (c == null || c.heightDelta == null)
                    continue;
                // Nulling the buffer rather than zeroing it lets Pack drop a chunk once it has no
                // buffers left at all.
                c.heightDelta = null;
                any = true;
            }
            return any;
        }

        public bool ClearAllPaint()
        {
            bool any = false;
            foreach (var c in _chunks)
            {
                if (c == null)
                    continue;
                if (c.paintLayer != null || c.paintWeight != null)
                {
                    c.paintLayer = null;
                    c.paintWeight = null;
                    any = true;
                }
            }
            return any;
        }

        // Returns the compressed payload of all current edits.
        public string ExportPacked()
        {
            // Reuses the serialization hook, which also empties the legacy list, so an export
            // leaves the asset holding only the packed form.
            OnBeforeSerialize();
            return packedData;
        }

        // Installs a compressed payload produced by ExportPacked.
        public void ImportPacked(string packed)
        {
            // Replaces all in-memory edits with the payload's chunks; resolution and
            // paintResolution are left as they are.
            packedData = packed;
            OnAfterDeserialize();
        }

        public void OnBeforeSerialize()
        {
            // Unity calls this before every save, and clearing the legacy list afterwards means a
            // saved asset keeps only the packed form.
            packedData = Pack(_chunks);
            chunks?.Clear();
        }

        public void OnAfterDeserialize()
        {
            // Any packed payload wins over the legacy list; the legacy list is read only when
            // packedData is null or empty. The lookup is emptied with the list, so a payload that
            // fails to unpack leaves no old chunk in either.
            _chunks.Clear();
            _map.Clear();
            if (!string.IsNullOrEmpty(packedData))
                Unpack(packedData, _chunks);
            else if (chunks != null && chunks.Count > 0)
                _chunks.AddRange(chunks); // legacy format, pre-packing

            chunks?.Clear();
            _map.Clear();
            // If two entries share a coordinate, the lookup ends up with the later one while the
            // list keeps both.
            foreach (var c in _chunks)
                if (c != null)
                    _map[c.coord] = c;
        }

        private static string Pack(List<ChunkEdit> source)
        {
            if (source == null)
                return null;
            using (var ms = new MemoryStream())
            {
                // The gzip stream leaves the memory stream open and must be disposed before
                // ToArray, since disposal flushes the final compressed block; the inner using
                // block ends first for that reason.
                using (var gzip = new GZipStream(ms, CompressionLevel.Optimal, true))
                using (var w = new BinaryWriter(gzip))
                {
                    // The count is written before the entries, so live chunks are counted in a
                    // first pass; chunks whose three buffers are all null are skipped in both
                    // passes.
                    int live = 0;
                    for (int i = 0; i < source.Count; i++)
                        if (IsLive(source[i]))
                            live++;

                    w.Write(live);
                    foreach (var c in source)
                    {
                        if (!IsLive(c))
                            continue;
                        // Each record is two ints for the coordinate, then three length-prefixed
                        // arrays; a chunk with only a 4-float height buffer takes 8 + (4 + 16) + 4
                        // + 4 = 36 bytes before compression.
                        w.Write(c.coord.x);
                        w.Write(c.coord.y);
                        WriteFloats(w, c.heightDelta);
                        WriteBytes(w, c.paintLayer);
                        WriteBytes(w, c.paintWeight);
                    }
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        private static void Unpack(string data, List<ChunkEdit> into)
        {
            byte[] raw = Convert.FromBase64String(data);
            using (var ms = new MemoryStream(raw))
            using (var gzip = new GZipStream(ms, CompressionMode.Decompress))
            using (var r = new BinaryReader(gzip))
            {
                // Records are read back in the order Pack wrote them, so the field order here must
                // match Pack and the write helpers.
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var c = new ChunkEdit { coord = new Vector2Int(r.ReadInt32(), r.ReadInt32()) };
                    c.heightDelta = ReadFloats(r);
                    c.paintLayer = ReadBytes(r);
                    c.paintWeight = ReadBytes(r);
                    into.Add(c);
                }
            }
        }

        private static bool IsLive(ChunkEdit c)
        {
            return c != null && (c.heightDelta != null || c.paintLayer != null || c.paintWeight != null);
        }

        /// <summary>
        /// A null array is written as length zero, and floats are copied as raw bytes in the
        /// machine's byte order, four per value.
        /// </summary>
        private static void WriteFloats(BinaryWriter w, float[] a)
        {
            if (a == null)
            {
                w.Write(0);
                return;
            }
            w.Write(a.Length);
            var bytes = new byte[a.Length * 4];
            Buffer.BlockCopy(a, 0, bytes, 0, bytes.Length);
            w.Write(bytes);
        }

        private static float[] ReadFloats(BinaryReader r)
        {
            int count = r.ReadInt32();
            // A zero length reads back as null, so an empty array and a missing one come back the
            // same.
            if (count == 0)
                return null;
            byte[] bytes = r.ReadBytes(count * 4);
            var a = new float[count];
            Buffer.BlockCopy(bytes, 0, a, 0, bytes.Length);
            return a;
        }

        private static void WriteBytes(BinaryWriter w, byte[] a)
        {
            if (a == null)
            {
                w.Write(0);
                return;
            }
            w.Write(a.Length);
            w.Write(a);
        }

        private static byte[] ReadBytes(BinaryReader r)
        {
            int count = r.ReadInt32();
            return count == 0 ? null : r.ReadBytes(count);
        }

        [Serializable]
        public class ChunkEdit
        {
            /// <summary>
            /// Key for the lookup; stored in the payload as two ints.
            /// </summary>
            public Vector2Int coord;

            // resolution^2 height values. Null if only paint was edited over this chunk.
            public float[] heightDelta;

            // paintResolution^2 cells. Keyed to splat layer index; NoPaint means this cell was
            // never painted.
            public byte[] paintLayer;
            /// <summary>
            /// Sized like paintLayer with one weight per cell, and allocated starting at zero.
            /// </summary>
            public byte[] paintWeight;
        }
    }
}
