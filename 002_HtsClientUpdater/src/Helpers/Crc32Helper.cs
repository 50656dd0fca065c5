/*
 * Streams a file through CRC-32 and returns the checksum as an uppercase hex string.
 */
using System;
using System.IO;
using System.IO.Hashing;

namespace HtsClientUpdater.Helpers;

public static class Crc32Helper
{
    public static string ComputeFile(string filePath)
    {
        var crc = new Crc32();
        using var stream = File.OpenRead(filePath);
        crc.Append(stream);
        return Convert.ToHexString(crc.GetCurrentHash());
    }
}
