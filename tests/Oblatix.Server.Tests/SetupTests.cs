/*
 * Tests the UI setup endpoints under ui-api/setup: reading the stored client settings file,
 * checking a client username, and posting a setup that returns the file with a user's token. It
 * also tests which UI request POSTs the UI pipeline authenticates, and how the NDJSON writer
 * flushes. Most tests start a server through StartAsync, which seeds three users and an
 * administrators role. The client it returns sends Ann's bearer token, and tests switch to Bob's
 * token to check refusal.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Ui;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.Server.Tests;

public class SetupTests
{
    /// <summary>
    /// Two request types that differ only in their access level, so the authentication test can
    /// post both by name and compare the results.
    /// </summary>
    [UiRequest(UiRequestAccess.Authenticated)]
    public class SetupTestsSignedInRequest;

    [UiRequest(UiRequestAccess.Anonymous)]
    public class SetupTestsAnonymousRequest;

    /// <summary>
    /// Ann (token t1) administers, Bob (t2) is signed in without operations, Cid is locked.
    /// </summary>
    private static async Task<HttpClient> StartAsync(ServerFactory factory)
    {
        var users = factory.Get<IUserDatabase>();
        await users.SaveAsync(ServerUser.CreateNew("ManicTime", "ann", "ann", "Ann") with { Token = "t1" }, default);
        await users.SaveAsync(ServerUser.CreateNew("ManicTime", "bob", "bob", "Bob") with { Token = "t2" }, default);
        await users.SaveAsync(ServerUser.CreateNew("ManicTime", "cid", "cid", "Cid", lockSecret: "s"), default);
        // The role grants CreateSetup to user id 1, which relies on Ann being saved first. Bob,
        // with no role, gets 403 from the setup endpoints.
        await factory.Get<DocumentDatabase>().SaveAsync("serverRoles", "1", new ServerRole(1, "Administrators", [Operation.CreateSetup], [1]));
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new("Bearer", "t1");
        return client;
    }

    /// <summary>
    /// The JSON as the program's UI output formatter writes it.
    /// </summary>
    private static string Ui(string json) => JsonNode.Parse(json)!.ToJsonString(UiRequestJsonOptions.Default);

    /// <summary>
    /// The anonymous model is serialized with the default JSON options, and the response body is
    /// parsed so tests can read single fields.
    /// </summary>
    private static async Task<JsonNode> PostAsync(HttpClient client, object model) =>
        JsonNode.Parse(await (await client.PostAsJsonAsync("ui-api/setup", model)).Content.ReadAsStringAsync())!;

    [Fact]
    public async Task GetSetupGivesStoredContentWithoutPasswordToAdministratorsOnly()
    {
        using var factory = new ServerFactory();
        var client = await StartAsync(factory);
        using (var updater = await factory.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default))
        {
            // The stored password "p" must not come back: the GET below shows it as null.
            updater.SetDeploymentContent(new DeploymentFileDto { Server = new() { Url = "http://s", Username = @"D\ann", Password = "p" } });
            await updater.CommitAsync(default);
        }

        Assert.Equal(Ui("""{"paths":null,"server":{"url":"http://s","username":"D\\ann","password":null,"accessToken":null},"_override":null}"""),
            await client.GetStringAsync("ui-api/setup"));
        // A client without a token gets 401, while Bob's valid token without the operation gets
        // 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync("ui-api/setup")).StatusCode);
        client.DefaultRequestHeaders.Authorization = new("Bearer", "t2");
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("ui-api/setup")).StatusCode);
    }

    [Fact]
    public async Task CheckUserTellsValidLockedAndInvalidNames()
    {
        using var factory = new ServerFactory();
        var client = await StartAsync(factory);
        // "Ann" differs in case from the stored username "ann" and still counts as valid. The
        // locked "cid" gives 2, and the unknown and empty names give 0.
        string[] names = ["Ann", "cid", "zed", ""];
        // The requests run concurrently, and Task.WhenAll keeps the input order, so the statuses
        // line up with the names.
        var statuses = await Task.WhenAll(names.Select(a => client.GetStringAsync("ui-api/setup/checkUser?clientUsername=" + a)));
        // The output formatter writes a ClientValidStatus as its number: Invalid 0, Valid 1, Locked 2.
        Assert.Equal(["1", "2", "0", "0"], statuses);
        client.DefaultRequestHeaders.Authorization = new("Bearer", "t2");
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("ui-api/setup/checkUser?clientUsername=Ann")).StatusCode);

        // Under Windows authentication, the same ManicTime user "ann" is reported invalid.
        using var windows = new ServerFactory(("AuthenticationType", "Windows"));
        Assert.Equal("0", await (await StartAsync(windows)).GetStringAsync("ui-api/setup/checkUser?clientUsername=ann"));
    }

    [Fact]
    public async Task PostSetupStoresAndReturnsClientSettingsFileWithUserToken()
    {
        using var factory = new ServerFactory();
        var client = await StartAsync(factory);
        // The server URL is posted with surrounding spaces and comes back trimmed. The custom data
        // folder goes to paths.dataDir, and sending as Ann puts Ann's token t1 in accessToken.
        var response = await client.PostAsJsonAsync("ui-api/setup",
            new { DataFolderOption = "custom", DataFolder = "/data/mt", ServerUrl = " http://s ", SendAsFollowingUser = true, ClientUsername = "Ann" });

        Assert.Equal("ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition?.FileName);
        // The downloaded file is compared with plain JSON and has no password field. The stored
        // copy read through GET has password null and the UI formatter's layout.
        Assert.Equal("""{"paths":{"dataDir":"/data/mt"},"server":{"url":"http://s","username":"Ann","accessToken":"t1"},"_override":"forbid"}""",
            JsonNode.Parse(await response.Content.ReadAsStringAsync())!.ToJsonString());
        Assert.Equal(Ui("""{"paths":{"dataDir":"/data/mt"},"server":{"url":"http://s","username":"Ann","password":null,"accessToken":"t1"},"_override":"forbid"}"""),
            await client.GetStringAsync("ui-api/setup"));
    }

    [Fact]
    public async Task PostSetupWithWindowsAuthenticationTakesGivenOrStoredPassword()
    {
        using var factory = new ServerFactory(("AuthenticationType", "Windows"));
        var client = await StartAsync(factory);
        // The first post sets password p1 with UpdateClientPassword. The second gives p2 without
        // that flag, and its response still carries the stored p1.
        var given = await PostAsync(client,
            new { ServerUrl = "http://s", SendAsFollowingUser = true, ClientUsername = @"D\ann", ClientPassword = "p1", UpdateClientPassword = true });
        var stored = await PostAsync(client, new { ServerUrl = "http://s", SendAsFollowingUser = true, ClientUsername = @"D\ann", ClientPassword = "p2" });

        Assert.Equal(["p1", "p1"], new[] { given, stored }.Select(a => (string?)a["server"]!["password"]));
    }

    [Fact]
    public async Task UiRequestPostIsAuthenticatedOnlyForSignedInRequestTypes()
    {
        using var factory = new ServerFactory();
        await StartAsync(factory);
        // Builds just the UI middleware over the test server's services, ending in a step that
        // does nothing, so only the pipeline's handling of the request decides the signed-in user.
        var app = new ApplicationBuilder(factory.Services);
        app.UseUi();
        app.Run(_ => Task.CompletedTask);
        var pipeline = app.Build();

        async Task<string?> UserAsync(string controller, string action, string requestName)
        {
            // A scope per call gives the hand-made context its own scoped services, as a real
            // request would have.
            using var scope = factory.Services.CreateScope();
            var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
            context.Request.Method = "POST";
            context.Request.Headers.Authorization = "Bearer t1";
            // No routing runs here, so the route values the pipeline reads are set by hand.
            context.Request.RouteValues = new() { ["controller"] = controller, ["action"] = action, ["requestName"] = requestName };
            await pipeline(context);
            return context.User.Identity!.IsAuthenticated ? context.User.Identity.Name : null;
        }

        // Only a POST to the UiRequests controller naming a request type marked Authenticated
        // signs Ann in. The anonymous type, an unknown name, a GET and another controller all stay
        // unauthenticated despite the same bearer token.
        Assert.Equal("ann", await UserAsync("UiRequests", "Post", nameof(SetupTestsSignedInRequest)));
        Assert.Equal([null, null, null, null], new[]
        {
            await UserAsync("UiRequests", "Post", nameof(SetupTestsAnonymousRequest)),
            await UserAsync("UiRequests", "Post", "NoSuchRequest"),
            await UserAsync("UiRequests", "Get", nameof(SetupTestsSignedInRequest)),
            await UserAsync("Setup", "Post", nameof(SetupTestsSignedInRequest)),
        });
    }

    [Fact]
    public async Task WriteToNdJsonStreamWritesAndFlushesOneUnindentedValuePerLine()
    {
        var written = new MemoryStream();
        // The 4096-byte buffer is larger than all the output, so bytes reach `written` only when
        // the writer flushes.
        await using var stream = new BufferedStream(written, 4096);

        async IAsyncEnumerable<int[]> Items()
        {
            yield return [1, 2];
            // This runs when the second item is requested, so it proves the first line was written
            // and flushed before that.
            Assert.Equal("[1,2]\n", Encoding.UTF8.GetString(written.ToArray()));
            yield return [3];
        }

        await Items().WriteToNdJsonStreamAsync(stream);
        Assert.Equal("[1,2]\n[3]\n", Encoding.UTF8.GetString(written.ToArray()));
    }
}
