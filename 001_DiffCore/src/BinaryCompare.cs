/*
 * Compares two files byte for byte, reading both in blocks into the caller's buffers.
 */
using System;
using System.IO;

namespace DiffCore;

public static class BinaryCompare
{
    /// <summary>
    /// False when either file is missing or the sizes differ.
    /// </summary>
    public static bool FilesEqual(string leftPath, string rightPath)
    {
        var left = new FileInfo(leftPath);
        var right = new FileInfo(rightPath);
        if (!left.Exists || !right.Exists || left.Length != right.Length)
            return false;
        return ExistingFilesEqual(leftPath, rightPath, new byte[64 * 1024], new byte[64 * 1024]);
    }

    /// <summary>
    /// Both buffers must be of the same length.
    /// </summary>
    public static bool ExistingFilesEqual(string leftPath, string rightPath, byte[] bufA, byte[] bufB)
    {
        using var fsLeft = new FileStream(leftPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var fsRight = new FileStream(rightPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        for (;;)
        {
            int readLeft = fsLeft.ReadAtLeast(bufA, bufA.Length, throwOnEndOfStream: false);
            int readRight = fsRight.ReadAtLeast(bufB, bufB.Length, throwOnEndOfStream: false);
            if (readLeft != readRight)
                return false;
            if (readLeft == 0)
                return true;
            if (!bufA.AsSpan(0, readLeft).SequenceEqual(bufB.AsSpan(0, readRight)))
                return false;
        }
    }
}
