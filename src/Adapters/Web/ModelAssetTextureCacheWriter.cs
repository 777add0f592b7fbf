/*
 * Stores texture bytes as files in a per-asset folder under the user's application data. TryCreate
 * resolves and creates the folder. Each TryWrite names a file from a sanitized type token, the
 * asset id and a per-type counter. It reuses a path when this writer already stored the same type
 * and SHA-256 content, or when the file on disk holds identical bytes. Both dictionaries live only
 * in the instance, so a new writer counts from one again and overwrites same-named files that
 * differ. Each path is checked with PathGuard against its root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RhinoBanana.Adapters.Web;

internal sealed class ModelAssetTextureCacheWriter
{
    private const string AppRootFolderName = "RhinoBanana";
    private const string AssetsFolderName = "Assets";
    private const string ModelMaterialTexturesFolderName = "ModelAssetTextures";

    private readonly string _assetId;
    private readonly string _assetRoot;
    /// <summary>
    /// Last counter used per type token. It is stored only after a successful write or match, so
    /// after a failure the same number is tried again.
    /// </summary>
    private readonly Dictionary<string, int> _typeCounters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps type plus content hash to the final path. Identical bytes given again under the same
    /// type return the first file without touching the disk.
    /// </summary>
    private readonly Dictionary<string, string> _contentKeyToPath = new(StringComparer.OrdinalIgnoreCase);

    private ModelAssetTextureCacheWriter(string assetId, string assetRoot)
    {
        _assetId = assetId;
        _assetRoot = assetRoot;
    }

    /// <summary>
    /// The only way to build a writer; on success the folder exists.
    /// </summary>
    internal static bool TryCreate(string assetId, out ModelAssetTextureCacheWriter writer, out string error)
    {
        writer = null;
        error = null;

        var normalizedAssetId = (assetId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedAssetId))
        {
            error = "Asset id is missing for texture cache setup.";
            return false;
        }

        if (!TryResolveAssetTextureRoot(normalizedAssetId, out var assetRoot, out error))
            return false;

        try
        {
            Directory.CreateDirectory(assetRoot);
        }
        catch (Exception ex)
        {
            error = "Unable to create texture cache folder: " + ex.Message;
            return false;
        }

        writer = new ModelAssetTextureCacheWriter(normalizedAssetId, assetRoot);
        return true;
    }

    /// <summary>
    /// The extension defaults to .png. Example: the first "Base Color" texture for asset "chair"
    /// becomes base_color_chair.png. A second one with different bytes becomes
    /// base_color_chair_02.png.
    /// </summary>
    internal bool TryWrite(string typeToken, byte[] bytes, string preferredExtension, out string fullPath, out string error)
    {
        var timer = ModelAssetInsertionLog.StartTimer();
        fullPath = null;
        error = null;

        if (bytes == null || bytes.Length == 0)
        {
            error = "Texture bytes are empty.";
            ModelAssetInsertionLog.DebugElapsed(timer, "Texture cache write failed (empty bytes)");
            return false;
        }

        var normalizedType = NormalizeTypeToken(typeToken);
        var extension = NormalizeExtension(preferredExtension);
        // The key includes the type, so the same bytes under two types are written to two files.
        var contentKey = BuildContentKey(normalizedType, bytes);
        if (_contentKeyToPath.TryGetValue(contentKey, out var existingPath))
        {
            fullPath = existingPath;
            ModelAssetInsertionLog.DebugElapsed(timer, "Texture cache reuse (memory) type='" + normalizedType + "'");
            return true;
        }

        if (!_typeCounters.TryGetValue(normalizedType, out var counter))
            counter = 0;

        counter++;
        var fileName = BuildFileName(normalizedType, _assetId, counter, extension);
        string candidatePath;
        try
        {
            candidatePath = Path.GetFullPath(Path.Combine(_assetRoot, fileName));
        }
        catch (Exception ex)
        {
            error = "Unable to resolve texture cache path: " + ex.Message;
            ModelAssetInsertionLog.DebugElapsed(timer, "Texture cache write failed (resolve) type='" + normalizedType + "'");
            return false;
        }

        if (!PathGuard.IsWithinRoot(_assetRoot, candidatePath))
        {
            error = "Texture cache path escaped asset texture root.";
            ModelAssetInsertionLog.DebugElapsed(timer, "Texture cache write failed (path guard) type='" + normalizedType + "'");
            return false;
        }

        // The candidate name has three outcomes: create the file, reuse it when its bytes match,
        // or overwrite it when they differ.
        if (!File.Exists(candidatePath))
        {
            try
            {
                File.WriteAllBytes(candidatePath, bytes);
            }
            catch (Exception ex)
            {
                error = "Unable to write texture cache file: " + ex.Message;
                ModelAssetInsertionLog.DebugElapsed(timer, "Texture cache write failed (create) type='" + normalizedType + "'");
                return false;
            }

            _typeCounters[normalizedType] = counter;
            _contentKeyToPath[contentKey] = candidatePath;
            fullPath = candidatePath;
            ModelAssetInsertionLog.DebugElapsed(timer, "Texture cache write created type='" + normalizedType + "'");
            return true;
        }

        byte[] existingBytes;
        try
        {
            existingBytes = File.ReadAllBytes(candidatePath);
        }
        catch (Exception ex)
        {
            error = "Unable to read existing texture cache file: " + ex.Message;
            ModelAssetInsertionLog.DebugElapsed(timer, "Texture cache write failed (read existing) type='" + normalizedType + "'");
            return false;
        }

        // A matching file on disk, such as one written by an earlier writer, is reused without
        // writing.
        if (ByteArraysEqual(existingBytes, bytes))
        {
            _typeCounters[normalizedType] = counter;
            _contentKeyToPath[contentKey] = candidatePath;
            fullPath = candidatePath;
            ModelAssetInsertionLog.DebugElapsed(timer, "Texture cache reuse (disk match) type='" + normalizedType + "'");
            return true;
        }

        try
        {
            File.WriteAllBytes(candidatePath, bytes);
        }
        catch (Exception ex)
        {
            error = "Unable to overwrite texture cache file: " + ex.Message;
            ModelAssetInsertionLog.DebugElapsed(timer, "Texture cache write failed (overwrite) type='" + normalizedType + "'");
            return false;
        }

        _typeCounters[normalizedType] = counter;
        _contentKeyToPath[contentKey] = candidatePath;
        fullPath = candidatePath;
        ModelAssetInsertionLog.DebugElapsed(timer, "Texture cache overwrite type='" + normalizedType + "'");
        return true;
    }

    private static bool TryResolveAssetTextureRoot(string assetId, out string texturesRoot, out string error)
    {
        texturesRoot = null;
        error = null;

        // The per-user application data folder. Each path below is rebuilt with GetFullPath and
        // checked against its parent before use.
        var applicationDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (string.IsNullOrWhiteSpace(applicationDataRoot))
        {
            error = "Unable to resolve application data folder.";
            return false;
        }

        string appRoot;
        try
        {
            appRoot = Path.GetFullPath(Path.Combine(applicationDataRoot, AppRootFolderName));
        }
        catch (Exception ex)
        {
            error = "Unable to resolve RhinoBanana app root: " + ex.Message;
            return false;
        }

        if (!PathGuard.IsWithinRoot(applicationDataRoot, appRoot))
        {
            error = "RhinoBanana app root is outside application data folder.";
            return false;
        }

        // The asset id is sanitized before it becomes a folder name.
        var assetSegment = NormalizeAssetToken(assetId);
        try
        {
            var root = Path.Combine(appRoot, AssetsFolderName, ModelMaterialTexturesFolderName, assetSegment);
            texturesRoot = Path.GetFullPath(root);
        }
        catch (Exception ex)
        {
            error = "Unable to resolve model texture map root: " + ex.Message;
            return false;
        }

        if (!PathGuard.IsWithinRoot(appRoot, texturesRoot))
        {
            error = "Model texture map root escaped RhinoBanana app root.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The first file has no suffix. Later ones get a suffix of at least two digits, so 2 gives _02
    /// and 123 gives _123.
    /// </summary>
    private static string BuildFileName(string typeToken, string assetId, int index, string extension)
    {
        var baseName = typeToken + "_" + NormalizeAssetToken(assetId);
        if (index <= 1)
            return baseName + extension;
        return string.Format(CultureInfo.InvariantCulture, "{0}_{1:00}{2}", baseName, index, extension);
    }

    /// <summary>
    /// Replaces control characters and / \ : * ? " &lt; &gt; | with underscores, then trims. For
    /// example, "a/b" becomes "a_b". A blank result becomes "asset".
    /// </summary>
    private static string NormalizeAssetToken(string assetId)
    {
        var raw = (assetId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw))
            return "asset";

        var buffer = new StringBuilder(raw.Length);
        for (var i = 0; i < raw.Length; i++)
        {
            var ch = raw[i];
            if (char.IsControl(ch) ||
                ch == '/' || ch == '\\' || ch == ':' || ch == '*' || ch == '?' || ch == '"' || ch == '<' || ch == '>' || ch == '|')
            {
                buffer.Append('_');
                continue;
            }

            buffer.Append(ch);
        }

        var normalized = buffer.ToString().Trim();
        return string.IsNullOrWhiteSpace(normalized) ? "asset" : normalized;
    }

    /// <summary>
    /// Lowercases and keeps only a-z, 0-9 and underscore, replacing other characters with
    /// underscores and trimming underscores from the ends. For example, " Normal-Map " becomes
    /// "normal_map" and "***" becomes "texture".
    /// </summary>
    private static string NormalizeTypeToken(string token)
    {
        var raw = (token ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(raw))
            return "texture";

        var buffer = new StringBuilder(raw.Length);
        for (var i = 0; i < raw.Length; i++)
        {
            var ch = raw[i];
            if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_')
            {
                buffer.Append(ch);
                continue;
            }

            buffer.Append('_');
        }

        var normalized = buffer.ToString().Trim('_');
        return string.IsNullOrWhiteSpace(normalized) ? "texture" : normalized;
    }

    /// <summary>
    /// Adds a leading dot when missing and lowercases, so "JPG" becomes ".jpg". No other characters
    /// are checked.
    /// </summary>
    private static string NormalizeExtension(string extension)
    {
        var text = (extension ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
            return ".png";

        if (!text.StartsWith(".", StringComparison.Ordinal))
            text = "." + text;

        return text.ToLowerInvariant();
    }

    /// <summary>
    /// The SHA-256 hash as lowercase hex, prefixed by the type token and a colon.
    /// </summary>
    private static string BuildContentKey(string typeToken, byte[] bytes)
    {
        using var sha = SHA256.Create();
        var hashBytes = sha.ComputeHash(bytes);
        var hex = BytesToHex(hashBytes);
        return typeToken + ":" + hex;
    }

    /// <summary>
    /// Byte-by-byte comparison that decides between reusing and overwriting an existing file.
    /// </summary>
    private static bool ByteArraysEqual(IReadOnlyList<byte> a, IReadOnlyList<byte> b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a == null || b == null)
            return false;
        if (a.Count != b.Count)
            return false;

        for (var i = 0; i < a.Count; i++)
        {
            if (a[i] != b[i])
                return false;
        }

        return true;
    }

    private static string BytesToHex(IReadOnlyList<byte> bytes)
    {
        if (bytes == null || bytes.Count == 0)
            return string.Empty;

        var builder = new StringBuilder(bytes.Count * 2);
        for (var i = 0; i < bytes.Count; i++)
            builder.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
        return builder.ToString();
    }
}
