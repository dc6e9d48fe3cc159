/*
 * Makes a new app id and key pair: the id is a fresh GUID string and the key is 32 random bytes in
 * base64.
 */
using System;
using System.Security.Cryptography;

namespace uSync.Publisher.Security;
internal class PublishAuthGen
{
    public static (string, string) GenerateAppKeyPair()
    {
        using var rng = RandomNumberGenerator.Create();

        var key = Guid.NewGuid();
        var secret = new byte[32];
        rng.GetBytes(secret);

        var secretBase64 = Convert.ToBase64String(secret);
        return (key.ToString(), secretBase64);
    }
}
