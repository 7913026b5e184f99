namespace BelteRia.Licensing.Protocol;

/// <summary>
/// The root public key a client trusts and the manager URL it talks to.
/// </summary>
public sealed class LicensingEnvironment
{
    public const string BelteRiaProduct = "belteria";

    /// <summary>The only key type this contract defines, so the only length ever legitimate.</summary>
    public const int PublicKeyLength = 32;

    private LicensingEnvironment(
        string name,
        string product,
        string rootKeyId,
        ReadOnlyMemory<byte> rootPublicKey,
        Uri managerBaseUrl)
    {
        Name = name;
        Product = product;
        RootKeyId = rootKeyId;
        RootPublicKey = rootPublicKey;
        ManagerBaseUrl = managerBaseUrl;
    }

    /// <summary>Human label, e.g. "test" or "production".</summary>
    public string Name { get; }

    /// <summary>Expected to equal <see cref="BelteRiaProduct"/> in both environments.</summary>
    public string Product { get; }

    /// <summary>Diagnostic only; authority comes from the pinned key bytes, never this id.</summary>
    public string RootKeyId { get; }

    /// <summary>Exactly 32 bytes once constructed.</summary>
    public ReadOnlyMemory<byte> RootPublicKey { get; }

    /// <summary>An origin: scheme + host [+ port]; no path, query, or fragment.</summary>
    public Uri ManagerBaseUrl { get; }

    /// <summary>
    /// Validating constructor. The key is decoded strictly and rejected unless
    /// it is exactly 32 bytes, and the base URL must be a bare https origin.
    /// </summary>
    public static bool TryCreate(
        string? name,
        string? product,
        string? rootKeyId,
        string? rootPublicKeyBase64Url,
        string? managerBaseUrl,
        out LicensingEnvironment? environment,
        out string? error)
    {
        environment = null;

        // The first missing or blank field stops the check, and its name is put in the error.
        if (!Required(name, nameof(name), out error)
            || !Required(product, nameof(product), out error)
            || !Required(rootKeyId, "root_key_id", out error))
        {
            return false;
        }

        // The key must decode to exactly 32 bytes; any other length or a non-canonical encoding is
        // refused here.
        if (!StrictBase64Url.TryDecode(rootPublicKeyBase64Url, PublicKeyLength, out byte[] keyBytes, out string? keyError))
        {
            error = $"root_public_key is not a valid Ed25519 public key: {keyError}";
            return false;
        }

        if (!TryParseOrigin(managerBaseUrl, out var origin, out error))
            return false;

        // The null-forgiving operators rely on the successful checks above.
        environment = new LicensingEnvironment(name!, product!, rootKeyId!, keyBytes, origin!);
        error = null;
        return true;
    }

    /// <summary>
    /// Human diagnostic form naming environment, host and key id.
    /// Diagnostic only — never used for any comparison.
    /// </summary>
    public override string ToString() => $"{Name} ({ManagerBaseUrl.Host}, root key {RootKeyId})";

    /// <summary>
    /// Validates the baked-in constants eagerly at type initialization. A
    /// corrupted literal throws here with the environment name and the
    /// validator's reason.
    /// </summary>
    private static LicensingEnvironment Create(
        string name,
        string product,
        string rootKeyId,
        string rootPublicKeyBase64Url,
        string managerBaseUrl)
    {
        // Both environment properties are built through this method, so a bad literal throws
        // during type initialization.
        if (!TryCreate(name, product, rootKeyId, rootPublicKeyBase64Url, managerBaseUrl, out var environment, out string? error))
            throw new InvalidOperationException($"The {name} licensing environment compiled into this build is invalid: {error}");

        return environment!;
    }

    private static bool Required(string? value, string field, out string? error)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            error = $"{field} is missing or blank.";
            return false;
        }

        // Control characters are refused in every required field, including the URL, before it is
        // parsed.
        if (value.Any(char.IsControl))
        {
            error = $"{field} contains a control character.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Scheme must be <c>https</c>; path, query and fragment empty; no
    /// userinfo; no trailing slash (checked first).
    /// </summary>
    private static bool TryParseOrigin(string? value, out Uri? origin, out string? error)
    {
        origin = null;

        if (!Required(value, "manager_base_url", out error))
            return false;

        // The slash is checked on the raw text because Uri reports an AbsolutePath of "/" both
        // with and without a trailing slash.
        if (value!.EndsWith('/'))
        {
            error = "manager_base_url ends with a slash; the contract requires an origin without one.";
            return false;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var parsed))
        {
            error = "manager_base_url is not an absolute URL.";
            return false;
        }

        if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            error = $"manager_base_url uses scheme '{parsed.Scheme}'; the contract requires HTTPS.";
            return false;
        }

        // An AbsolutePath of "/" means no path was given, since the trailing slash was already
        // refused.
        if (parsed.AbsolutePath != "/" || parsed.Query.Length > 0 || parsed.Fragment.Length > 0)
        {
            error = "manager_base_url must be an origin only, with no path, query or fragment.";
            return false;
        }

        if (parsed.UserInfo.Length > 0)
        {
            error = "manager_base_url must not carry credentials.";
            return false;
        }

        origin = parsed;
        error = null;
        return true;
    }

    /// <summary>
    /// Test environment. Public values only.
    /// </summary>
    public static LicensingEnvironment Test { get; } = Create(
        name: "test",
        product: BelteRiaProduct,
        rootKeyId: "qualavo-root-test-2026-08",
        rootPublicKeyBase64Url: "gCROi7FJZdq2JCP7I1RM_C0B164tfB6xiEHa9ja9zSc",
        managerBaseUrl: "https://lic.vendor.example");

    /// <summary>
    /// Production environment. Public values only.
    /// </summary>
    public static LicensingEnvironment Production { get; } = Create(
        name: "production",
        product: BelteRiaProduct,
        rootKeyId: "qualavo-root-2026-09-02",
        rootPublicKeyBase64Url: "GoF5osCDS34Yf8vb0wAKFBhzP4k_xB2QeyasrCvxAoA",
        managerBaseUrl: "https://lic.vendor.example");
}
