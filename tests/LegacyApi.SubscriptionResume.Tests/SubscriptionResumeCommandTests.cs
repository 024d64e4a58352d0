using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TorvoTia.LegacyApi.Contracts;
using TorvoTia.LegacyApi.SubscriptionResume;

namespace LegacyApi.SubscriptionResume.Tests;

/// <summary>CLI-SUB: LegacyApi.SubscriptionResume start and resume, on windows the test writes.</summary>
public sealed class SubscriptionResumeCommandTests : IDisposable
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly string directory = Directory.CreateTempSubdirectory("subscription-resume-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    private static readonly ExchangePublicationPin Pin = new("ctx", "r1");
    private static readonly ChangeFeedScope Scope = new(Pin, 30);

    // Ticket class 30 ("Status" text attr 1) and a subscription on open tickets.
    private static object Declaration()
    {
        var subscription = new EventSubscriptionRevision(Scope, "open-tickets", "s1");
        var filter = new SavedFilterRevision("ctx", "r1", "open", "f1");
        return new
        {
            publication = new SavedFilterPublication("ctx", new PublishedModelRevision("r1",
                [new ClassModel(30, "Ticket", "r1", [new ClassField("Status", LegacyFieldType.Text, false) { AttributeId = 1 }])])) { Database = "db" },
            request = new EventReplayRequest(subscription, "p0"),
            subscription = new PublishedEventSubscription(subscription, filter),
            filter = new PublishedSavedFilter(filter, 30, new QueryCondition("eq", "1", "open")),
        };
    }

    private static CommittedEventReplayPage Page(string from, string through, params (string EventId, string Status)[] events) =>
        new(Scope, from, through, true, [.. events.Select((item, index) => new CommittedEventObservation(Scope,
            new ChangeFeedObservation(index == events.Length - 1 ? through : $"{from}.{index}", item.EventId, "k-" + item.EventId), "rev-1", 5 + index,
            index == 0 ? from : $"{from}.{index - 1}", ImmutableDictionary<string, LegacyValue>.Empty.Add("Status", LegacyValue.FromText(item.Status))))]);

    private (string Path, string Sha256) Window(string name, string through, params CommittedEventReplayPage[] pages)
    {
        var path = Path.Combine(directory, name);
        File.WriteAllText(path, JsonSerializer.Serialize(new { declaration = Declaration(), throughPosition = through, pages }, Json));
        return (path, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))));
    }

    private static (int Exit, string Output, string Errors) Run(params string[] args)
    {
        using StringWriter output = new(), errors = new();
        return (SubscriptionResumeCommand.Run(args, output, errors), output.ToString(), errors.ToString());
    }

    [Fact]
    public void StartWritesReviewAndResumeAddsOnlyNewEvents()
    {
        var first = Page("p0", "p2", ("e1", "open"), ("e2", "closed"));
        var (window1, sha1) = Window("window1.json", "p2", first);
        var (window2, sha2) = Window("window2.json", "p3", first, Page("p2", "p3", ("e3", "open")));
        var review1 = Path.Combine(directory, "review1.json");
        var review2 = Path.Combine(directory, "review2.json");

        var started = Run("start", window1, sha1, review1);
        var reviewSha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(review1)));
        var resumed = Run("resume", window2, sha2, window1, review1, reviewSha, review2);

        Assert.True(started.Exit == 0, started.Errors);
        Assert.True(resumed.Exit == 0, resumed.Errors);
        Assert.Equal(["e1"], JsonNode.Parse(File.ReadAllText(review1))!["newSelected"]!.AsArray().Select(node => (string?)node!["event"]!["eventId"]));
        Assert.Equal(["e3"], JsonNode.Parse(File.ReadAllText(review2))!["newSelected"]!.AsArray().Select(node => (string?)node!["event"]!["eventId"]));
        Assert.Contains("Reviewed through 'p3'. Newly selected events: 1.", resumed.Output);
    }

    [Fact]
    public void WrongWindowHashIsRefused()
    {
        var (window, _) = Window("window.json", "p2", Page("p0", "p2", ("e1", "open")));
        var review = Path.Combine(directory, "review.json");

        var (exit, _, errors) = Run("start", window, new string('0', 64), review);

        Assert.Equal(1, exit);
        Assert.Equal("EVIDENCE_SHA256_MISMATCH", (string?)JsonNode.Parse(errors)!["diagnostic"]!["code"]);
        Assert.False(File.Exists(review));
    }
}
