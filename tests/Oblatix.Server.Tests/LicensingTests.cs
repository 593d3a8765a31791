/*
 * Checks the licensing services. Empty keys are accepted and stored, while any other key fails to
 * parse or validate. deployment.json beside the test binaries and the cipher's static key getters
 * are shared by the whole process, so these tests run in one collection without parallel runs and
 * delete the file around each test.
 */
using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.Server.Tests;

[CollectionDefinition(nameof(LicensingTests), DisableParallelization = true)]
[Collection(nameof(LicensingTests))]
public class LicensingTests : IDisposable
{
    // deployment.json and the cipher's keys are shared by the whole process, hence the lone collection.
    private static readonly string DeploymentFile = Path.Combine(AppContext.BaseDirectory, "deployment.json");

    /// <summary>
    /// xUnit creates a new instance for each test, so the constructor and Dispose clear the file
    /// before and after every test.
    /// </summary>
    public LicensingTests() => File.Delete(DeploymentFile);

    public void Dispose() => File.Delete(DeploymentFile);

    [Fact]
    public async Task GetLicense_NullForNoneOrFreeKey_DeploymentFileLicenseReplacesStoredOne()
    {
        using var f = new ServerFactory();
        var resolver = f.Get<LicenseResolver>();
        Assert.Null(resolver.GetLicense());
        await StoreGlobal(f, "{\"licensing\":{\"license\":\"\"}}");
        Assert.Null(resolver.GetLicense());
        await StoreGlobal(f, "{\"licensing\":{\"license\":\"x\"}}");
        // A non-empty stored key is expected to throw IndexOutOfRangeException while being read.
        Assert.Throws<IndexOutOfRangeException>(() => resolver.GetLicense());
        // A licence in the deployment file takes precedence over the stored one, so an empty key
        // there gives null again even though x is still stored.
        DeploymentFileHelper.SaveLicense(new ClientSettingsLicensingDto { License = "" });
        Assert.Null(resolver.GetLicense());
    }

    [Fact]
    public async Task UpdateLicense_RefusesPaidKey_StoresFreeKeyInOneCommit()
    {
        using var f = new ServerFactory();
        var settings = f.Get<GlobalAppSettings>();
        var updater = f.Get<LicenseUpdater>();
        // A refused key must leave both the deployment file and the global client settings
        // untouched.
        await Assert.ThrowsAsync<XmlException>(() => updater.UpdateLicenseAsync(LicenseKey.Create("a", "b")));
        Assert.False(File.Exists(DeploymentFile));
        Assert.Null(settings.GetSnapshot().GetClientSettings().Global);

        var commits = new List<IGlobalAppSettingsSnapshot>();
        // Subscribing records every settings commit, and Single then proves the free key is
        // written in exactly one commit.
        using var _ = settings.Subscribe(commits.Add);
        await updater.UpdateLicenseAsync(LicenseKey.Empty);
        Assert.Contains("\"licensing\":{\"license\":\"\"}", File.ReadAllText(DeploymentFile));
        Assert.Contains("{\"license\":\"\"}", Assert.Single(commits).GetClientSettings().Global);
    }

    [Fact]
    public void LicenseValidatorAndFileProvider_RefuseEveryKey_LicenseFileRoundTrips()
    {
        using var f = new ServerFactory();
        Assert.Throws<XmlException>(() => f.Get<ClientSettingsProvider>().ValidateLicense("a", "b"));

        var provider = f.Get<FileLicenseProvider>();
        var name = Guid.NewGuid().ToString("N") + ".lic";
        var path = Path.Combine(AppContext.BaseDirectory, name);
        // Only the key is written, as the file's single line, in the test binaries folder.
        provider.SaveLicense(name, new LicenseInfo("k", "d"));
        Assert.Equal("k", File.ReadAllLines(path).Single());
        // Reading the saved file back gives no licence.
        Assert.Null(provider.GetLicense(name));
        provider.RemoveLicenseFile(name);
        Assert.False(File.Exists(path));
        Assert.Throws<LicenseException>(() => provider.GetLicense(LicenseManager.CurrentContext, typeof(LicensingTests), this, true));
    }

    [Fact]
    public void TripleDesCipher_NeedsKeyMaterialFromStart()
    {
        using var f = new ServerFactory();
        // Touching Services starts the server before the cipher is first used.
        _ = f.Services;
        Assert.Equal("secret", TripleDesCipher.Decrypt(TripleDesCipher.Encrypt("secret")));
        try
        {
            foreach (var field in new[] { "keyGetter", "ivGetter" })
            {
                // Clearing the private static getters by reflection removes the cipher's key
                // material. These field names must match the cipher's code.
                typeof(TripleDesCipher).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
            }

            Assert.Contains("not been set", Assert.Throws<InvalidOperationException>(() => TripleDesCipher.Encrypt("secret")).Message);
        }
        finally
        {
            // The key material is restored in finally, because the getters are shared by the
            // process and other tests rely on them.
            KeyMaterialLoader.InitializeKey();
            KeyMaterialLoader.InitializeIv();
        }

        Assert.Equal("secret", TripleDesCipher.Decrypt(TripleDesCipher.Encrypt("secret")));
    }

    [Fact]
    public async Task LicenseKeyHash_IsBase64Md5_EqualForEqualKeys_EvenConcurrently()
    {
        // The expected hash is computed independently, as the Base64 of the MD5 of the key's UTF-8
        // bytes.
        var expected = Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes("key")));
        // Four long-running tasks make 5000 calls each, checking that concurrent calls still give
        // the same hash.
        var hashes = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Task.Factory.StartNew(
            () => Enumerable.Range(0, 5000).Select(_ => LicenseKeyHashGenerator.GenerateHash("key")).ToArray(), TaskCreationOptions.LongRunning)));
        Assert.All(hashes.SelectMany(a => a), a => Assert.Equal(expected, a));
        Assert.NotEqual(expected, LicenseKeyHashGenerator.GenerateHash("key2"));
    }

    [Fact]
    public async Task ApiKeyProviders_AndVersionToken_FromEarliestLicenseDocument()
    {
        using var f = new ServerFactory();
        var key = Assert.IsType<DocumentDbWebCatApiKeyProvider>(f.Get<IWebCatApiKeyProvider>());
        // Without multitenancy the document database provider is chosen, and with no licence
        // document there is neither a key nor a version token.
        Assert.Null(await key.GetApiKeyAsync());
        Assert.Null(await f.Get<DocumentVersionTokenProvider>().GetVersionTokenAsync());

        using var g = new ServerFactory(("Multitenancy:Enabled", "true"));
        Assert.IsType<CloudWebCatApiKeyProvider>(g.Get<IWebCatApiKeyProvider>());
        // The order of the documents comes from their file write times, so b, written before a,
        // decides the token.
        await AddLicenseDocument(g, "a", new DateTime(2024, 3, 5, 10, 0, 0, DateTimeKind.Utc));
        await AddLicenseDocument(g, "b", new DateTime(2023, 1, 2, 23, 30, 0, DateTimeKind.Utc));
        var tokens = g.Get<DocumentVersionTokenProvider>();
        var token = (await tokens.GetVersionTokenAsync())!.Split('-');
        // The first part is the Base64 of the earliest day's DayNumber bytes, and the second part
        // decodes to 32 bytes.
        Assert.Equal(Convert.ToBase64String(BitConverter.GetBytes(new DateOnly(2023, 1, 2).DayNumber)), token[0]);
        Assert.Equal(32, Convert.FromBase64String(token[1]).Length);
        // A document with an even earlier time, added after the first token was computed, leaves
        // the token unchanged, so the token is kept once it is computed.
        await AddLicenseDocument(g, "c", new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        Assert.Equal(string.Join("-", token), await tokens.GetVersionTokenAsync());
    }

    [Fact]
    public void HiddenValueStandIns_LeaveNoWorkingKeyFormat()
    {
        // No real key format is accepted: loading XML, setting a level, decoding a character and
        // parsing a two-part key all throw, while null, empty or blank input gives null, an empty
        // result or an empty key string.
        Assert.Throws<XmlException>(() => new EncryptedSettings().LoadFromXml("<a/>"));
        Assert.Throws<ArgumentOutOfRangeException>(() => new EncryptedSettings().Level = 1);
        Assert.Null(CharCodeDecoder.ToBytes(null!));
        Assert.Empty(CharCodeDecoder.ToBytes(""));
        Assert.Throws<ArgumentException>(() => CharCodeDecoder.ToBytes("A"));
        Assert.Null(LicenseKey.Parse(" "));
        Assert.Throws<IndexOutOfRangeException>(() => LicenseKey.Parse("a-b"));
        Assert.Equal("", LicenseKey.Empty.ToKeyString());
        Assert.Equal("<unreadable>", new NameProvider().GetName());
    }

    private static async Task StoreGlobal(ServerFactory f, string global)
    {
        using var updater = await f.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default);
        updater.SetClientSettings(new ClientSettings { Global = global });
        await updater.CommitAsync(default);
    }

    /// <summary>
    /// The write time is set after saving, so this file time, not the time of the save, decides
    /// which document counts as earliest.
    /// </summary>
    private static async Task AddLicenseDocument(ServerFactory f, string id, DateTime updatedUtc)
    {
        await f.Get<DocumentDatabase>().SaveAsync("licenses", id, new { });
        File.SetLastWriteTimeUtc(Path.Combine(f.DataDir, "Documents", "licenses", id + ".json"), updatedUtc);
    }
}
