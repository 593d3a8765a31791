/*
 * Tests how users' primary team ids are kept valid: a startup service and team saves schedule an
 * update, the updater clears ids that no longer qualify, and a scheduler runs only its latest
 * schedule. One more test covers grouping items by primary team. Each async test starts a full
 * server through ServerFactory and reads the result back from the user database.
 */
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.Server.Tests;

public class PrimaryTeamsTests
{
    /// <summary>
    /// The random key keeps every user distinct, and the `with` sets the primary team after
    /// CreateNew has built the rest.
    /// </summary>
    private static ServerUser User(int? teamId) => ServerUser.CreateNew("ManicTime", Guid.NewGuid().ToString(), "u", "U") with { PrimaryTeamId = teamId };

    /// <summary>
    /// Team ids come back in the order GetAllUsersAsync returns users, so the array assertions
    /// below rely on that being the order the users were saved in.
    /// </summary>
    private static async Task<int?[]> TeamsAsync(IUserDatabase users) => (await users.GetAllUsersAsync(default)).Select(a => a.PrimaryTeamId).ToArray();

    [Fact]
    public async Task StartDelaysTheUpdateAndEachTeamSaveSchedulesAnotherUntilStop()
    {
        string dataDir;
        // The first server stores a user with team 1 and is disposed, so the second server on the
        // same data folder starts with that user already in place.
        using (var first = new ServerFactory())
        {
            await first.Get<IUserDatabase>().SaveAsync(User(1), default);
            dataDir = first.DataDir;
        }

        using var factory = new ServerFactory { DataDir = dataDir };
        var users = factory.Get<IUserDatabase>();
        var teams = factory.Get<TeamDatabase>();
        Assert.Contains(factory.Get<IEnumerable<IStartupService>>(), a => a is PrimaryTeamsStartupService);
        // The team is saved 300 ms after start, and the assertion right after it shows that
        // neither start nor this save changed the user at once.
        await Task.Delay(300);
        await teams.SaveAsync(new Team(2, "B", [], []), default);
        Assert.Equal([1], await TeamsAsync(users));
        // Polls at most 30 times with 100 ms between checks, about 3 s, for the delayed update to
        // clear team 1.
        for (var i = 0; i < 30 && (await TeamsAsync(users))[0] != null; i++)
        {
            await Task.Delay(100);
        }

        // Only team 2 exists, so team 1 no longer qualifies and the update sets it to null.
        Assert.Equal([null], await TeamsAsync(users));

        await users.SaveAsync(User(3), default);
        // After the server is disposed, a team save must not schedule an update, so the new user
        // keeps team 3 even though no team 3 exists.
        factory.Dispose();
        await teams.SaveAsync(new Team(2, "B", [], []), default);
        await Task.Delay(1500);
        Assert.Equal([null, 3], await TeamsAsync(users));
    }

    [Fact]
    public async Task UpdaterClearsPrimaryTeamsThatNoLongerQualify()
    {
        using var factory = new ServerFactory();
        var users = factory.Get<IUserDatabase>();
        // Three users: two point at team 1 and one at team 9, which is never saved.
        foreach (var teamId in new[] { 1, 1, 9 })
        {
            await users.SaveAsync(User(teamId), default);
        }

        // The expected [1, null, null] relies on the users getting ids 1, 2, 3. User 1 is a plain
        // member of team 1 and keeps it. User 2's membership carries "environment" and loses it.
        // User 3's team 9 does not exist.
        await factory.Get<TeamDatabase>().SaveAsync(new Team(1, "A", [new(1, null), new(2, "environment")], []), default);
        await factory.Get<PrimaryTeamUpdater>().UpdateAsync(default);

        Assert.Equal([1, null, null], await TeamsAsync(users));
    }

    [Fact]
    public void GroupByPrimaryTeamLeavesOutItemsWithoutOne()
    {
        var teamById = new Dictionary<int, Team> { [1] = new(1, "A", [], []), [2] = new(2, "B", [], []) };
        // a and c are in team 1 and b in team 2. d has no team, e's team 9 is not in the
        // dictionary, and f has no user at all. The expected groups leave out d, e and f, and f
        // does not make the selector throw.
        var items = new (string Name, ServerUser? User)[] { ("a", User(1)), ("b", User(2)), ("c", User(1)), ("d", User(null)), ("e", User(9)), ("f", null) };

        var groups = items.GroupByPrimaryTeam(a => a.User!, teamById).Select(a => a.Key.Name + ":" + string.Join(",", a.Select(b => b.Name)));

        Assert.Equal(["A:a,c", "B:b"], groups);
    }

    [Fact]
    public async Task SchedulerRunsOnlyTheLatestScheduleAndStopWaitsForARunUnderWay()
    {
        using var factory = new ServerFactory();
        var users = factory.Get<IUserDatabase>();
        var scheduler = factory.Get<PrimaryTeamUpdaterScheduler>();
        await users.SaveAsync(User(9), default);

        // The 1 s schedule replaces the 50 ms one, so nothing has run by 300 ms. Stopping then
        // drops the pending run, and the user still has 9 a second later.
        scheduler.Schedule(TimeSpan.FromMilliseconds(50));
        scheduler.Schedule(TimeSpan.FromSeconds(1));
        await Task.Delay(300);
        Assert.Equal([9], await TeamsAsync(users));
        await scheduler.StopAsync();
        await Task.Delay(1000);
        Assert.Equal([9], await TeamsAsync(users));

        // The team is already cleared when StopAsync returns, so stop waited for the zero-delay
        // run to finish instead of cancelling it.
        scheduler.Schedule(TimeSpan.Zero);
        await scheduler.StopAsync();
        Assert.Equal([null], await TeamsAsync(users));
    }
}
