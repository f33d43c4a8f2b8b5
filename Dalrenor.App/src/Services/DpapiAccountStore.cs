using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dalrenor.Core.Account;
using Dalrenor.Core.IO;

namespace Dalrenor.App.Services;

/// <summary>
/// The account vault: the signed-in session, encrypted for this Windows user with DPAPI, one file
/// per auth project. With no project configured there is nothing to load or keep.
/// </summary>
public sealed class DpapiAccountStore : IAccountTokenStore
{
    private readonly DpapiFile<AccountTokenBundle> _file;

    /// <param name="project">The auth project's URL now, or null when none is configured.</param>
    /// <param name="folder">Where the vault files go; null for the app's local data folder.</param>
    public DpapiAccountStore(Func<string?> project, string? folder) => _file = new("account", project, folder);

    public AccountTokenBundle? Load() => _file.Load();
    public void Save(AccountTokenBundle bundle) => _file.Save(bundle);
    public void Clear() => _file.Clear();
}

/// <summary>The pending signup verifier, kept the same way as the account vault.</summary>
public sealed class DpapiSignupVerifierStore(Func<string?> project) : ISignupVerifierStore
{
    private readonly DpapiFile<PendingSignupVerifier> _file = new("signup", project, null);

    public PendingSignupVerifier? Load() => _file.Load();
    public void Save(PendingSignupVerifier verifier) => _file.Save(verifier);
    public void Clear() => _file.Clear();
}

/// <summary>One JSON value in a DPAPI-protected file, keyed and salted by the project's origin.</summary>
internal sealed class DpapiFile<T>(string name, Func<string?> project, string? folder) where T : class
{
    private string? PathFor(out byte[] entropy)
    {
        entropy = [];
        if (AccountStoreKey.Origin(project()) is not { } origin) return null;
        entropy = Encoding.UTF8.GetBytes(origin);
        var key = Convert.ToHexString(SHA256.HashData(entropy))[..16].ToLowerInvariant();
        return Path.Combine(folder ?? UserDataRoots.LocalAppDataRoot, $"{name}-{key}.bin");
    }

    public T? Load()
    {
        if (PathFor(out var entropy) is not { } path || !File.Exists(path)) return null;
        try
        {
            var json = ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<T>(json);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            // Another user's, a damaged or an older file reads as empty; the next save replaces it.
            return null;
        }
    }

    public void Save(T value)
    {
        if (PathFor(out var entropy) is not { } path) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var sealedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(path, sealedBytes);
    }

    public void Clear()
    {
        if (PathFor(out _) is { } path && File.Exists(path)) File.Delete(path);
    }
}
