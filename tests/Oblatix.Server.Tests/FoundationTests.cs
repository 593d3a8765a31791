/*
 * Tests that start the server in process through ServerFactory, resolve its services with Get, and
 * check their effects on settings, files and captured logs. A factory can be handed an existing
 * DataDir to restart on the same data, and disposing it stops the host. The last tests call
 * helpers directly, with no server.
 */
using System.Dynamic;
using System.Net;
using System.Xml.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Server.UserDataMoving.Target;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.Server.Tests;

public class FoundationTests
{
    [Fact]
    public async Task ServerAnswersOverHttpAndStops()
    {
        var factory = new ServerFactory();
        // No token is sent, so the default authorization policy answers 401.
        var response = await factory.CreateClient().GetAsync("/ui-api/setup");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        // Disposing the factory stops the host, and the shutdown line in the captured logs shows
        // that the host went through its stopping sequence.
        await factory.DisposeAsync();
        Assert.Contains(factory.Logs, a => a.Contains("Application is shutting down"));
    }

    [Fact]
    public async Task CloudWebCatApiKeyProviderFollowsTheGlobalSettings()
    {
        using var factory = new ServerFactory();
        var provider = factory.Get<CloudWebCatApiKeyProvider>();

        // Each key is committed through a global-scope updater and read straight after, so the
        // provider must see the latest commit rather than an earlier value.
        await SetApiKeyAsync(factory, "first");
        Assert.Equal("first", await provider.GetApiKeyAsync());
        await SetApiKeyAsync(factory, "second");
        Assert.Equal("second", await provider.GetApiKeyAsync());
        // An empty key comes back as empty and is logged as not set.
        await SetApiKeyAsync(factory, "");
        Assert.Equal("", await provider.GetApiKeyAsync());
        Assert.Contains("WebCat API key is not set", factory.Logs);
    }

    private static async Task SetApiKeyAsync(ServerFactory factory, string apiKey)
    {
        using var updater = await factory.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default);
        updater.Set("automaticCategoryAssignment.apiKey", apiKey);
        await updater.CommitAsync(default);
    }

    [Fact]
    public void DataProtectionKeysAreFilesInTheDataFolder()
    {
        string dataDir;
        using (var factory = new ServerFactory())
        {
            dataDir = factory.DataDir;
            // Element names become file names, so a name that climbs out of the folder, such as
            // ../key, must be refused.
            var repository = factory.Get<IXmlRepository>();
            repository.StoreElement(new XElement("key", "one"), "key-1");
            Assert.Throws<InvalidOperationException>(() => repository.StoreElement(new XElement("key"), "../key"));
        }

        var keysDir = Path.Combine(dataDir, "DataProtectionKeys");
        // This file is not valid XML, and the restarted repository is expected to remove it.
        File.WriteAllText(Path.Combine(keysDir, "broken.xml"), "<key");
        using var restarted = new ServerFactory { DataDir = dataDir };
        // While key-1.xml is held open with no sharing, the repository must skip it rather than
        // throw. Once the file is released, the next read finds it again, and the file is kept.
        using (File.Open(Path.Combine(keysDir, "key-1.xml"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.DoesNotContain(restarted.Get<IXmlRepository>().GetAllElements(), a => a.Value == "one");
        }

        Assert.Contains(restarted.Get<IXmlRepository>().GetAllElements(), a => a.Value == "one");
        Assert.True(File.Exists(Path.Combine(keysDir, "key-1.xml")));
        Assert.False(File.Exists(Path.Combine(keysDir, "broken.xml")));
    }

    [Fact]
    public void SamplingChainKeepsSevereTracesAndExcludedCategories()
    {
        // Percentage 0 drops every trace that the exclusions do not let through. Error passes the
        // Warning minimum, and microsoft.aspnetcore.Hosting matches the excluded
        // Microsoft.AspNetCore prefix despite the different case. The Information trace from Other
        // is dropped.
        using var factory = new ServerFactory(("AppInsightsSampling:Percentage", "0"),
            ("AppInsightsSampling:ExcludedMinSeverityLevel", "Warning"), ("AppInsightsSampling:ExcludedCategories:0", "Microsoft.AspNetCore"));
        var sink = factory.Get<TelemetryConfiguration>().DefaultTelemetrySink;
        var channel = new CapturingChannel();
        sink.TelemetryChannel = channel;
        foreach (var (level, category) in new[] { (SeverityLevel.Error, "Other"), (SeverityLevel.Verbose, "microsoft.aspnetcore.Hosting"),
                     (SeverityLevel.Information, "Other") })
        {
            // The first processor heads the chain, so each trace passes through every processor
            // before reaching the capturing channel.
            sink.TelemetryProcessors[0].Process(
                new TraceTelemetry(level + " " + category, level) { Properties = { ["CategoryName"] = category } });
        }

        Assert.Equal(["Error Other", "Verbose microsoft.aspnetcore.Hosting"], channel.Sent.Select(a => ((TraceTelemetry)a).Message));

        // With no sampling section, neither kind of sampling processor is in the chain.
        using var unsampled = new ServerFactory();
        Assert.DoesNotContain(unsampled.Get<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessors,
            a => a is ExtendedSamplingTelemetryProcessor or SamplingTelemetryProcessor);
    }

    /// <summary>
    /// Keeps sent items in a list for the assertions. Flush and Dispose have nothing to do.
    /// </summary>
    private class CapturingChannel : ITelemetryChannel
    {
        public List<ITelemetry> Sent { get; } = [];

        public bool? DeveloperMode { get; set; }

        public string EndpointAddress { get; set; } = "";

        public void Send(ITelemetry item) => Sent.Add(item);

        public void Flush()
        {
        }

        public void Dispose()
        {
        }
    }

    [Fact]
    public void ConsoleWriterOutputWritesOneJsonLinePerFinishedEntry()
    {
        var output = new JsonSerializedConsoleWriterOutput();
        var console = Console.Out;
        var writer = new StringWriter();
        // The console is restored in finally, so a failing write cannot leave later tests writing
        // into this buffer.
        Console.SetOut(writer);
        try
        {
            // The Continue entry is held and joined with the next Standard Final entry into
            // "Hello, world". The Debug entry in between is expected to write nothing.
            output.Write(ConsoleWriterEntryType.Standard, "Hello, ", ConsoleLineEnding.Continue);
            output.Write(ConsoleWriterEntryType.Debug, "ignored", ConsoleLineEnding.Final);
            output.Write(ConsoleWriterEntryType.Standard, "world", ConsoleLineEnding.Final);
            output.Write(ConsoleWriterEntryType.Error, "failed", ConsoleLineEnding.Final);
        }
        finally
        {
            Console.SetOut(console);
        }

        // Only lines that start like a JSON entry are compared, so other console text does not
        // matter.
        Assert.Equal(["{\"Type\":\"Standard\",\"Message\":\"Hello, world\"}", "{\"Type\":\"Error\",\"Message\":\"failed\"}"],
            writer.ToString().Split(Environment.NewLine).Where(a => a.StartsWith("{\"Type\"")));
    }

    [Fact]
    public void LegacyTextDataAndEntityValues()
    {
        dynamic other = new ExpandoObject();
        other.color = "red";
        // The extra properties come first as capitalised elements (color becomes Color), followed
        // by the related activity id and the notes.
        var textData = LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Tag.Type.Name, "Activity", 7, "note", other);
        Assert.Equal("<TagActivityTextData><Color>red</Color><RelatedActivityId>7</RelatedActivityId><Notes>note</Notes></TagActivityTextData>",
            textData);
        Assert.Equal(new KeyValuePair<string, object?>[] { new("color", "red"), new("relatedActivityId", 7), new("notes", "note") },
            LegacyEntityTextDataHelper.GetValuesFromTextData("\uFEFF" + textData));
        // An unknown entity type gives null instead of text data.
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup("Unknown", "Group", other));

        // These maps take resource ids to changes, and the factory puts the change's number in
        // place of the id, so f becomes 11 as a long.
        var folders = new Dictionary<string, Change> { ["f"] = new(11) };
        var groups = new Dictionary<string, Change> { ["g"] = new(12) };
        var groupLists = new Dictionary<string, Change> { ["l"] = new(13) };
        Assert.Equal([new("name", "Folder")], LegacyEntityValueFactory.CreateFolder(new FolderResource { DisplayName = "Folder" }).Values);
        // The Name in the stored text data, Stored, takes the place of the display name Group.
        Assert.Equal([new("name", "Stored"), new("folderId", 11L)], LegacyEntityValueFactory.CreateGroup(
            new GroupResource { DisplayName = "Group", FolderId = "f", TextData = "<G><Name>Stored</Name></G>" }, folders).Values);
        // Each group id in the list is resolved through the groups map, so g gives 12.
        Assert.Equal(12L, Assert.IsType<long[]>(LegacyEntityValueFactory.CreateGroupList(new GroupListResource { GroupIds = ["g"] }, groups)
            .Values.Single().Value).Single());

        var start = DateTimeOffset.UtcNow;
        var activity = new ActivityResource { DisplayName = "A", StartTime = start, EndTime = start.AddHours(1), GroupId = "g", GroupListId = "l" };
        // An activity that ends after it starts yields its values in this key order.
        Assert.Equal(["name", "groupId", "groupListId", "isActive", "timeInterval"],
            LegacyEntityValueFactory.CreateActivity(activity, true, groups, groupLists)!.Values.Select(a => a.Key));
        activity.EndTime = start.AddHours(-1);
        // An activity that ends before it starts gives null.
        Assert.Null(LegacyEntityValueFactory.CreateActivity(activity, true, groups, groupLists));
    }

    [Fact]
    public void ScopesEnumerableAndDataMovingResources()
    {
        // The global scope comes first, then the user scope, keyed by the id as text.
        Assert.Equal([SettingsScope.Global, new SettingsScope("User", "42")], SettingsScopesFactory.Create(42));
        Assert.True(((List<int>?)null).IsNullOrEmpty());
        Assert.False(new List<int> { 1 }.IsNullOrEmpty());
        // Each tag combination is kept as given, so "a,b" stays one entry.
        var report = SharedReportResource.Create(new SharedReport(3, "hash", "Report", ["a,b"], 2));
        Assert.Equal((3, "hash", "Report", "a,b", 2), (report.Id, report.Hash, report.Name, report.TagCombinations.Single(), report.BillableFilterType));
    }
}
