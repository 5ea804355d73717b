/*
 * Manages one RSA signing key per state name in the current user's Windows CNG software key store.
 * KeyName derives the stored key name. GetOrCreatePublicKey and PrepareRecoveryKey create the key
 * when it is absent and export its public half as SubjectPublicKeyInfo, while SignChallenge only
 * uses a key that already exists. VerifyLocalChallenge and PrepareRecoveryKey test the pair by
 * signing random bytes and verifying the signature with the exported public key alone.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

/// <summary>Persistent non-exportable agent identity key.</summary>
internal static class AgentIdentityKey
{
    /// <summary>
    /// Trimming and upper-casing first make " agent1" and "AGENT1" share one key. The name is the
    /// prefix plus the first 12 bytes of the SHA-256 hash, written as 24 hex digits.
    /// </summary>
    private static string KeyName(string stateName)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(stateName.Trim().ToUpperInvariant()));
        return "CybeLio.Agent.Identity." + Convert.ToHexString(hash.AsSpan(0, 12));
    }

    public static byte[] SignChallenge(string stateName, byte[] challenge)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Requiere Windows CNG.");
        // Null or any length other than 32 throws before the key store is touched.
        if (challenge is null || challenge.Length != 32) throw new ArgumentException("Reto de 32 bytes requerido.", nameof(challenge));

        string keyName = KeyName(stateName);
        // This overload looks in the current user's store; nothing is created here, so a missing
        // key is an error.
        if (!CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider))
            throw new InvalidOperationException("No existe clave persistente para este agente.");

        using CngKey key = CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider);
        using RSACng rsa = new(key);
        // The signature is RSASSA-PSS over the SHA-256 digest of the challenge. PSS is randomized,
        // so signing the same challenge twice gives different bytes.
        return rsa.SignData(challenge, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    }


    /// <summary>Read-only diagnostic for recovery. Does not create keys, sign challenges
    /// or modify the local DeviceId/PublicKey.</summary>
    public static string InspectKeyContext(string stateName)
    {
        if (!OperatingSystem.IsWindows()) return "Windows CNG no disponible.";
        string keyName = KeyName(stateName);
        CngProvider provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
        bool current = false, machine = false;
        string currentError = "", machineError = "";
        // Each store is probed separately, and a failure is kept as text rather than thrown, so
        // one failing probe does not hide the other's result.
        try { current = CngKey.Exists(keyName, provider, CngKeyOpenOptions.None); }
        catch (Exception ex) { currentError = ex.GetType().Name + ": " + ex.Message; }
        try { machine = CngKey.Exists(keyName, provider, CngKeyOpenOptions.MachineKey); }
        catch (Exception ex) { machineError = ex.GetType().Name + ": " + ex.Message; }
        string identity = WindowsIdentity.GetCurrent().Name;
        return $"Usuario Windows: {identity}\n" +
               $"Nombre de clave: {keyName}\n" +
               $"CNG usuario actual: {(current ? "encontrada" : "no encontrada")} {currentError}\n" +
               $"CNG equipo: {(machine ? "encontrada" : "no encontrada")} {machineError}\n" +
               "Diagnóstico de solo lectura: no crea claves, no cambia DeviceId ni PublicKey.";
    }


    /// <summary>Prepares and verifies a local key without linking it remotely.
    /// Reuses a same-named key from the current user. Refuses to proceed if a
    /// same-named key exists in the machine store.</summary>
    public static string PrepareRecoveryKey(string stateName)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Requiere Windows CNG.");
        string keyName = KeyName(stateName);
        CngProvider provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
        // A same-named machine key stops the method before anything is created, even when a user
        // key also exists.
        if (CngKey.Exists(keyName, provider, CngKeyOpenOptions.MachineKey))
            throw new InvalidOperationException("Existe una clave homónima en el almacén del equipo. Requiere revisión antes de continuar.");

        if (!CngKey.Exists(keyName, provider, CngKeyOpenOptions.None))
        {
            // New keys are 3072-bit RSA, signing-only and not exportable. The using releases only
            // the handle, and the key stays stored under its name.
            CngKeyCreationParameters parameters = new()
            {
                Provider = provider, ExportPolicy = CngExportPolicies.None,
                KeyUsage = CngKeyUsages.Signing, KeyCreationOptions = CngKeyCreationOptions.None
            };
            parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(3072), CngPropertyOptions.None));
            using CngKey generated = CngKey.Create(CngAlgorithm.Rsa, keyName, parameters);
        }

        using CngKey key = CngKey.Open(keyName, provider);
        using RSACng rsa = new(key);
        byte[] spki = rsa.ExportSubjectPublicKeyInfo();
        byte[] challenge = RandomNumberGenerator.GetBytes(32);
        byte[] signature = rsa.SignData(challenge, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        using RSA verifier = RSA.Create();
        verifier.ImportSubjectPublicKeyInfo(spki, out _);
        // A separate RSA built only from the exported SPKI verifies the signature, showing the
        // public key handed out matches the stored private key.
        if (!verifier.VerifyData(challenge, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("La firma de la clave local no se pudo verificar.");
        // The fingerprint is the SHA-256 of the SPKI bytes as 64 hex digits, followed by the full
        // key in Base64.
        return "Clave local verificada. No vinculada todavía al servidor." +
               "\nHuella SHA-256 (SPKI): " + Convert.ToHexString(SHA256.HashData(spki)) +
               "\nClave pública SPKI Base64: " + Convert.ToBase64String(spki) +
               "\nLa clave privada permanece no exportable en Windows CNG.";
    }

    public static bool VerifyLocalChallenge(string stateName)
    {
        byte[] challenge = RandomNumberGenerator.GetBytes(32);
        // SignChallenge throws when no key exists, so the next call only exports the public key
        // and never creates one.
        byte[] signature = SignChallenge(stateName, challenge);
        byte[] spki = Convert.FromBase64String(GetOrCreatePublicKey(stateName));
        using RSA rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(spki, out _);
        return rsa.VerifyData(challenge, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    }

    public static string GetOrCreatePublicKey(string stateName)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Requiere Windows CNG.");
        string keyName = KeyName(stateName);
        // Unlike PrepareRecoveryKey, this path does not check the machine store first. Later calls
        // return the same public key while the stored key is unchanged.
        if (!CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider))
        {
            CngKeyCreationParameters parameters = new()
            {
                Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                ExportPolicy = CngExportPolicies.None,
                KeyUsage = CngKeyUsages.Signing,
                KeyCreationOptions = CngKeyCreationOptions.None
            };
            parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(3072), CngPropertyOptions.None));
            using CngKey generated = CngKey.Create(CngAlgorithm.Rsa, keyName, parameters);
        }

        using CngKey key = CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider);
        using RSACng rsa = new(key);
        return Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
    }
}
