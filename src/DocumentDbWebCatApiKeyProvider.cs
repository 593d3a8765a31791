/*
 * Supplies the WebCat API key from the server's license. With no license it returns null. On any
 * plan other than Fixed it returns a hash of the license key. On the Fixed plan it returns the
 * date-based token from DocumentVersionTokenProvider.
 */
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

using static System.Security.Cryptography.MD5;

class DocumentDbWebCatApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseResolver _licenseResolver;
    private readonly DocumentVersionTokenProvider _versionTokenProvider;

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

        if (license.Settings.Plan != LicensePlan.Fixed)
        {
            // MD5 of the UTF-8 key bytes is 16 bytes, so this always gives a 24-character Base64
            // string.
            return Convert.ToBase64String(HashData(System.Text.Encoding.UTF8.GetBytes((license.Settings.LicenseKey))));
        }

        var token = await _versionTokenProvider.GetVersionTokenAsync();
        return token;
    }
}
