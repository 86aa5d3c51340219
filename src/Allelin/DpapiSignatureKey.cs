using System.IO;
using System.Security.Cryptography;

namespace Allelin;

/// Keeps the key at a file, which is protected for its reader - under Windows, in DPAPI's
/// CryptProtectData, bound to the signing-in account.
/// Copying the file to another machine or account doesn't carry the key with it: the other
/// account can't unprotect it.
internal sealed class DpapiSignatureKey : ISignatureKeyProvider
{
    // Entropy keeps the ciphertext apart from what other apps protect for this same account.
    private static readonly byte[] Entropy = "com.eldenor.Allelin.signatures"u8.ToArray();
    private readonly string _path;

    public DpapiSignatureKey(string path) => _path = path;

    public byte[] Key()
    {
        var readFailed = false;
        if (File.Exists(_path))
        {
            var sealedBytes = File.ReadAllBytes(_path);
            if (sealedBytes.Any(b => b != 0))
            {
                var key = ProtectedData.Unprotect(sealedBytes, Entropy, DataProtectionScope.CurrentUser);
                if (key.Length != 32)
                    throw new CryptographicException($"{_path} doesn't hold a signature key.");
                return key;
            }
            readFailed = true; // a file of nothing but zeros holds no key
        }

        // Either the first run, or a file that holds no key. Two installs racing this block
        // don't yield two keys: the loser's move over an existing _path fails rather than
        // overwriting the winner's.
        var key2 = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(ProtectedData.Protect(key2, Entropy, DataProtectionScope.CurrentUser));
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, _path, overwrite: readFailed);
        return key2;
    }
}
