#pragma warning disable CA1416 // WindowsUser and the Windows rename are plain code off Windows too
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.ProductivityAndCategories;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Op = Oblatix.ManicTime.Shared.Users.ServerUserOperation;

namespace Server.Tests;

public class UsersTests
{
    private const Op Edit = Op.EditGeneral | Op.EditEmail | Op.EditAuthentication | Op.EditSettings | Op.EditTimelines | Op.EditExceptions;

    private static Task<ServerUser> Create(UserService s, string name, string lockSecret = "L") =>
        s.CreateUserAsync(s.CreateUserSource(name, lockSecret: lockSecret));

    private static async Task<ServerUser?> Get(ServerFactory f, int id) =>
        (await f.Resolve<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(id) with { IncludeMarkedAsDeleted = true }, default)).SingleOrDefault();

    private static Task<ServerUser> Save(ServerFactory f, ServerUser user) => f.Resolve<IUserDatabase>().SaveAsync(user, default);

    private static ServerUser Windows(string sid, string name) => ServerUser.CreateNew(UserType.Windows, sid, name, null, null, null, null, null, null, 0, null);

    private static Task Seed<T>(ServerFactory f, string table, params T[] records) =>
        f.Resolve<JsonFileStore>().UpdateAsync<T, int>(table, list => { list.AddRange(records); return 0; });

    private static Task<List<T>> Read<T>(ServerFactory f, string table) => f.Resolve<JsonFileStore>().ReadAsync<T>(table);

    private static async Task SetGlobal<T>(ServerFactory f, string key, T value)
    {
        using var updater = await f.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        updater.Set(key, value);
        await updater.CommitAsync();
    }

    [Fact]
    public async Task CreateSavesActiveOnlyBelowTheLicenceLimitAndRefusesInvalidSources()
    {
        using var f = new ServerFactory();
        var s = f.Resolve<UserService>();
        var admin = (await Get(f, 1))!;
        Assert.Equal((UserType.ManicTime, ServerFactory.AdminName, false, null), (admin.UserType, admin.UserKey, admin.Archived, admin.LockSecret));
        Assert.False(await s.IsUserCountBelowLicenseLimitAsync(default));

        var bob = await Create(s, "Bob@Example.com", "lock-1");
        Assert.Equal((2, "ManicTime", "bob@example.com", "Bob@Example.com", true), (bob.UserId, bob.UserType, bob.UserKey, bob.Username, bob.Archived));
        Assert.Equal("lock-1", SecretHasher.Decode((await Get(f, 2))!.LockSecret!));
        await Assert.ThrowsAsync<ArgumentException>(() => s.CreateUserAsync(s.CreateUserSource("carol@example.com")));
        await Assert.ThrowsAsync<ArgumentException>(() => Create(s, "carol"));
        await Assert.ThrowsAsync<ArgumentException>(() => Create(s, "Carol <carol@example.com>"));

        // Deactivating the admin frees the only seat, so the next user is active.
        Assert.True((await s.DeactivateUserAsync(admin))!.Archived);
        Assert.Null(await s.DeactivateUserAsync(Windows("S-1-0", "nobody")));
        Assert.True(await s.IsUserCountBelowLicenseLimitAsync(default));
        Assert.False((await Create(s, "carol@example.com")).Archived);
        Assert.Equal(3, (await f.Resolve<IUserDatabase>().GetAllUsersAsync(default)).Length);
    }

    [Fact]
    public async Task GetOrCreateCreatesOtherSourcesOnceAndFindsByTypeAndKey()
    {
        using var f = new ServerFactory();
        var s = f.Resolve<UserService>();
        var first = await s.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-7", @"DOM\bob",
            (sid, _) => Task.FromResult<UserDetails?>(new UserDetails("Bob " + sid, "bob@dom.com"))), default);
        Assert.False(first.Existed);
        var bob = first.ServerUser;
        Assert.Equal((2, "Windows", "S-1-5-21-7", @"DOM\bob", "Bob S-1-5-21-7", "bob@dom.com", true),
            (bob.UserId, bob.UserType, bob.UserKey, bob.Username, bob.DisplayName, bob.Email, bob.Archived));

        var again = await s.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-7", @"DOM\robert"), default);
        Assert.True(again.Existed);
        Assert.Equal((2, @"DOM\robert", "Bob S-1-5-21-7"), (again.ServerUser.UserId, (await Get(f, 2))!.Username, again.ServerUser.DisplayName));

        await Assert.ThrowsAsync<UserNotFoundException>(() => s.GetOrCreateUserAsync(s.CreateUserSource("ghost@example.com"), default));
        Assert.True((await s.GetOrCreateUserAsync(s.CreateUserSource(ServerFactory.AdminName), default)).Existed);

        var batch = await s.GetOrCreateUsersAsync([new WindowsUser("S-9", @"DOM\ann"), s.CreateUserSource(ServerFactory.AdminName), new WindowsUser("S-1-5-21-7", @"DOM\robert")], default);
        Assert.Equal([3, 1, 2], batch.Select(u => u.UserId));

        Assert.Equal(1, (await s.GetAsync(s.CreateUserSource(ServerFactory.AdminName.ToUpper()), default))!.UserId);
        Assert.Equal(3, (await s.GetAsync(new WindowsUser("S-9", ""), default))!.UserId);
        Assert.Null(await s.GetAsync(s.CreateUserSource("ghost@example.com"), default));
    }

    [Fact]
    public async Task LockUnlockForgetResetAndExpireResets()
    {
        using var f = new ServerFactory();
        var s = f.Resolve<UserService>();
        var hasher = f.Resolve<PasswordHasher>();
        const string bob = "bob@example.com";
        await Create(s, bob, "L1");

        Assert.Equal("L2", SecretHasher.Decode((await s.LockUserAsync(s.CreateUserSource(bob, lockSecret: "L2"), default))!.LockSecret!));
        Assert.Null(await s.LockUserAsync(s.CreateUserSource("ghost@example.com", lockSecret: "L"), default));
        await Assert.ThrowsAsync<ArgumentException>(() => s.LockUserAsync(s.CreateUserSource(bob), default));
        var reset = (string name, string secret, DateTime? at) => new ManicTimeUser(name, null, null, null, null, null, secret) { PasswordResetDate = at };
        Assert.Null(await s.ForgetPasswordAsync(reset(bob, "R", DateTime.UtcNow), default)); // locked

        Assert.Null(await s.UnlockUserAsync(s.CreateUserSource(bob, null, "P1", "T1", "C1", "L1"), default));
        var unlocked = (await s.UnlockUserAsync(s.CreateUserSource(bob, null, "P1", "T1", "C1", "L2"), default))!;
        Assert.Null(unlocked.LockSecret);
        Assert.True(hasher.VerifyPassword(unlocked.Password!, "P1"));
        Assert.Equal((SecretHasher.Hash("T1"), SecretHasher.Hash("C1")), (unlocked.Token, unlocked.CookieSecret));
        await Assert.ThrowsAsync<ArgumentException>(() => s.UnlockUserAsync(s.CreateUserSource(bob, lockSecret: "L2"), default));

        var old = DateTime.UtcNow.AddHours(-25);
        await Assert.ThrowsAsync<ArgumentException>(() => s.ForgetPasswordAsync(reset(bob, "R", null), default));
        var forgot = (await s.ForgetPasswordAsync(reset(bob, "R", old), default))!;
        Assert.Equal(("R".ToSHA512(), old), (forgot.PasswordResetSecret!, forgot.PasswordResetDate!.Value));
        Assert.Null(await s.ForgetPasswordAsync(reset("ghost@example.com", "R", old), default));

        // The reset secret is compared in the form the code compares: Base64 of its SHA-512.
        Assert.Null(await s.ResetPasswordAsync(new ManicTimeUser(bob, null, "P2", "T2", "C2", null, "R"), default));
        var base64 = SecretHasher.ToBase64("R".ToSHA512());
        var afterReset = (await s.ResetPasswordAsync(new ManicTimeUser(bob, null, "P2", "T2", "C2", null, base64), default))!;
        Assert.True(hasher.VerifyPassword(afterReset.Password!, "P2"));
        Assert.Equal((SecretHasher.Hash("T2"), null, null), (afterReset.Token, afterReset.PasswordResetSecret, afterReset.PasswordResetDate));
        await Assert.ThrowsAsync<ArgumentException>(() => s.ResetPasswordAsync(new ManicTimeUser(bob, null, "P2", null, "C2", null, base64), default));

        var hard = (await s.ResetPasswordHardAsync(new ManicTimeUser(bob, null, "P3", "T3", "C3", null, null), default))!;
        Assert.True(hasher.VerifyPassword(hard.Password!, "P3"));
        Assert.Equal((SecretHasher.Hash("T3"), SecretHasher.Hash("C3")), (hard.Token, hard.CookieSecret));
        Assert.Null(await s.ResetPasswordHardAsync(new ManicTimeUser("ghost@example.com", null, "P", "T", "C", null, null), default));
        await Assert.ThrowsAsync<ArgumentException>(() => s.ResetPasswordHardAsync(new ManicTimeUser(bob, null, "P", "T", null, null, null), default));

        // Resets older than a day are cleared, younger ones kept.
        await s.ForgetPasswordAsync(reset(bob, "R", old), default);
        await s.ForgetPasswordAsync(reset(ServerFactory.AdminName, "R", DateTime.UtcNow.AddHours(-23)), default);
        await s.RemoveAllExpiredPasswordResetsAsync(default);
        Assert.Equal((null, null), ((await Get(f, 2))!.PasswordResetSecret, (await Get(f, 2))!.PasswordResetDate));
        Assert.NotNull((await Get(f, 1))!.PasswordResetSecret);
    }

    [Fact]
    public async Task ChangeEmailSetMailErrorSetPrimaryTeamAndWindowsPathsOffWindows()
    {
        using var f = new ServerFactory();
        var s = f.Resolve<UserService>();
        var bob = await Create(s, "bob@example.com");
        var win = await Save(f, Windows("S-1-5-21-7", @"DOM\win"));
        var admin = (await Get(f, 1))!;

        await s.ChangeUserEmailAsync(bob.UserId, "robert@example.com");
        var changed = (await Get(f, bob.UserId))!;
        Assert.Equal(("robert@example.com", "robert@example.com", null), (changed.Username, changed.UserKey, changed.Token));
        await s.ChangeUserEmailAsync(1, "boss@example.com");
        var boss = (await Get(f, 1))!;
        Assert.Equal(("boss@example.com", admin.Password), (boss.UserKey, boss.Password));
        Assert.NotEqual(admin.Token, boss.Token); // an account with a password gets new tokens
        await s.ChangeUserEmailAsync(win.UserId, "win@example.com");
        Assert.Equal((@"DOM\win", "S-1-5-21-7", "win@example.com"), ((await Get(f, win.UserId))!.Username, (await Get(f, win.UserId))!.UserKey, (await Get(f, win.UserId))!.Email));
        await Assert.ThrowsAsync<NotFoundException>(() => s.ChangeUserEmailAsync(99, "x@example.com"));

        await s.SetMailErrorAsync(bob.UserId, default, "bounced");
        Assert.Equal("bounced", (await Get(f, bob.UserId))!.MailError);
        await s.SetMailErrorAsync(bob.UserId, default, null);
        Assert.Null((await Get(f, bob.UserId))!.MailError);
        await Assert.ThrowsAsync<InvalidOperationException>(() => s.SetMailErrorAsync(1, default, "x")); // no lock secret
        await Assert.ThrowsAsync<InvalidOperationException>(() => s.SetMailErrorAsync(win.UserId, default, "x"));
        await Assert.ThrowsAsync<ArgumentException>(() => s.SetMailErrorAsync(99, default, "x"));

        Assert.Equal(5, (await s.SetPrimaryTeamAsync(bob.UserId, 5))!.PrimaryTeamId);
        Assert.Equal(6, (await s.SetPrimaryTeamAsync(bob.UserId, default, 6))!.PrimaryTeamId);
        Assert.Equal(6, (await Get(f, bob.UserId))!.PrimaryTeamId);
        await s.SetPrimaryTeamAsync(bob.UserId, null);
        Assert.Null((await Get(f, bob.UserId))!.PrimaryTeamId);
        Assert.Null(await s.SetPrimaryTeamAsync(99, 1));
        Assert.Null(await s.SetPrimaryTeamAsync(99, default, 1));

        // With ManicTime authentication the directory is never asked, so nothing changes.
        var before = (await Get(f, win.UserId))!;
        await s.UpdateNamesFromActiveDirectory([before], default);
        Assert.Equal(before, await Get(f, win.UserId));
    }

    [Fact]
    public async Task DeleteClearsTheUserFromEveryStore()
    {
        using var f = new ServerFactory();
        var s = f.Resolve<UserService>();
        var bob = await Create(s, "bob@example.com");
        int b = bob.UserId;
        await f.Resolve<TeamDatabase>().SaveAsync(new Team(0, "T", [new(b, [Operation.ViewUsers]), new(1, [])]), default);
        await f.Resolve<ServerRoleDatabase>().SaveAsync(new ServerRole(0, "R", [1, b], [Operation.ViewUsers]), default);
        await Seed(f, "Leaves", new Leave(1, b, 1, new(2026, 1, 1), new(2026, 1, 2)), new Leave(2, 1, 1, new(2026, 1, 1), new(2026, 1, 2)));
        await Seed(f, "AnnualLeaves", new AllowedLeave(1, b, 2026, 20), new AllowedLeave(2, 1, 2026, 20));
        await Seed(f, "Notifications", new Notification(1, b, "x"), new Notification(2, 1, "y"));
        await Seed(f, AssignmentUpdaterFactory.Table, new ProductivityAssignment(b, "c", "p"), new ProductivityAssignment(null, "c", "p"), new ProductivityAssignment(1, "c", "p"));
        await Seed(f, "Timelines", new Timeline("k2", b, b.ToString(), "s", []), new Timeline("k1", 1, "1", "s", []));
        await SetGlobal(f, "WorkTimeCustomWorkTime", new[] { new { LimitToUsers = new[] { b, 1 } }, new { LimitToUsers = new[] { 1 } } });
        await SetGlobal(f, "EmailReports", new[] { new { UserId = b }, new { UserId = 1 } });
        using (var user = await f.Resolve<GlobalAppSettings>().GetUpdaterAsync([SettingsScopes.User(b)]))
        {
            user.Set("Anything", 1);
            await user.CommitAsync();
        }
        var settingsFile = Path.Combine(f.DataDir, "Settings", $"User_{b}.json");
        Assert.True(File.Exists(settingsFile));
        var shots = Path.Combine(f.DataDir, "Screenshots");
        Directory.CreateDirectory(Path.Combine(shots, b.ToString()));
        File.WriteAllText(Path.Combine(shots, b.ToString(), "a.jpg"), "x");
        Directory.CreateDirectory(Path.Combine(shots, "1"));

        await s.DeleteAsync(b, default);
        await s.DeleteAsync(b, default); // unknown now: nothing happens

        Assert.Null(await Get(f, b));
        Assert.Equal([1], (await f.Resolve<TeamDatabase>().GetAllAsync(default)).Single().Members.Select(m => m.UserId));
        Assert.Equal([1], (await f.Resolve<ServerRoleDatabase>().GetAllAsync(default)).Single().UserIds);
        Assert.Equal(1, (await Read<Leave>(f, "Leaves")).Single().UserId);
        Assert.Equal(1, (await f.Resolve<AnnualLeaveDatabase>().GetAllAsync(default)).Single().OwnerId);
        Assert.Equal(1, (await Read<Notification>(f, "Notifications")).Single().UserId);
        Assert.Equal([null, 1], (await Read<ProductivityAssignment>(f, AssignmentUpdaterFactory.Table)).Select(a => a.UserId));
        Assert.Equal("k1", (await f.Resolve<ITimelineService>().GetTimelinesAsync(default)).Single().TimelineKey);
        var global = f.Resolve<GlobalAppSettings>().GetSnapshot();
        Assert.Equal([1], global.GetWorkTimeCustomWorkTime().Single().LimitToUsers);
        Assert.Equal(1, global.Get<System.Text.Json.Nodes.JsonArray>("EmailReports").Single()!["UserId"]!.GetValue<int>());
        Assert.False(File.Exists(settingsFile));
        Assert.False(Directory.Exists(Path.Combine(shots, b.ToString())));
        Assert.True(Directory.Exists(Path.Combine(shots, "1")));

        // Users only marked as deleted are cleared by the clean-up job.
        var carol = await Save(f, (await Create(s, "carol@example.com")).Delete());
        await Seed(f, "Notifications", new Notification(3, carol.UserId, "z"));
        await s.RemoveAllDeletedUserReferencesAsync(default);
        Assert.Null(await Get(f, carol.UserId));
        Assert.Equal(1, (await Read<Notification>(f, "Notifications")).Single().UserId);
        Assert.NotNull(await Get(f, 1));
    }

    [Fact]
    public async Task DeactivateWithMultitenancyClearsTenantStoresAndAutomaticAssignments()
    {
        using var f = new ServerFactory();
        var s = f.Resolve<UserService>();
        var bob = await Create(s, "bob@example.com");
        await SetGlobal(f, "MultitenancyEnabled", true);
        await Seed(f, "LeaveTypes", new LeaveType(1, "Holiday"));
        await Seed(f, "TagCombinationLists", new TagCombinationList(1, "L", ["a"]));
        await Seed(f, AssignmentUpdaterFactory.Table, new ProductivityAssignment(1, "c", "p"));
        await Seed(f, "AutomaticCategoryAssignments", new AutomaticAssignment(bob.UserId, "*", "c"), new AutomaticAssignment(1, "*", "c"));

        var unsaved = Windows("S-1", "x");
        Assert.Same(unsaved, await s.DeactivateAsync(unsaved, default));
        await s.DeactivateAsync(bob, default);

        Assert.Null(await Get(f, bob.UserId));
        Assert.Empty(await Read<LeaveType>(f, "LeaveTypes"));
        Assert.Empty(await Read<TagCombinationList>(f, "TagCombinationLists"));
        Assert.Empty(await Read<ProductivityAssignment>(f, AssignmentUpdaterFactory.Table));
        Assert.Equal(1, (await Read<AutomaticAssignment>(f, "AutomaticCategoryAssignments")).Single().UserId);
    }

    [Fact]
    public async Task RenameDuplicateUsernamesBothForms()
    {
        using var f = new ServerFactory();
        var s = f.Resolve<UserService>();
        var dup = new[] { "dup@example.com", "DUP@example.com", "Dup@example.com" };
        var ids = new List<int>();
        foreach (var name in dup)
            ids.Add((await Save(f, ServerUser.CreateNew("ManicTime", name + ids.Count, name, null, null, null, null, null, "L", 1, null))).UserId);
        await s.RenameDuplicateUsernames(default);
        Assert.Equal(["dup@example.com", "DUP@example.com_old", "Dup@example.com_old1"], await Task.WhenAll(ids.Select(async id => (await Get(f, id))!.Username)));

        var john1 = await Save(f, Windows("S-1", @"m1\john"));
        var john2 = await Save(f, Windows("S-2", @"m2\john"));
        var ann = await Save(f, Windows("S-3", @"m1\ann"));
        await s.RenameDuplicateUsernamesAsync(default);
        Assert.Equal([@"m1\m1_john", @"m2\m2_john", @"m1\ann"], await Task.WhenAll(new[] { john1, john2, ann }.Select(async u => (await Get(f, u.UserId))!.Username)));
    }

    [Fact]
    public async Task AllowedOperationsFollowTheUserTheCurrentUserAndTheLicenceLimit()
    {
        using var f = new ServerFactory();
        var s = f.Resolve<UserService>();
        var admin = (await Get(f, 1))!;
        var bob = await Create(s, "bob@example.com");

        var all = await s.GetAllowedOperationsAsync([admin, bob, bob with { UserId = 7, Deleted = true }], 1);
        Assert.Equal([2], all.Keys);
        Assert.Equal([Edit, Op.Activate, Op.Delete], all[2].Order());
        Assert.Equal([Edit, Op.Deactivate, Op.Delete], (await s.GetAllowedOperationsAsync(admin, 2)).Order());
        await Assert.ThrowsAsync<InvalidOperationException>(() => s.GetAllowedOperationsAsync(admin, 1)); // no entry for oneself
        Assert.True(await s.CheckAllowedOperationsAsync(bob, 1, Op.EditEmail));
        Assert.False(await s.CheckAllowedOperationsAsync(bob, 1, Op.Deactivate));
        Assert.False(await s.CheckAllowedOperationsAsync(admin, 1, Op.EditGeneral));

        // Windows imports sharing Spid and import password form one group.
        var w1 = await Save(f, Windows("S-1", "a") with { Source = ImportSource.Windows, Spid = "sp", AdsPath = "p" });
        var w2 = await Save(f, Windows("S-2", "b") with { Source = ImportSource.Windows, Spid = "sp", AdsPath = "p" });
        var group = await s.GetAllowedOperationsAsync([w1, w2], w1.UserId);
        Assert.Equal([Op.Delete], group[w1.UserId]);
        Assert.Equal([Op.Delete], group[w2.UserId]);

        var edits = new[] { Op.EditGeneral, Op.EditSettings, Op.EditTimelines, Op.EditExceptions };
        var resolved = await s.ResolveUsersAllowedOperationsAsync([admin, bob], 1, default);
        Assert.Equal(edits.Append(Op.EditEmail).Append(Op.EditAuthentication).Order(), resolved[1].Order());
        Assert.Equal(edits.Append(Op.EditEmail).Append(Op.EditAuthentication).Append(Op.Delete).Order(), resolved[2].Order());
        var asBob = await s.ResolveUsersAllowedOperationsAsync([admin, bob with { Deleted = true }], 2, default);
        Assert.Equal(edits.Append(Op.Deactivate).Append(Op.Delete).Order(), asBob[1].Order());
        Assert.Empty(asBob[2]);

        Assert.True(await s.AuthorizeUserOperationAsync(bob, Op.Delete, 1));
        Assert.False(await s.AuthorizeUserOperationAsync(admin, Op.Delete, 1));
        Assert.False(await s.AuthorizeUserOperationAsync(admin, Op.EditEmail, 2));
        Assert.False(await s.AuthorizeUserOperationAsync(bob, Op.Activate, 1));
        await s.DeactivateUserAsync(admin);
        Assert.True(await s.AuthorizeUserOperationAsync(bob, Op.Activate, 1)); // a seat is free now
    }

    [Fact]
    public async Task VisibleUsersAreAllWithViewUsersElseOwnTeamsAndOnlyOneselfWithMultitenancy()
    {
        using var f = new ServerFactory();
        var s = f.Resolve<UserService>();
        var u = new List<ServerUser> { (await Get(f, 1))! };
        foreach (var name in new[] { "b@example.com", "c@example.com", "d@example.com" })
            u.Add(await Create(s, name));
        var teams = f.Resolve<TeamDatabase>();
        await teams.SaveAsync(new Team(0, "A", [new(2, [Operation.ViewUsers]), new(3, [])]), default);
        await teams.SaveAsync(new Team(0, "B", [new(2, [Operation.EditSettings]), new(4, [Operation.ViewUsers])]), default);
        var checker = f.Resolve<VisibleUsersChecker>();
        async Task<int[]> Visible(ServerUser user, int[]? ids, params Operation[] ops)
        {
            using var _ = f.RunAs(user, ops);
            return (await checker.GetUsersVisibleToCurrentUserAsync(ids)).Select(x => x.UserId).Order().ToArray();
        }

        Assert.Equal([1, 2, 3, 4], await Visible(u[1], null, Operation.ViewUsers));
        Assert.Equal([2, 3], await Visible(u[1], null));
        Assert.Equal([3], await Visible(u[1], [1, 3, 4]));
        Assert.Equal([4], await Visible(u[3], null));
        Assert.Empty(await Visible(u[1], []));
        using (f.RunAs(u[1]))
            Assert.Equal([2, 3], (await checker.GetAllUsersVisibleToCurrentUserAsync()).Select(x => x.UserId).Order());

        await SetGlobal(f, "MultitenancyEnabled", true);
        Assert.Equal([2], await Visible(u[1], null, Operation.ViewUsers));
        Assert.Empty(await Visible(u[1], [3], Operation.ViewUsers));
    }
}
