/*
 * Computes and checks the hex SHA-256 strings used as file fingerprints. Convert.ToHexString
 * returns uppercase.
 */
namespace DaltaLor.Core;

public static class StationFileFingerprint
{
    public static string ComputeSha256(string filePath)
    {
        using FileStream stream = File.OpenRead(filePath);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Exactly 64 hex digits in either case pass. Null fails.
    /// </summary>
    public static bool IsValidSha256(string? value)
    {
        return value is { Length: 64 }
            && value.All(character => character is
                >= '0' and <= '9'
                or >= 'a' and <= 'f'
                or >= 'A' and <= 'F');
    }
}
