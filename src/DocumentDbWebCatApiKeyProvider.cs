using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

using static System.Security.Cryptography.MD5;
using HashAlgorithm = System.Security.Cryptography.HashAlgorithm;

/// <summary>
/// Derives the key from the stored licence instead of from settings. It returns null when no
/// licence is resolved.
/// </summary>
class DocumentDbWebCatApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseResolver _licenseResolver;
    private readonly DocumentVersionTokenProvider _versionTokenProvider;
    private readonly HashAlgorithm _md5 = Create();

    public DocumentDbWebCatApiKeyProvider(IServiceProvider serviceProvider)
    {
        _licenseResolver = serviceProvider.GetRequiredService<LicenseResolver>();
        _versionTokenProvider = serviceProvider.GetRequiredService<DocumentVersionTokenProvider>();
    }

    public async Task<string?> GetApiKeyAsync()
    {
        var license = _licenseResolver.GetLicense();
        if (license == null)
        {
            return null;
        }

        // Non-Fixed plans get a Base64 MD5 digest of the licence key. Fixed plans use the document
        // version token instead.
        if (license.Settings.Plan != LicensePlan.Fixed)
        {
            // The MD5 instance is shared per provider and is not locked here.
            return Convert.ToBase64String(_md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes((license.Settings.LicenseKey))));
        }

        var token = await _versionTokenProvider.GetVersionTokenAsync();
        return token;
    }
}
