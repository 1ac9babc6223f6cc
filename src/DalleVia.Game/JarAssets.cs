/*
 * Serves resource bytes from a zip archive opened once at construction: ReadResource copies an
 * entry into memory and caches it by name, and the image helpers decode those cached bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using DalleVia.Core;

namespace DalleVia.Game
{
    /// Reads every bundled resource straight out of the JAR archive, caching each
    /// one after its first read.
    internal sealed class JarAssets : IAssets, IDisposable
    {
        private readonly ZipArchive _zip;
        private readonly Dictionary<string, byte[]> _cache = new();

        public JarAssets(string jarPath) { _zip = ZipFile.OpenRead(jarPath); }

        public byte[] ReadResource(string name)
        {
            // A repeated name returns the same array instance, so a caller that writes into it
            // changes what later callers get.
            if (_cache.TryGetValue(name, out var b)) return b;
            var entry = _zip.GetEntry(name) ?? throw new FileNotFoundException($"'{name}' not found in the JAR");
            // The entry stream is drained into a MemoryStream so the whole resource becomes one
            // byte array.
            using var s = entry.Open(); using var ms = new MemoryStream();
            s.CopyTo(ms); _cache[name] = b = ms.ToArray(); return b;
        }

        /// <summary>
        /// Asks the archive directly rather than the cache, so nothing is read or decompressed.
        /// </summary>
        public bool Exists(string name) => _zip.GetEntry(name) != null;
        public (int Width, int Height) ImageSize(string name) => ImageDecode.Size(ReadResource(name));
        public Bitmap LoadBitmap(string name) => ImageDecode.Load(ReadResource(name));
        public void Dispose() => _zip.Dispose();
    }
}
