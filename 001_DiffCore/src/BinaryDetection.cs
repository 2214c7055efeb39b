/*
 * Tells binary files from text. The content test reads the first bytes: a byte-order mark or a
 * UTF-16 pattern means text, any other zero byte means binary. With useExtensions the extension's
 * classification is asked first, and what the content shows is learned for that extension.
 */
using System;
using System.IO;

namespace DiffCore;

public static class BinaryDetection
{
    const int kBytesToTest = 8000;

    /// <summary>
    /// A file that cannot be read counts as text, so the caller's own load reports the error.
    /// </summary>
    public static bool IsBinary(string filename, bool useExtensions = false)
    {
        uint extensionHash = 0;
        if (useExtensions)
        {
            var known = KnownExtensions.Classify(filename.AsSpan(), out extensionHash);
            if (known != ExtensionClassification.Unknown)
                return known == ExtensionClassification.Binary;
        }

        bool isBinary;
        try
        {
            using var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            byte[] data = new byte[kBytesToTest];
            int dataLength = fs.ReadAtLeast(data, data.Length, throwOnEndOfStream: false);
            isBinary = IsBinaryContent(data, dataLength);
        }
        catch
        {
            return false;
        }

        if (useExtensions)
            KnownExtensions.Learn(extensionHash, isBinary);
        return isBinary;
    }

    private static bool IsBinaryContent(byte[] data, int dataLength)
    {
        if (EncodingsUtils.DetectEncodingFromBom(data, dataLength) != null)
            return false;
        if (Array.IndexOf(data, (byte)0, 0, dataLength) == -1)
            return false;
        return EncodingsUtils.DetectIfEncodingIsUtf16(data, dataLength) == null;
    }
}
