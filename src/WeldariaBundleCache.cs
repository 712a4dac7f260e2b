/*
 * Loads an AssetBundle from an embedded stream through a disk cache named after the packed
 * bundle's SHA-256. Load runs as a Unity coroutine and first tries an existing cache file. On a
 * miss it copies the stream into a uniquely named staging file while hashing it, checks the hash
 * against PackedSHA256, recompresses the file to LZ4 into a second staging file, moves that into
 * place and loads it. Any failed step records a message in Warning and falls back to loading
 * straight from the stream, and the outcome flags tell which path produced Bundle. The output
 * stream and hash object are shared fields that OpenOutput opens and CloseOutput releases.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
namespace ZenreVex
{
    public sealed class WeldariaBundleCache
    {
        /// <summary>
        /// Lowercase hex SHA-256 that the packed stream must hash to. It also forms the cache file
        /// name, so a stream with a different expected hash uses a different cache file.
        /// </summary>
        public const string PackedSHA256 =
            "7ed7f5ad4557b70f83f8a24a742d074f1392756ce324357fd47fb02c939a54bb";
        /// <summary>
        /// Passed to every load and recompress call below, and Unity checks the bundle against it.
        /// A load whose CRC does not match gives no assetBundle.
        /// </summary>
        public const uint ContentCRC = 2421796570u;
        private string packedPath;
        private string pendingPath;
        /// <summary>
        /// The staging stream and the hash exist only between OpenOutput and CloseOutput. Copy
        /// feeds both, FinishOutput reads the final hash, and CloseOutput disposes both and nulls
        /// them.
        /// </summary>
        private FileStream output;
        private SHA256 digest;
        public AssetBundle Bundle { get; private set; }
        public bool CacheHit { get; private set; }
        public bool Rebuilt { get; private set; }
        public bool UsedFallback { get; private set; }
        public string Warning { get; private set; }
        public string CachePath { get; private set; }

        /// <summary>
        /// Creates the cache directory and builds the three paths. CachePath stays the same across
        /// runs, while the two staging names change on every call. Any exception, such as an
        /// unwritable directory, returns false with Warning set, which sends Load straight to the
        /// direct fallback.
        /// </summary>
        private bool Prepare(string directory)
        {
            try
            {
                Directory.CreateDirectory(directory);
                CachePath = Path.Combine(
                    directory,
                    PackedSHA256 + ".bundle");
                // A fresh GUID in the staging names keeps two loads into one directory from
                // colliding. OpenOutput opens the packed file with CreateNew and would throw on an
                // existing name.
                string nonce = Guid.NewGuid().ToString("N");
                packedPath = Path.Combine(
                    directory,
                    PackedSHA256 + "." +
                    nonce + ".packed");
                pendingPath = Path.Combine(
                    directory,
                    PackedSHA256 + "." +
                    nonce + ".pending");
                return true;
            }
            catch (Exception ex)
            {
                Warning = "Model cache unavailable: " + ex.Message;
                return false;
            }
        }

        private bool OpenOutput(Stream source)
        {
            try
            {
                // Rewinds so that the hash covers the whole stream. A stream that cannot seek
                // throws here and ends staging.
                source.Position = 0;
                output = new FileStream(
                    packedPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None);
                digest = SHA256.Create();
                return true;
            }
            catch (Exception ex)
            {
                Warning = "Model cache staging failed: " + ex.Message;
                CloseOutput();
                return false;
            }
        }

        /// <summary>
        /// Reads one chunk and writes it both to the staging file and into the running hash.
        /// Returns the byte count, 0 at the end of the stream, or -1 after an exception, which Load
        /// treats as a failed stage.
        /// </summary>
        private int Copy(Stream source, byte[] buffer)
        {
            try
            {
                int count = source.Read(buffer, 0, buffer.Length);
                if (count > 0)
                {
                    output.Write(buffer, 0, count);
                    digest.TransformBlock(buffer, 0, count, buffer, 0);
                }
                return count;
            }
            catch (Exception ex)
            {
                Warning = "Model cache write failed: " + ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// The empty final block completes the hash over everything Copy fed in. The finally closes
        /// the staging file on every path, which flushes it before Recompress opens the same path.
        /// </summary>
        private bool FinishOutput()
        {
            try
            {
                digest.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // BitConverter gives uppercase byte pairs joined by dashes, so the dashes are
                // stripped and the text lowercased to match the constant.
                if (BitConverter.ToString(digest.Hash).Replace("-", "").
                        ToLowerInvariant() != PackedSHA256)
                {
                    Warning = "Embedded model checksum differs; loading directly.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Warning = "Model checksum verification failed: " + ex.Message;
                return false;
            }
            finally { CloseOutput(); }
        }

        private void CloseOutput()
        {
            output?.Dispose();
            output = null;
            digest?.Dispose();
            digest = null;
        }
        private void RemoveOwnedTemporaryFiles()
        {
            // Closes the stream first so the staging file can be deleted. After a successful
            // Commit the pending file has already been moved and no longer exists. Delete errors
            // are swallowed because this runs inside Load's finally.
            CloseOutput();
            foreach (string file in new[] { packedPath, pendingPath })
            {
                if (string.IsNullOrEmpty(file)) continue;
                try { if (File.Exists(file)) File.Delete(file); }
                catch (Exception) { }
            }
        }

        private bool Commit()
        {
            try
            {
                // The old cache file is removed first because File.Move throws when the
                // destination exists. If the move then fails, no cache file is left and the next
                // Load rebuilds it.
                if (File.Exists(CachePath)) File.Delete(CachePath);
                File.Move(pendingPath, CachePath);
                return true;
            }
            catch (Exception ex)
            {
                Warning = "Model cache commit failed: " + ex.Message;
                return false;
            }
        }

        private AssetBundleCreateRequest LoadFile()
        {
            try
            {
                return AssetBundle.LoadFromFileAsync(CachePath, ContentCRC);
            }
            catch (Exception ex)
            {
                Warning = "Model cache load failed: " + ex.Message;
                return null;
            }
        }

        private AssetBundleRecompressOperation Recompress()
        {
            try
            {
                // Writes an LZ4 runtime-compressed copy of the verified packed file to the pending
                // path. The operation is asynchronous and Load yields on it.
                return AssetBundle.RecompressAssetBundleAsync(
                    packedPath,
                    pendingPath,
                    BuildCompression.LZ4Runtime,
                    ContentCRC);
            }
            catch (Exception ex)
            {
                Warning = "Model cache conversion failed: " + ex.Message;
                return null;
            }
        }

        private AssetBundleCreateRequest LoadDirect(Stream source)
        {
            try
            {
                // Rewinds because staging may already have read the stream to its end.
                source.Position = 0;
                return AssetBundle.LoadFromStreamAsync(source, ContentCRC);
            }
            catch (Exception ex)
            {
                Warning = "Direct model load failed: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// CacheHit is set when an existing cache file loads, Rebuilt when a freshly converted file
        /// loads, and UsedFallback when the stream is loaded directly; on the fallback Bundle stays
        /// null if that load fails as well. Needs a seekable stream and a coroutine runner that
        /// waits on the yielded operations.
        /// </summary>
        public IEnumerator Load(Stream source, string directory)
        {
            if (source == null)
            {
                Warning = "Missing embedded models.";
                yield break;
            }
            // Everything after the null check sits in a try/finally. This removes the staging
            // files on every path, including the early breaks after a successful load.
            try
            {
            if (Prepare(directory))
            {
                if (File.Exists(CachePath))
                {
                    AssetBundleCreateRequest cached = LoadFile();
                    if (cached != null)
                    {
                        yield return cached;
                        // A cache file that fails the CRC check or cannot be read gives a null
                        // bundle. Control then falls through to a rebuild, and Commit replaces
                        // that file.
                        if (cached.assetBundle)
                        {
                            Bundle = cached.assetBundle;
                            CacheHit = true;
                            yield break;
                        }
                    }
                }

                bool staged = OpenOutput(source);
                if (staged)
                {
                    // The 2 MiB buffer and one yield per chunk spread the copy over frames. A 5
                    // MiB stream takes at least three frames.
                    byte[] chunk = new byte[2 * 1024 * 1024];
                    while (true)
                    {
                        int count = Copy(source, chunk);
                        if (count < 0)
                        {
                            staged = false;
                            break;
                        }
                        if (count == 0)
                            break;
                        yield return null;
                    }
                    if (staged) staged = FinishOutput();
                    else CloseOutput();
                }
                if (staged)
                {
                    AssetBundleRecompressOperation recompress = Recompress();
                    if (recompress != null)
                    {
                        yield return recompress;
                        // If conversion succeeds but Commit fails, the Warning set by Commit is
                        // kept. If the committed file then loads without a bundle, control also
                        // reaches the direct load, and the file stays on disk for the next run.
                        if (recompress.success && Commit())
                        {
                            AssetBundleCreateRequest converted = LoadFile();
                            if (converted != null)
                            {
                                yield return converted;
                                if (converted.assetBundle)
                                {
                                    Bundle = converted.assetBundle;
                                    Rebuilt = true;
                                    yield break;
                                }
                            }
                        }
                        else if (!recompress.success) Warning = "Model cache conversion did not complete: " +
                                       recompress.humanReadableResult;
                    }
                }
            }

            // Reached after any failure above, including a failed Prepare, a hash mismatch or a
            // failed conversion.
            UsedFallback = true;
            AssetBundleCreateRequest direct = LoadDirect(source);
            if (direct != null)
            {
                yield return direct;
                Bundle = direct.assetBundle;
            }
            }
            finally { RemoveOwnedTemporaryFiles(); }
        }
    }
}
