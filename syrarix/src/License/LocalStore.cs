/*
 * Keeps one string per TokenKind in its own file under the local app data folder, encrypted with
 * Windows DPAPI for the current user. Write and Read mirror each other: UTF-8 bytes are protected
 * on the way out and unprotected on the way back. A file therefore decrypts only under the same
 * Windows account.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using syrarix.Data;

namespace syrarix.License;

internal class LocalStore
{
    private static readonly string _ext = ".dat";

    private static string GetFilepathByKind(TokenKind kind)
    {
        // A kind not listed below keeps the empty name, so its path ends in just .dat.
        string filename = "";
        switch (kind)
        {
            case TokenKind.JWT: filename = "jtoken";
                break;
            case TokenKind.APP: filename = "atoken";
                break;
            case TokenKind.CFG: filename = "ctoken";
                break;
            case TokenKind.EULA: filename = "eula";
                break;
            case TokenKind.TIME: filename = "ttoken";
                break;
        }

        return Constants.LocalAppDataPath + @"\" + filename + _ext;
    }

    public static void Write(string data, TokenKind kind)
    {
        var _data = Encoding.UTF8.GetBytes(data);
        var _protected = ProtectedData.Protect(_data, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(GetFilepathByKind(kind), _protected);
    }

    public static string Read(TokenKind kind)
    {
        var path = GetFilepathByKind(kind);
        if (!File.Exists(path))
            return null;

        try
        {
            var stored = File.ReadAllBytes(path);
            var _unprotected = ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(_unprotected);
        }
        catch
        {
            // A corrupted file, or data protected under another account, reads as null, the same
            // as a missing file.
            return null;
        }
    }

    /// <summary>
    /// Content made only of whitespace counts as absent.
    /// </summary>
    public static bool InStore(TokenKind kind)
        => !string.IsNullOrWhiteSpace(Read(kind));

    public static void Clear(TokenKind kind)
    {
        var path = GetFilepathByKind(kind);
        if (File.Exists(path))
            File.Delete(path);
    }
}
