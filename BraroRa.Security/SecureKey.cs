using System.Security.Cryptography;

namespace BraroRa.Security;

/// <summary>
/// Owns a key's bytes while unlocked. <see cref="Bytes"/> must only be read while <see cref="Dispose"/>
/// has not been called; <see cref="Dispose"/> zeroes the memory.
/// </summary>
public sealed class SecureKey : IDisposable
{
    private readonly byte[] _bytes;
    private bool _disposed;

    /// <summary>
    /// Pinned so the GC never moves the array and leaves unzeroed copies of the key behind.
    /// </summary>
    private SecureKey(int length) => _bytes = GC.AllocateArray<byte>(length, pinned: true);

    public ReadOnlySpan<byte> Bytes
    {
        get
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(SecureKey));
            }

            // Returns a view of the owned array; callers must not keep it past Dispose.
            return _bytes;
        }
    }

    public int Length => _bytes.Length;

    public static SecureKey Random(int length)
    {
        var key = new SecureKey(length);
        RandomNumberGenerator.Fill(key._bytes);
        return key;
    }

    public static SecureKey CopyFrom(ReadOnlySpan<byte> source)
    {
        var key = new SecureKey(source.Length);
        source.CopyTo(key._bytes);
        return key;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Zeroed before marking disposed; a second Dispose does nothing.
        CryptographicOperations.ZeroMemory(_bytes);
        _disposed = true;
    }
}
