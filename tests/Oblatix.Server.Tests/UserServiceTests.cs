// WindowsUser is marked Windows-only; elsewhere the program runs it through its stand-in.
#pragma warning disable CA1416

using System.Text.Json;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using static Oblatix.ManicTime.Shared.Users.ServerUserOperation;

namespace Oblatix.Server.Tests;

public class UserServiceTests
{
    /// <summary>
    /// The name serves as both of the first two values, and lockSecret defaults to "lock". Null
    /// arguments are forced through with ! so tests can check how the service treats missing
    /// values.
    /// </summary>
    private static ManicTimeUser Own(string name, string? lockSecret = "lock", string? password = null, string? token = null,
        string? cookie = null, string? reset = null) => new(name, name, password!, token!, cookie!, lockSecret!, reset!);

    /// <summary>
    /// Saves straight through the user database, skipping UserService's checks. The key is also
    /// used as the username and display name.
    /// </summary>
    private static Task<ServerUser> Seed(ServerFactory f, string key, string type = UserTypes.ManicTime, string? lockSecret = null) =>
        f.Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew(type, key, key, key, lockSecret: lockSecret), default);

    /// <summary>
    /// Deleted-marked users are included, so a null result means the record is gone entirely.
    /// </summary>
    private static async Task<ServerUser?> Load(ServerFactory f, int id) =>
        (await f.Get<IUserDatabase>().GetAsync((UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }).WithUserIds(id), default)).SingleOrDefault();

    /// <summary>
    /// Makes u the current user with exactly the given operations until the returned scope is
    /// disposed.
    /// </summary>
    private static IDisposable As(ServerFactory f, ServerUser u, params Operation[] ops) =>
        f.Get<IUserContextScopeFactory>().Create(new UserContext(u, new AuthorizationToken(ops), SettingsScopesFactory.Create(u.UserId)));

    [Fact]
    public async Task CreateUserAsync_And_GetOrCreateAsync_ValidateEncryptAndStayWithinTheLicence()
    {
        using var f = new ServerFactory();
        var us = f.Get<UserService>();
        var ann = us.CreateUserSource("A@x.com", "Ann", lockSecret: "secret");
        // While users.autoUserCreation is off, GetOrCreateAsync refuses to create a user.
        await Assert.ThrowsAsync<InvalidOperationException>(() => us.GetOrCreateAsync(ann, default));
        using (var updater = await f.Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default))
        {
            updater.Set("users.autoUserCreation", true);
            await updater.CommitAsync(default);
        }

        var created = await us.GetOrCreateAsync(ann, default);
        // The lookup in different case still finds the user, and the username and email keep the
        // casing of the first request.
        var a = await us.GetAsync(Own("a@X.com"), default);
        Assert.Equal((true, true, created.UserId, "A@x.com", "A@x.com", "Ann", UserStates.New),
            (created.WasCreated, created.WasUpdated, a!.UserId, a.Username, a.Email, a.DisplayName, a.State));
        // The lock secret is stored encrypted, and decrypting it gives back the given value.
        Assert.Equal("secret", TripleDesCipher.Decrypt(a.LockSecret!));
        Assert.False((await us.GetOrCreateAsync(Own("a@x.com"), default)).WasCreated);

        // A missing lock secret, an empty name and a name that is not an email address are each
        // refused with ArgumentException.
        foreach (var bad in new[] { Own("b@x.com", lockSecret: null), Own(""), Own("not-an-email") })
            await Assert.ThrowsAsync<ArgumentException>(() => us.CreateUserAsync(bad));
        var b = await us.CreateUserAsync(Own("b@x.com"));
        // A user created directly while another user exists starts Archived, unlike the New state
        // of the first user.
        Assert.Equal(UserStates.Archived, b.State);
        // An address already taken in another case is refused, and a case-insensitive lookup
        // returns the stored record.
        await Assert.ThrowsAsync<InvalidOperationException>(() => us.CreateUserAsync(Own("B@X.com")));
        Assert.Equal(b, await f.Get<IUserService>().FirstOrDefaultByIdentityAsync(Own("B@x.com"), default));
        // Even with auto creation on, a further user is refused here.
        await Assert.ThrowsAsync<InvalidOperationException>(() => us.GetOrCreateAsync(Own("c@x.com"), default));
    }

    [Fact]
    public async Task GetOrCreateUserAsync_CreatesOtherSourcesOnce_UpdatesUsername_AndRefusesOwnAccounts()
    {
        using var f = new ServerFactory();
        var us = f.Get<UserService>();
        // The lookup delegate gives the display name "One" on creation. The second call with the
        // same SID finds that user and takes the new account name but keeps the display name.
        var created = await us.GetOrCreateUserAsync(new WindowsUser("S-1", @"D\one", (_, _) => Task.FromResult("One")));
        var again = await us.GetOrCreateUserAsync(new WindowsUser("S-1", @"D\renamed"));
        Assert.Equal((true, @"D\one", "One"), (created.WasCreated, created.ServerUser!.Username, created.ServerUser.DisplayName));
        Assert.Equal((false, created.UserId, @"D\renamed", "One"), (again.WasCreated, again.UserId, again.ServerUser!.Username, again.ServerUser.DisplayName));

        // S-1 is found again and S-2 is created with the next id. The new user starts Archived.
        var users = await us.GetOrCreateUsersAsync([new WindowsUser("S-1", @"D\renamed"), new WindowsUser("S-2", @"D\two")]);
        Assert.Equal([created.UserId, created.UserId + 1], users.Select(a => a.UserId));
        Assert.Equal(UserStates.Archived, users[1].State);

        // An own (email) account is refused with UserNotFoundException.
        await Assert.ThrowsAsync<UserNotFoundException>(() => us.GetOrCreateUserAsync(Own("a@x.com")));
    }

    [Fact]
    public async Task LockUnlockAndDeactivate_NeedTheMatchingSecretAndRespectTheLicence()
    {
        using var f = new ServerFactory();
        var us = f.Get<UserService>();
        await us.CreateUserAsync(Own("a@x.com", "s1"));
        await us.CreateUserAsync(Own("b@x.com", "sb"));
        // Locking without a lock secret is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => us.LockUserAsync(Own("a@x.com", null)));

        // Locking with s2 replaces the stored secret with it, encrypted, and clears the password
        // and token.
        var locked = await us.LockUserAsync(Own("a@x.com", "s2"));
        Assert.Equal(("s2", null, null), (TripleDesCipher.Decrypt(locked.LockSecret!), locked.Password, locked.Token));
        // This request has no cookie secret and is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => us.UnlockUserAsync(Own("a@x.com", "s2", "pw", "tok"), default));
        // The old secret s1 no longer matches, so the unlock gives null.
        Assert.Null(await us.UnlockUserAsync(Own("a@x.com", "s1", "pw", "tok", "ck"), default));

        // With the matching secret, the lock is removed and the user becomes Active. The token and
        // cookie secret are stored encrypted, and the password is not stored as the plain "pw".
        var unlocked = await us.UnlockUserAsync(Own("a@x.com", "s2", "pw", "tok", "ck"), default);
        Assert.Equal((null, UserStates.Active, "tok", "ck"),
            (unlocked.LockSecret, unlocked.State, TripleDesCipher.Decrypt(unlocked.Token!), TripleDesCipher.Decrypt(unlocked.CookieSecret!)));
        Assert.DoesNotContain("pw", unlocked.Password!);

        // While a is Active, unlocking b is refused. After a is deactivated below, the same unlock
        // succeeds.
        await Assert.ThrowsAsync<InvalidOperationException>(() => us.UnlockUserAsync(Own("b@x.com", "sb", "pw", "tok", "ck"), default));

        var deactivated = await us.DeactivateUserAsync(unlocked);
        // Deactivating archives the user and clears its token and cookie secret.
        Assert.Equal((UserStates.Archived, null, null), (deactivated!.State, deactivated.Token, deactivated.CookieSecret));
        Assert.Equal(UserStates.Active, (await us.UnlockUserAsync(Own("b@x.com", "sb", "pw", "tok", "ck"), default)).State);
    }

    [Fact]
    public async Task PasswordResets_NeedTheMatchingSecret_AndExpireAfterADay()
    {
        using var f = new ServerFactory();
        var us = f.Get<UserService>();
        await Seed(f, "a@x.com");
        await Seed(f, "locked@x.com", lockSecret: "l");
        // Ask fills every field with an empty string except the reset secret "r", and sets the
        // reset date to now.
        ManicTimeUser Ask(string name) => new(name, "", "", "", "", "", "r") { PasswordResetDate = DateTime.Now };
        // Own passes nulls and no reset date, and the service refuses it.
        await Assert.ThrowsAsync<ArgumentException>(() => us.ForgetPasswordAsync(Own("a@x.com", null, reset: "r"), default));
        // A locked user gets no reset.
        Assert.Null(await us.ForgetPasswordAsync(Ask("locked@x.com"), default));

        var asked = await us.ForgetPasswordAsync(Ask("a@x.com"), default);
        Assert.Equal("r", TripleDesCipher.Decrypt(asked!.PasswordResetSecret!));
        // A reset without a cookie secret is refused, and a wrong reset secret gives null.
        await Assert.ThrowsAsync<ArgumentException>(() => us.ResetPasswordAsync(Own("a@x.com", null, "pw", "tok", reset: "r"), default));
        Assert.Null(await us.ResetPasswordAsync(Own("a@x.com", null, "pw", "tok", "ck", "wrong"), default));
        var reset = await us.ResetPasswordAsync(Own("a@x.com", null, "pw", "tok", "ck", "r"), default);
        // A successful reset clears both the reset secret and its date.
        Assert.Equal((null, null, "tok"), (reset!.PasswordResetSecret, reset.PasswordResetDate, TripleDesCipher.Decrypt(reset.Token!)));

        // The hard reset needs no reset secret. It stores the new token and cookie, and the new
        // password hash differs from the previous one.
        var hard = await us.ResetPasswordHardAsync(Own("a@x.com", null, "pw2", "tok2", "ck2"), default);
        Assert.Equal(("tok2", "ck2"), (TripleDesCipher.Decrypt(hard!.Token!), TripleDesCipher.Decrypt(hard.CookieSecret!)));
        Assert.NotEqual(reset.Password, hard.Password);

        var db = f.Get<IUserDatabase>();
        // Three more users hold reset secrets: one dated two days ago, one undated, and one from
        // an hour ago. The expected result shows that only the one from the last hour survives the
        // cleanup.
        foreach (var date in new DateTime?[] { DateTime.Now.AddDays(-2), null, DateTime.Now.AddHours(-1) })
            await db.SaveAsync(await Seed(f, $"{date}@x.com") with { PasswordResetSecret = "x", PasswordResetDate = date }, default);
        await us.RemoveAllExpiredPasswordResetsAsync();
        Assert.Equal([null, null, null, null, "x"], (await db.GetAllUsersAsync(default)).Select(a => a.PasswordResetSecret));
    }

    [Fact]
    public async Task ChangeUserEmailAsync_And_SetMailErrorAsync_TakeOnlyKnownOwnAccounts()
    {
        using var f = new ServerFactory();
        var us = f.Get<UserService>();
        // a is an own account with a password and token. w is a locked Windows account.
        var a = await f.Get<IUserDatabase>().SaveAsync(await Seed(f, "a@x.com") with { Password = "hash", Token = "t" }, default);
        var w = await Seed(f, "S-1", "Windows", lockSecret: "l");
        // Changing the email keeps the id and password, makes the given address the username in
        // its given casing, and replaces the token.
        await us.ChangeUserEmailAsync(a.UserId, "New@X.com");
        var changed = await f.Get<IUserService>().FirstOrDefaultByIdentityAsync(Own("New@x.com"), default);
        Assert.Equal((a.UserId, "New@X.com", "hash"), (changed!.UserId, changed.Username, changed.Password));
        Assert.NotEqual("t", changed.Token);
        // An unknown id gives NotFoundException, while a Windows account gives
        // UserNotFoundException.
        await Assert.ThrowsAsync<NotFoundException>(() => us.ChangeUserEmailAsync(99, "b@x.com"));
        await Assert.ThrowsAsync<UserNotFoundException>(() => us.ChangeUserEmailAsync(w.UserId, "b@x.com"));

        // An unknown id gives ArgumentException here. The Windows account and a, which has a
        // password and token, are both refused, while a freshly created user takes the mail error.
        await Assert.ThrowsAsync<ArgumentException>(() => us.SetMailErrorAsync(99, "e", default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => us.SetMailErrorAsync(w.UserId, "e", default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => us.SetMailErrorAsync(a.UserId, "e", default));
        var invited = await us.CreateUserAsync(Own("i@x.com"));
        await us.SetMailErrorAsync(invited.UserId, "bounced", default);
        Assert.Equal("bounced", (await Load(f, invited.UserId))!.MailError);
    }

    [Fact]
    public async Task Delete_And_RemoveAllDeletedUserReferences_RemoveEveryReferenceThenTheUser()
    {
        using var f = new ServerFactory();
        var us = f.Get<UserService>();
        var db = f.Get<DocumentDatabase>();
        var settings = f.Get<GlobalAppSettings>();
        // u is deleted directly, other must keep all its references, and marked is stored already
        // marked as deleted.
        var (u, other) = (await Seed(f, "u@x.com"), await Seed(f, "o@x.com"));
        var marked = await f.Get<IUserDatabase>().SaveAsync((await Seed(f, "m@x.com")).Delete(), default);
        int[] ids = [u.UserId, other.UserId, marked.UserId];
        // For each user, this stores a record in every collection that can point at it, plus a
        // screenshot folder and a personal setting.
        foreach (var id in ids)
        {
            var key = id.ToString();
            await db.SaveAsync("timelines", key, new Timeline(key, id, null, new TimelineSchema(new TimelineSchemaType("Apps"))));
            await db.SaveAsync("leaves", key, new Leave(id, id));
            await db.SaveAsync("notifications", key, new Notification(id, id));
            await db.SaveAsync("annualLeaves", key, new AnnualLeave(id, id));
            await db.SaveAsync("teams", key, new Team(id, key, [new(id, null)], [id]));
            await db.SaveAsync("assignments", key, new Assignment(id, new ServerUser { UserId = id }));
            await db.SaveAsync("leaveTypes", key, new { userId = id });
            await db.SaveAsync("tagCombinationLists", key, new { userId = id });
            Directory.CreateDirectory(Path.Combine(f.DataDir, "Screenshots", key));
            using var personal = await settings.GetUpdaterAsync(SettingsScopesFactory.Create(id));
            personal.Set("theme.color", "red");
            await personal.CommitAsync(default);
        }

        // The role and the custom work times list all three ids, so removal must take out just one
        // id from shared records.
        await db.SaveAsync("serverRoles", "1", new ServerRole(1, "Admins", [Operation.ViewUsers], ids));
        using (var global = await settings.GetUpdaterForGlobalScopeAsync(default))
        {
            global.SetWorkTimeCustomWorkTime([.. ids.Select(a => new CustomWorkTime([a]))]);
            await global.CommitAsync(default);
        }

        async Task<bool> Any<T>(string collection, Func<T, bool> match) => (await db.GetAllAsync<T>(collection)).Any(match);
        // leaveTypes and tagCombinationLists hold untyped objects, so their userId is read from
        // the raw JSON.
        Task<bool> OfUser(string collection, int id) => Any<JsonElement>(collection, a => a.GetProperty("userId").GetInt32() == id);
        // True while any trace of the user remains: a record in any collection, an id in a shared
        // list, the screenshot folder or any personal setting.
        async Task<bool> Referenced(int id)
        {
            using var personal = await settings.GetUpdaterAsync(SettingsScopesFactory.Create(id));
            return await Any<Timeline>("timelines", a => a.OwnerId == id) || await Any<Leave>("leaves", a => a.UserId == id)
                || await Any<Notification>("notifications", a => a.UserId == id) || await Any<AnnualLeave>("annualLeaves", a => a.UserId == id)
                || await Any<Team>("teams", a => a.Members.Any(m => m.UserId == id) || a.Administrators.Contains(id))
                || await Any<Assignment>("assignments", a => a.Actor.UserId == id) || await Any<ServerRole>("serverRoles", a => a.UserIds.Contains(id))
                || await OfUser("leaveTypes", id) || await OfUser("tagCombinationLists", id)
                || settings.GetSnapshot().GetWorkTimeCustomWorkTime().Any(a => a.ApplicableUserIds.Contains(id))
                || Directory.Exists(Path.Combine(f.DataDir, "Screenshots", id.ToString())) || personal.GetAllRootKeys().Any();
        }

        // Deleting a user that is already marked leaves all its references in place.
        await us.Delete(marked.UserId);
        Assert.True(await Referenced(marked.UserId));
        // Deleting u removes every reference and the record itself, and other keeps all of its
        // own.
        await us.Delete(u.UserId);
        Assert.Equal((false, null, true), (await Referenced(u.UserId), await Load(f, u.UserId), await Referenced(other.UserId)));
        Assert.True(await Any<Assignment>("assignments", a => a.Actor.UserId == other.UserId) && await OfUser("leaveTypes", other.UserId)
            && await OfUser("tagCombinationLists", other.UserId));

        // The cleanup removes what Delete left for the marked user, including its record.
        await us.RemoveAllDeletedUserReferences();
        Assert.Equal((false, null, true), (await Referenced(marked.UserId), await Load(f, marked.UserId), await Referenced(other.UserId)));
    }

    [Fact]
    public async Task UpdateNamesFromActiveDirectoryAsync_And_RenameDuplicateUsernames_FollowWindowsAccountsThenLastSeen()
    {
        using var f = new ServerFactory(("AuthenticationType", "Windows"));
        // The accounts file in the data folder gives the names for S-1 and S-2, and S-2's display
        // name is blank.
        File.WriteAllText(Path.Combine(f.DataDir, "WindowsAccounts.json"),
            """[{"securityId": "S-1", "accountName": "D\\one", "displayName": "One"}, {"securityId": "S-2", "accountName": "D\\two", "displayName": " "}]""");
        var db = f.Get<IUserDatabase>();
        await Seed(f, "S-1", "Windows");
        // S-2 and S-3 share D\two, and only S-3 has been seen. S-2, which is in the accounts file,
        // keeps the name and S-3 gets D\two_old.
        await db.SaveAsync(ServerUser.CreateNew("Windows", "S-2", @"D\two", "x"), default);
        await db.SaveAsync(ServerUser.CreateNew("Windows", "S-3", @"D\two", "y") with { LastSeen = DateTime.Now }, default);
        // Three users share "dup" when case is ignored. The one seen last (day 3) keeps it, and
        // the others get "_old" and "_old1".
        foreach (var (name, day) in new[] { ("dup", 2), ("Dup", 1), ("dup", 3) })
            await db.SaveAsync(ServerUser.CreateNew("Windows", name + day, name, name) with { LastSeen = new DateTime(2024, 1, day) }, default);
        var us = f.Get<UserService>();
        // With an empty list, S-1 still takes its account and display names from the accounts
        // file.
        await us.UpdateNamesFromActiveDirectoryAsync([]);
        await us.RenameDuplicateUsernames(default);
        var users = await db.GetAllUsersAsync(default);
        Assert.Equal([@"D\one", @"D\two", @"D\two_old", "dup_old", "Dup_old1", "dup"], users.Select(a => a.Username));
        // S-2's blank display name in the file leaves its stored "x" unchanged.
        Assert.Equal(("One", "x"), (users[0].DisplayName, users[1].DisplayName));
    }

    [Fact]
    public async Task SetPrimaryTeamAsync_And_VisibleUsersChecker_FollowTeamAdministration()
    {
        using var f = new ServerFactory();
        var us = f.Get<UserService>();
        var (a, m, x) = (await Seed(f, "a@x.com"), await Seed(f, "m@x.com"), await Seed(f, "x@x.com"));
        var teams = f.Get<TeamDatabase>();
        // a administers team 1, which has m as a member. m administers team 2, which has a and x
        // as members.
        await teams.SaveAsync(new Team(1, "T", [new(m.UserId, null)], [a.UserId]), default);
        await teams.SaveAsync(new Team(2, "U", [new(a.UserId, null), new(x.UserId, null)], [m.UserId]), default);
        // a may not take team 2, where it is only a member, nor the unknown team 9, but may take
        // team 1, which it administers.
        await Assert.ThrowsAsync<UiRequestHandlerException>(() => us.SetPrimaryTeamAsync(a.UserId, 2, default));
        await Assert.ThrowsAsync<UiRequestHandlerException>(() => us.SetPrimaryTeamAsync(a.UserId, 9, default));
        await us.SetPrimaryTeamAsync(a.UserId, 1, default);
        Assert.Equal(1, (await Load(f, a.UserId))!.PrimaryTeamId);
        // Passing null clears the primary team.
        Assert.Null((await us.SetPrimaryTeamAsync(a.UserId, null, default)).PrimaryTeamId);

        var checker = f.Get<VisibleUsersChecker>();
        // Without operations, a sees itself and m, a member of the team a administers, but not x.
        // A list of ids is filtered the same way, and an empty list gives an empty result.
        using (As(f, a))
        {
            Assert.Equal([a.UserId, m.UserId], (await checker.GetAllUsersVisibleToCurrentUserAsync()).Select(b => b.UserId));
            Assert.Equal([m.UserId], (await checker.GetUsersVisibleToCurrentUserAsync([m.UserId, x.UserId])).Select(b => b.UserId));
            Assert.Empty(await checker.GetUsersVisibleToCurrentUserAsync([]));
        }

        using (As(f, a, Operation.ViewUsers))
            Assert.Equal(3, (await checker.GetAllUsersVisibleToCurrentUserAsync()).Length);

        // This server's database is empty. With multitenancy on, even ViewUsers yields only the
        // current user and no other id.
        using var tenant = new ServerFactory(("Multitenancy:Enabled", "true"));
        checker = tenant.Get<VisibleUsersChecker>();
        using (As(tenant, a, Operation.ViewUsers))
        {
            Assert.Equal([a], await checker.GetAllUsersVisibleToCurrentUserAsync());
            Assert.Empty(await checker.GetUsersVisibleToCurrentUserAsync([m.UserId]));
        }
    }

    [Fact]
    public async Task UserOperations_FollowTheCurrentUserTheStateAndTheLicence()
    {
        using var f = new ServerFactory();
        var us = f.Get<UserService>();
        var (a, b) = (await us.CreateUserAsync(Own("a@x.com")), await us.CreateUserAsync(Own("b@x.com")));
        var w = (await us.GetOrCreateUserAsync(new WindowsUser("S-1", "w"))).ServerUser!;
        var ius = f.Get<IUserService>();
        // Order() sorts by the enum's values, so these lists follow ServerUserOperation's declared
        // order. On itself a may not Delete, and on the Windows user it has no ChangeEmail.
        var ops = await ius.GetUsersOperationsAsync(a.UserId, [a, b, w], default);
        Assert.Equal([Edit, ChangeEmail], ops[a.UserId].Order());
        Assert.Equal([Edit, Delete, ChangeEmail], ops[b.UserId].Order());
        Assert.Equal([Edit, Delete], ops[w.UserId].Order());
        // Asked for b alone, the allowed operations also include Deactivate.
        Assert.Equal([Edit, Deactivate, Delete, ChangeEmail], (await ius.GetAllowedOperationsAsync(a, b.UserId)).Order());
        // Activating b is refused while a is Active and allowed once a is deactivated.
        Assert.False(await us.HasPermissionAsync(a.UserId, b, Activate));

        await us.DeactivateUserAsync(a);
        Assert.True(await us.HasPermissionAsync(a.UserId, b, Activate));
    }

    [Fact]
    public async Task CreateTimelineErrorMessageAsync_NamesOwnerDeviceAndSchema_OrTheKeyAlone()
    {
        using var f = new ServerFactory();
        var u = await Seed(f, "a@x.com");
        await f.Get<DocumentDatabase>().SaveAsync("timelines", "tk", new Timeline("tk", u.UserId, "PC", new TimelineSchema(new TimelineSchemaType("Apps"))));
        var helper = f.Get<ErrorHelper>();
        var ex = new Exception("boom");
        // A known timeline is named with its key, owner username, device and schema type, followed
        // by the exception text. An unknown key gives the key alone.
        Assert.StartsWith("Error on timeline tk, a@x.com, PC, Apps. System.Exception: boom", await helper.CreateTimelineErrorMessageAsync(ex, "tk", default));
        Assert.StartsWith("Error on timeline zz. System.Exception: boom", await helper.CreateTimelineErrorMessageAsync(ex, "zz", default));
    }

    [Fact]
    public async Task WindowsUserDetails_TakeTheLookedUpName_OrNullOnTimeout()
    {
        // The lookup delegate receives the SID, so the name found is "S-1 Ann".
        var found = await new WindowsUser("S-1", "a", (sid, _) => Task.FromResult(sid + " Ann")).GetUserDetailsAsync(TimeSpan.FromSeconds(5), default);
        // The lookup takes longer than the 50 ms allowed, so the name is null while the username
        // is still given.
        var slow = await new WindowsUser("S-1", "a", async (_, t) => { await Task.Delay(5000, t); return "x"; })
            .GetUserDetailsAsync(TimeSpan.FromMilliseconds(50), default);
        Assert.Equal(("a", "S-1 Ann", "a", null), (found.Username, found.Name, slow.Username, slow.Name));
    }
}
