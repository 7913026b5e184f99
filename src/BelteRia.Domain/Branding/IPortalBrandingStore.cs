namespace BelteRia.Domain.Branding;

/// <summary>
/// Where the portal's branding lives, on the one storage surface the Control Node already
/// owns: the encrypted SQLite document store.
///
/// <para>Everything is stored as whole records — the colours, the texts, and each asset's
/// picture carried together with its name and media type — so no part of the portal can ever
/// be seen half-saved or carry the wrong media type to the browser.</para>
///
/// <para>Reading takes the cancellation token through every step, matching the other stores in
/// this solution.</para>
/// </summary>
public interface IPortalBrandingStore
{
    /// <summary>
    /// Returns the whole branding record: colours, texts and asset descriptions read together, so
    /// none of them is ever seen half-saved.
    /// </summary>
    Task<PortalBranding> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The three colours are saved together, so the portal never shows a mix of old and new
    /// colours.
    /// </summary>
    Task SaveColorsAsync(
        BrandingColor primary,
        BrandingColor accent,
        BrandingColor background,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default text is sent as an empty string, and an empty field on upload keeps what is
    /// stored — so saving the form back unchanged never silently discards a hand-edited value.
    /// </summary>
    Task SaveTextsAsync(PortalTexts texts, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces one asset's picture, name and media type together. The caller has already
    /// checked the type and the size; the store does not weigh in on what is in the image.
    /// </summary>
    Task SaveAssetAsync(
        BrandingAsset asset,
        ReadOnlyMemory<byte> content,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears one kind only; afterwards ReadAssetAsync returns null for it, and the other kinds
    /// keep their pictures.
    /// </summary>
    Task ClearAssetAsync(BrandingAssetKind kind, CancellationToken cancellationToken = default);

    /// <summary>The raw picture for a kind, or null when nothing is stored.</summary>
    Task<byte[]?> ReadAssetAsync(BrandingAssetKind kind, CancellationToken cancellationToken = default);

    /// <summary>Back to the built-in look: default colours, default texts, no pictures.</summary>
    Task ResetAsync(CancellationToken cancellationToken = default);
}
