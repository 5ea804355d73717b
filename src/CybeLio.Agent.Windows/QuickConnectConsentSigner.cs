/*
 * Signs a user's approve or reject answer to a consent challenge with an RSA key that must already
 * exist in the Windows CNG software key store, and returns the identifiers with a Base64
 * signature. The inputs are checked first, then the nonce is decoded and hashed and a
 * pipe-separated canonical string is built. That string is signed with SHA-256 and PSS padding.
 * The installation and tenant identifiers are returned but are not part of the signed text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class QuickConnectConsentSigner
{
    public static SignedDecision SignExplicitDecision(string stateName, Guid challengeId, Guid requestId, Guid deviceId, Guid installationId, Guid tenantId, string nonceBase64, bool userApproved)
    {
        if (challengeId == Guid.Empty || requestId == Guid.Empty || deviceId == Guid.Empty || installationId == Guid.Empty || tenantId == Guid.Empty) throw new ArgumentException("Identificadores de consentimiento inválidos.");
        if (string.IsNullOrWhiteSpace(stateName)) throw new ArgumentException("Nombre de identidad CNG requerido.", nameof(stateName));
        byte[] nonce;
        try { nonce = Convert.FromBase64String(nonceBase64); } catch (FormatException ex) { throw new ArgumentException("Nonce Base64 inválido.", nameof(nonceBase64), ex); }
        // A valid nonce is exactly 32 raw bytes, which is a 44-character Base64 string with one
        // padding character.
        if (nonce.Length != 32) throw new ArgumentException("Nonce debe contener 32 bytes.", nameof(nonceBase64));
        string decision = userApproved ? "Approve" : "Reject";
        // Convert.ToHexString yields uppercase hex, so the hash part is always 64 characters.
        string nonceHash = Convert.ToHexString(SHA256.HashData(nonce));
        // The "N" format writes each Guid as 32 hex digits without hyphens, so the fields never
        // contain the pipe separator.
        string canonical = $"CybeLio-C9-C2|{challengeId:N}|{requestId:N}|{deviceId:N}|{decision}|{nonceHash}";
        byte[] message = Encoding.UTF8.GetBytes(canonical);
        byte[] signature = SignExistingCngKey(stateName, message);
        CryptographicOperations.ZeroMemory(message);
        CryptographicOperations.ZeroMemory(nonce);
        return new SignedDecision(challengeId, requestId, deviceId, installationId, tenantId, decision, Convert.ToBase64String(signature));
    }

    private static byte[] SignExistingCngKey(string stateName, byte[] message)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows CNG requerido.");
        // Trimming and upper-casing make " pc01 " and "PC01" resolve to the same key name.
        byte[] identityHash = SHA256.HashData(Encoding.UTF8.GetBytes(stateName.Trim().ToUpperInvariant()));
        // Only the first 12 hash bytes are used, giving a 24-character hex suffix.
        string keyName = "CybeLio.Agent.Identity." + Convert.ToHexString(identityHash.AsSpan(0, 12));
        CngProvider provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
        // Checking first makes a missing key fail here rather than letting an open or create path
        // produce a new identity.
        if (!CngKey.Exists(keyName, provider, CngKeyOpenOptions.None)) throw new InvalidOperationException("La clave CNG de la identidad actual no existe. No se creará otra.");
        using CngKey key = CngKey.Open(keyName, provider, CngKeyOpenOptions.None);
        using RSACng rsa = new(key);
        return rsa.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    }

    internal sealed record SignedDecision(Guid ChallengeId, Guid RequestId, Guid DeviceId, Guid InstallationId, Guid TenantId, string Decision, string SignatureBase64);
}
