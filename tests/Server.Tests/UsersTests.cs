/*
 * Exercises UserService against a real server: each test resolves the service and its stores from
 * one ServerFactory, seeds state through helpers, calls the service, then reads the stores back.
 * Seeding goes straight to the user database, team and role databases, JSON file store and global
 * settings, so the service sees exactly what a test planted. Results are compared as tuples or as
 * sorted comma-joined values, so one Assert covers several fields and store order does not matter.
 * User 1 is the seeded admin, and users created afterwards get ids 2, 3 and so on.
 */
#pragma warning disable CA1416 // Windows-only in attribute, plain code here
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
using Xunit;
using static Oblatix.ManicTime.Server.Security.Operation;
using Op = Oblatix.ManicTime.Shared.Users.ServerUserOperation;

namespace Server.Tests;

// xunit makes an instance per test, so each test runs its own server on a fresh data folder.
public sealed class UsersTests : IDisposable
{
    /// <summary>
    /// Owns the server and its data folder; every helper resolves through it, so all of them share
    /// one state.
    /// </summary>
    private readonly ServerFactory _f = new();
    private readonly UserService _s;

    public UsersTests() => _s = _f.Resolve<UserService>();

    public void Dispose() => _f.Dispose();

    /// <summary>
    /// Admin is the seeded admin's user name (user 1); Pa is the productivity assignment table,
    /// seeded and read through the JSON store.
    /// </summary>
    private const string Admin = ServerFactory.AdminName, Pa = AssignmentUpdaterFactory.Table;

    /// <summary>
    /// The default lock secret is supplied because the first test expects creation without one to
    /// throw ArgumentException.
    /// </summary>
    private Task<ServerUser> Create(string name, string lockSecret = "L") =>
        _s.CreateUserAsync(_s.CreateUserSource(name, lockSecret: lockSecret));

    /// <summary>
    /// Includes users marked as deleted, so null means the record is gone, not just flagged;
    /// SingleOrDefault gives null for a missing id.
    /// </summary>
    private async Task<ServerUser?> Get(int id) =>
        (await _f.Resolve<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(id) with { IncludeMarkedAsDeleted = true }, default)).SingleOrDefault();

    /// <summary>
    /// Writes past UserService, so tests can plant Windows users, flagged-deleted users and
    /// duplicate names directly.
    /// </summary>
    private Task<ServerUser> Save(ServerUser user) => _f.Resolve<IUserDatabase>().SaveAsync(user, default);

    /// <summary>
    /// An unsaved Windows user keyed by its SID; its UserId is only assigned by Save.
    /// </summary>
    private static ServerUser Windows(string sid, string name) => ServerUser.CreateNew(UserType.Windows, sid, name, null, null, null, null, null, null, 0, null);

    /// <summary>
    /// Id 0 lets the database assign one, so each call is expected to add a separate team named T.
    /// </summary>
    private Task Team(params TeamMember[] members) => _f.Resolve<TeamDatabase>().SaveAsync(new Team(0, "T", members), default);

    /// <summary>
    /// UpdateAsync needs a result of type int from the lambda, so it returns 0 after appending.
    /// </summary>
    private Task Seed<T>(string table, params T[] records) =>
        _f.Resolve<JsonFileStore>().UpdateAsync<T, int>(table, list => { list.AddRange(records); return 0; });

    private Task<List<T>> Read<T>(string table) => _f.Resolve<JsonFileStore>().ReadAsync<T>(table);

    /// <summary>
    /// Only the user id matters; null stands for a row tied to no user.
    /// </summary>
    private static ProductivityAssignment Assignment(int? userId) => new(userId, "c", "p");

    private static Task Throws<T>(Func<Task> call) where T : Exception => Assert.ThrowsAsync<T>(call);

    /// <summary>
    /// Sorting first makes the result independent of store order; an empty sequence gives an empty
    /// string.
    /// </summary>
    private static string Join<T>(IEnumerable<T> items) => string.Join(",", items.Order());

    /// <summary>
    /// The value is stored only by CommitAsync, which runs before the using block disposes the
    /// updater; scope defaults to global.
    /// </summary>
    private async Task Set<T>(string key, T value, SettingsScope? scope = null)
    {
        using var updater = await _f.Resolve<GlobalAppSettings>().GetUpdaterAsync([scope ?? SettingsScopes.Global]);
        updater.Set(key, value);
        await updater.CommitAsync();
    }

    [Fact]
    public async Task CreateIsActiveOnlyBelowTheLicenceLimitAndRefusesInvalidSources()
    {
        // The seeded admin is active and has no lock secret, and it already fills the licence, so
        // the count is not below the limit.
        var admin = (await Get(1))!;
        Assert.Equal((UserType.ManicTime, Admin, false, null), (admin.UserType, admin.UserKey, admin.Archived, admin.LockSecret));
        Assert.False(await _s.IsUserCountBelowLicenseLimitAsync(default));

        // With no seat free the new user is stored archived; the key is the lower-cased name while
        // Username keeps its case.
        var bob = await Create("Bob@X.com", "lock-1");
        Assert.Equal((2, "ManicTime", "bob@x.com", "Bob@X.com", true), (bob.UserId, bob.UserType, bob.UserKey, bob.Username, bob.Archived));
        // The lock secret is stored encoded, and Decode returns the plain value.
        Assert.Equal("lock-1", SecretHasher.Decode((await Get(2))!.LockSecret!));
        // A missing lock secret, a name without @ and a display-name form are all refused.
        await Throws<ArgumentException>(() => _s.CreateUserAsync(_s.CreateUserSource("c@x.com")));
        await Throws<ArgumentException>(() => Create("carol"));
        await Throws<ArgumentException>(() => Create("Carol <c@x.com>"));

        // Deactivating the admin frees the only seat.
        Assert.True((await _s.DeactivateUserAsync(admin))!.Archived);
        // An unsaved user is not found, so deactivation returns null.
        Assert.Null(await _s.DeactivateUserAsync(Windows("S-1-0", "nobody")));
        Assert.True(await _s.IsUserCountBelowLicenseLimitAsync(default));
        // Once a seat is free, a new user is created active.
        Assert.False((await Create("c@x.com")).Archived);
    }

    [Fact]
    public async Task GetOrCreateCreatesOtherSourcesOnceAndFindsByTypeAndKey()
    {
        // The delegate is called with the SID and supplies display name and email; the new Windows
        // user starts archived.
        var first = await _s.GetOrCreateUserAsync(new WindowsUser("S-1-7", @"DOM\bob",
            (sid, _) => Task.FromResult<UserDetails?>(new UserDetails("Bob " + sid, "bob@dom.com"))), default);
        var bob = first.ServerUser;
        Assert.Equal((false, 2, "Windows", "S-1-7", @"DOM\bob", "Bob S-1-7", "bob@dom.com", true),
            (first.Existed, bob.UserId, bob.UserType, bob.UserKey, bob.Username, bob.DisplayName, bob.Email, bob.Archived));

        // The same SID finds the existing user: the username follows the new account name, the
        // display name stays, and no lookup is needed.
        var again = await _s.GetOrCreateUserAsync(new WindowsUser("S-1-7", @"DOM\robert"), default);
        Assert.Equal((true, 2, @"DOM\robert", "Bob S-1-7"), (again.Existed, again.ServerUser.UserId, (await Get(2))!.Username, again.ServerUser.DisplayName));
        // ManicTime users are never created on demand; an unknown one throws.
        await Throws<UserNotFoundException>(() => _s.GetOrCreateUserAsync(_s.CreateUserSource("no@x.com"), default));

        // Results follow input order: the new SID gets 3, then the admin, then the existing SID.
        var batch = await _s.GetOrCreateUsersAsync([new WindowsUser("S-9", @"DOM\ann"), _s.CreateUserSource(Admin), new WindowsUser("S-1-7", @"DOM\robert")], default);
        Assert.Equal("3,1,2", string.Join(",", batch.Select(u => u.UserId)));

        // ManicTime lookup ignores case; Windows users are found by SID whatever name is given.
        Assert.Equal(1, (await _s.GetAsync(_s.CreateUserSource(Admin.ToUpper()), default))!.UserId);
        Assert.Equal(3, (await _s.GetAsync(new WindowsUser("S-9", ""), default))!.UserId);
        Assert.Null(await _s.GetAsync(_s.CreateUserSource("no@x.com"), default));
    }

    [Fact]
    public async Task LockUnlockForgetResetAndExpireResets()
    {
        var hasher = _f.Resolve<PasswordHasher>();
        const string bob = "bob@x.com";
        await Create(bob, "L1");
        // mt builds a ManicTime source with password, token, cookie secret and reset secret;
        // forget requests a reset with secret R dated at.
        var mt = (string name, string? p, string? t, string? c, string? reset) => new ManicTimeUser(name, null, p, t, c, null, reset);
        var forget = (string name, DateTime? at) => _s.ForgetPasswordAsync(new ManicTimeUser(name, null, null, null, null, null, "R") { PasswordResetDate = at }, default);

        // Locking replaces the lock secret; an unknown user gives null and a missing lock secret
        // throws.
        Assert.Equal("L2", SecretHasher.Decode((await _s.LockUserAsync(_s.CreateUserSource(bob, lockSecret: "L2"), default))!.LockSecret!));
        Assert.Null(await _s.LockUserAsync(_s.CreateUserSource("no@x.com", lockSecret: "L"), default));
        await Throws<ArgumentException>(() => _s.LockUserAsync(_s.CreateUserSource(bob), default));
        Assert.Null(await forget(bob, DateTime.UtcNow)); // locked

        // Unlocking needs the current lock secret, and L1 was replaced by L2, so it returns null.
        Assert.Null(await _s.UnlockUserAsync(_s.CreateUserSource(bob, null, "P1", "T1", "C1", "L1"), default));
        var unlocked = (await _s.UnlockUserAsync(_s.CreateUserSource(bob, null, "P1", "T1", "C1", "L2"), default))!;
        Assert.True(hasher.VerifyPassword(unlocked.Password!, "P1"));
        // After unlock the lock secret is cleared and token and cookie secret are stored hashed;
        // the password is checked through PasswordHasher.
        Assert.Equal((null, SecretHasher.Hash("T1"), SecretHasher.Hash("C1")), (unlocked.LockSecret, unlocked.Token, unlocked.CookieSecret));
        await Throws<ArgumentException>(() => _s.UnlockUserAsync(_s.CreateUserSource(bob, lockSecret: "L2"), default));

        // 25 hours back, so this reset already counts as expired for the clean-up later on.
        var old = DateTime.UtcNow.AddHours(-25);
        // A reset without a date throws; with one, the secret is stored as its SHA-512 and the
        // date as given.
        await Throws<ArgumentException>(() => forget(bob, null));
        var forgot = (await forget(bob, old))!;
        Assert.Equal("R".ToSHA512(), forgot.PasswordResetSecret);
        Assert.Equal(old, forgot.PasswordResetDate);

        // The reset secret matches in the form the code compares: Base64 of its SHA-512.
        var base64 = SecretHasher.ToBase64("R".ToSHA512());
        // The raw secret does not match and gives null; the Base64 form sets the new password and
        // hashed token and clears both reset fields.
        Assert.Null(await _s.ResetPasswordAsync(mt(bob, "P2", "T2", "C2", "R"), default));
        var afterReset = (await _s.ResetPasswordAsync(mt(bob, "P2", "T2", "C2", base64), default))!;
        Assert.True(hasher.VerifyPassword(afterReset.Password!, "P2"));
        Assert.Equal((SecretHasher.Hash("T2"), null, null), (afterReset.Token, afterReset.PasswordResetSecret, afterReset.PasswordResetDate));
        // A missing token throws even with a matching secret.
        await Throws<ArgumentException>(() => _s.ResetPasswordAsync(mt(bob, "P2", null, "C2", base64), default));

        // A hard reset needs no reset secret; an unknown user gives null and a missing cookie
        // secret throws.
        var hard = (await _s.ResetPasswordHardAsync(mt(bob, "P3", "T3", "C3", null), default))!;
        Assert.True(hasher.VerifyPassword(hard.Password!, "P3"));
        Assert.Equal((SecretHasher.Hash("T3"), SecretHasher.Hash("C3")), (hard.Token, hard.CookieSecret));
        Assert.Null(await _s.ResetPasswordHardAsync(mt("no@x.com", "P", "T", "C", null), default));
        await Throws<ArgumentException>(() => _s.ResetPasswordHardAsync(mt(bob, "P", "T", null, null), default));

        // Resets older than a day are cleared, younger ones kept.
        await forget(bob, old);
        // 23 hours back is within the day, so the admin's reset survives the clean-up.
        await forget(Admin, DateTime.UtcNow.AddHours(-23));
        await _s.RemoveAllExpiredPasswordResetsAsync(default);
        Assert.Null((await Get(2))!.PasswordResetSecret);
        Assert.NotNull((await Get(1))!.PasswordResetSecret);
    }

    [Fact]
    public async Task ChangeEmailSetMailErrorSetPrimaryTeamAndWindowsPathsOffWindows()
    {
        var b = (await Create("bob@x.com")).UserId;
        var win = await Save(Windows("S-1-7", @"DOM\win"));
        await _s.UpdateNamesFromActiveDirectory([win], default); // ManicTime authentication: no directory lookup, no change
        var admin = (await Get(1))!;

        // For a ManicTime user the new address becomes both Username and UserKey, and the token is
        // cleared.
        await _s.ChangeUserEmailAsync(b, "rob@x.com");
        var rob = (await Get(b))!;
        Assert.Equal(("rob@x.com", "rob@x.com", null), (rob.Username, rob.UserKey, rob.Token));
        // The admin keeps its password hash while its token changes.
        await _s.ChangeUserEmailAsync(1, "boss@x.com");
        var boss = (await Get(1))!;
        Assert.Equal(("boss@x.com", admin.Password), (boss.UserKey, boss.Password));
        Assert.NotEqual(admin.Token, boss.Token); // an account with a password gets new tokens
        // For a Windows user only Email changes; record equality shows every other field is
        // untouched.
        await _s.ChangeUserEmailAsync(win.UserId, "win@x.com");
        Assert.Equal(win with { Email = "win@x.com" }, await Get(win.UserId));
        // An unknown id throws NotFoundException here.
        await Throws<NotFoundException>(() => _s.ChangeUserEmailAsync(99, "x@x.com"));

        // A mail error is set with text and cleared with null; the admin and this Windows user
        // have no lock secret and are refused.
        await _s.SetMailErrorAsync(b, default, "bounced");
        Assert.Equal("bounced", (await Get(b))!.MailError);
        await _s.SetMailErrorAsync(b, default, null);
        Assert.Null((await Get(b))!.MailError);
        await Throws<InvalidOperationException>(() => _s.SetMailErrorAsync(1, default, "x")); // no lock secret
        await Throws<InvalidOperationException>(() => _s.SetMailErrorAsync(win.UserId, default, "x"));
        // An unknown id throws ArgumentException, unlike ChangeUserEmailAsync.
        await Throws<ArgumentException>(() => _s.SetMailErrorAsync(99, default, "x"));

        // Both overloads set the primary team and return the saved user; null clears it, and an
        // unknown user gives null rather than throwing.
        Assert.Equal(5, (await _s.SetPrimaryTeamAsync(b, 5))!.PrimaryTeamId);
        Assert.Equal(6, (await _s.SetPrimaryTeamAsync(b, default, 6))!.PrimaryTeamId);
        Assert.Null((await _s.SetPrimaryTeamAsync(b, null))!.PrimaryTeamId);
        Assert.Null(await _s.SetPrimaryTeamAsync(99, 1));
        Assert.Null(await _s.SetPrimaryTeamAsync(99, default, 1));
    }

    [Fact]
    public async Task DeleteClearsTheUserFromEveryStore()
    {
        // Bob is seeded into every store that references a user, beside admin rows that must
        // survive.
        var b = (await Create("bob@x.com")).UserId;
        await Team(new(b, [ViewUsers]), new(1, []));
        await _f.Resolve<ServerRoleDatabase>().SaveAsync(new ServerRole(0, "R", [1, b], [ViewUsers]), default);
        await Seed("Leaves", new Leave(1, b, 1, default, default), new Leave(2, 1, 1, default, default));
        await Seed("AnnualLeaves", new AllowedLeave(1, b, 2026, 20), new AllowedLeave(2, 1, 2026, 20));
        await Seed("Notifications", new Notification(1, b, "x"), new Notification(2, 1, "y"));
        // The null-user row must stay; sorted, it joins as an empty first entry, giving ",1".
        await Seed(Pa, Assignment(b), Assignment(null), Assignment(1));
        await Seed("Timelines", new Timeline("k2", b, b.ToString(), "s", []), new Timeline("k1", 1, "1", "s", []));
        // These settings hold user ids inside JSON values: work-time entries limited to users and
        // per-user email reports.
        await Set("WorkTimeCustomWorkTime", new[] { new { LimitToUsers = new[] { b, 1 } }, new { LimitToUsers = new[] { 1 } } });
        await Set("EmailReports", new[] { new { UserId = b }, new { UserId = 1 } });
        // A user-scoped setting creates a per-user settings file that deletion must remove.
        await Set("Anything", 1, SettingsScopes.User(b));
        var settingsFile = Path.Combine(_f.DataDir, "Settings", $"User_{b}.json");
        Assert.True(File.Exists(settingsFile));
        var shots = Path.Combine(_f.DataDir, "Screenshots");
        // Screenshots live in per-user folders; only bob's is expected to go.
        Directory.CreateDirectory(Path.Combine(shots, "1"));
        Directory.CreateDirectory(Path.Combine(shots, $"{b}"));
        File.WriteAllText(Path.Combine(shots, $"{b}", "a.jpg"), "x");

        await _s.DeleteAsync(b, default);
        await _s.DeleteAsync(b, default); // gone now: nothing happens

        Assert.Null(await Get(b));
        Assert.Equal("1", Join((await _f.Resolve<TeamDatabase>().GetAllAsync(default)).Single().Members.Select(m => m.UserId)));
        Assert.Equal("1", Join((await _f.Resolve<ServerRoleDatabase>().GetAllAsync(default)).Single().UserIds));
        Assert.Equal(1, (await Read<Leave>("Leaves")).Single().UserId);
        Assert.Equal(1, (await _f.Resolve<AnnualLeaveDatabase>().GetAllAsync(default)).Single().OwnerId);
        Assert.Equal(1, (await Read<Notification>("Notifications")).Single().UserId);
        Assert.Equal(",1", Join((await Read<ProductivityAssignment>(Pa)).Select(a => a.UserId)));
        Assert.Equal("k1", (await _f.Resolve<ITimelineService>().GetTimelinesAsync(default)).Single().TimelineKey);
        var global = _f.Resolve<GlobalAppSettings>().GetSnapshot();
        // One work-time entry remains, limited to the admin; bob's email report entry is removed
        // whole.
        Assert.Equal("1", Join(global.GetWorkTimeCustomWorkTime().Single().LimitToUsers));
        Assert.Equal("[{\"UserId\":1}]", global.GetStored("EmailReports")!.ToJsonString());
        Assert.False(File.Exists(settingsFile));
        Assert.False(Directory.Exists(Path.Combine(shots, $"{b}")));
        Assert.True(Directory.Exists(Path.Combine(shots, "1")));

        // Users only marked as deleted are cleared by the clean-up job.
        var carol = await Save((await Create("c@x.com")).Delete());
        await Seed("Notifications", new Notification(3, carol.UserId, "z"));
        await _s.RemoveAllDeletedUserReferencesAsync(default);
        Assert.Null(await Get(carol.UserId));
        Assert.Equal(1, (await Read<Notification>("Notifications")).Single().UserId);
    }

    [Fact]
    public async Task DeactivateWithMultitenancyClearsTenantStoresAndAutomaticAssignments()
    {
        var bob = await Create("bob@x.com");
        const string Auto = "AutomaticCategoryAssignments";
        // With multitenancy on, deactivation removes the user outright and empties tenant-wide
        // tables.
        await Set("MultitenancyEnabled", true);
        await Seed("LeaveTypes", new LeaveType(1, "Holiday"));
        await Seed("TagCombinationLists", new TagCombinationList(1, "L", ["a"]));
        await Seed(Pa, Assignment(1));
        await Seed(Auto, new AutomaticAssignment(bob.UserId, "*", "c"), new AutomaticAssignment(1, "*", "c"));

        var unsaved = Windows("S-1", "x");
        // A user that was never saved is returned as the same instance.
        Assert.Same(unsaved, await _s.DeactivateAsync(unsaved, default));
        await _s.DeactivateAsync(bob, default);

        Assert.Null(await Get(bob.UserId));
        Assert.Empty(await Read<LeaveType>("LeaveTypes"));
        Assert.Empty(await Read<TagCombinationList>("TagCombinationLists"));
        Assert.Empty(await Read<ProductivityAssignment>(Pa));
        // Automatic assignments are filtered per user, so the admin's row remains.
        Assert.Equal(1, (await Read<AutomaticAssignment>(Auto)).Single().UserId);
    }

    [Fact]
    public async Task RenameDuplicateUsernamesBothForms()
    {
        async Task<string> Names(IEnumerable<ServerUser> users) =>
            string.Join(" ", await Task.WhenAll(users.Select(async u => (await Get(u.UserId))!.Username)));
        var dups = new List<ServerUser>();
        // Three names equal ignoring case are saved directly with distinct keys (name plus index)
        // so all three exist.
        foreach (var name in new[] { "d@x.com", "D@x.com", "D@X.com" })
            dups.Add(await Save(ServerUser.CreateNew("ManicTime", name + dups.Count, name, null, null, null, null, null, "L", 1, null)));
        // The first keeps its name; later duplicates get _old, then _old1.
        await _s.RenameDuplicateUsernames(default);
        Assert.Equal("d@x.com D@x.com_old D@X.com_old1", await Names(dups));

        // Windows duplicates share the part after the domain; each becomes domain\domain_name, and
        // the unique ann is left alone.
        var windows = await Task.WhenAll(new[] { Windows("S-1", @"m1\john"), Windows("S-2", @"m2\john"), Windows("S-3", @"m1\ann") }.Select(Save));
        await _s.RenameDuplicateUsernamesAsync(default);
        Assert.Equal(@"m1\m1_john m2\m2_john m1\ann", await Names(windows));
    }

    [Fact]
    public async Task AllowedOperationsFollowTheUserTheCurrentUserAndTheLicenceLimit()
    {
        var admin = (await Get(1))!;
        var bob = await Create("b@x.com");
        // All edit flags combined; operation sets below are compared as sorted joined strings.
        const Op edit = Op.EditGeneral | Op.EditEmail | Op.EditAuthentication | Op.EditSettings | Op.EditTimelines | Op.EditExceptions;

        // Only other, non-deleted users get an entry: admin is the current user and id 7 is
        // deleted; bob is inactive, so Activate rather than Deactivate.
        var all = await _s.GetAllowedOperationsAsync([admin, bob, bob with { UserId = 7, Deleted = true }], 1);
        Assert.Equal(2, all.Keys.Single());
        Assert.Equal(Join([edit, Op.Activate, Op.Delete]), Join(all[2]));
        // Seen by bob, the active admin may be deactivated.
        Assert.Equal(Join([edit, Op.Deactivate, Op.Delete]), Join(await _s.GetAllowedOperationsAsync(admin, 2)));
        await Throws<InvalidOperationException>(() => _s.GetAllowedOperationsAsync(admin, 1)); // no entry for oneself
        Assert.True(await _s.CheckAllowedOperationsAsync(bob, 1, Op.EditEmail));
        Assert.False(await _s.CheckAllowedOperationsAsync(bob, 1, Op.Deactivate));
        Assert.False(await _s.CheckAllowedOperationsAsync(admin, 1, Op.EditGeneral));

        // Windows imports sharing Spid and import password form one group.
        var w1 = await Save(Windows("S-1", "a") with { Source = ImportSource.Windows, Spid = "sp", AdsPath = "p", Archived = true });
        // Id 0 saves a second user sharing Spid; the group's first member gets edit and Activate,
        // the second only Delete.
        var w2 = await Save(w1 with { UserId = 0 });
        var group = await _s.GetAllowedOperationsAsync([w1, w2], w1.UserId);
        Assert.Equal($"{edit | Op.Activate} Delete", $"{group[w1.UserId].Single()} {group[w2.UserId].Single()}");
        // Beside user 1 the group may not edit email or authentication.
        var withAdmin = await _s.GetAllowedOperationsAsync([w1 with { UserId = 1 }, w1], w1.UserId);
        Assert.Equal(edit & ~(Op.EditEmail | Op.EditAuthentication) | Op.Activate, withAdmin[w1.UserId].Single());

        Op[] edits = [Op.EditGeneral, Op.EditSettings, Op.EditTimelines, Op.EditExceptions, Op.EditEmail, Op.EditAuthentication];
        // Resolve returns single flags and includes the current user: the admin may edit itself
        // but not delete itself.
        var resolved = await _s.ResolveUsersAllowedOperationsAsync([admin, bob], 1, default);
        Assert.Equal(Join(edits), Join(resolved[1]));
        Assert.Equal(Join([.. edits, Op.Delete]), Join(resolved[2]));
        // Seen by bob, the admin loses email and authentication edits, and a deleted bob gets no
        // operations.
        var asBob = await _s.ResolveUsersAllowedOperationsAsync([admin, bob with { Deleted = true }], 2, default);
        Assert.Equal(Join([.. edits[..4], Op.Deactivate, Op.Delete]), Join(asBob[1]));
        Assert.Empty(asBob[2]);

        Assert.True(await _s.AuthorizeUserOperationAsync(bob, Op.Delete, 1));
        // The admin may not delete itself, bob may not edit the admin's email, and bob cannot be
        // activated while the licence is full.
        Assert.False(await _s.AuthorizeUserOperationAsync(admin, Op.Delete, 1));
        Assert.False(await _s.AuthorizeUserOperationAsync(admin, Op.EditEmail, 2));
        Assert.False(await _s.AuthorizeUserOperationAsync(bob, Op.Activate, 1));
        await _s.DeactivateUserAsync(admin);
        Assert.True(await _s.AuthorizeUserOperationAsync(bob, Op.Activate, 1)); // a seat is free now
    }

    [Fact]
    public async Task VisibleUsersAreAllWithViewUsersElseOwnTeamsAndOnlyOneselfWithMultitenancy()
    {
        var u = new List<ServerUser> { (await Get(1))! };
        foreach (var name in new[] { "b@x.com", "c@x.com", "d@x.com" })
            u.Add(await Create(name));
        // Team one: 2 with ViewUsers plus 3; team two: 2 without it plus 4 with it.
        await Team(new(2, [ViewUsers]), new(3, []));
        await Team(new(2, [EditSettings]), new(4, [ViewUsers])); // 2 without ViewUsers in this one
        var checker = _f.Resolve<VisibleUsersChecker>();
        // RunAs makes user the current user with ops until disposed; null ids ask for all visible
        // users, otherwise the given ids are filtered.
        async Task<string> Visible(ServerUser user, int[]? ids, params Operation[] ops)
        {
            using var _ = _f.RunAs(user, ops);
            return Join((ids == null ? await checker.GetAllUsersVisibleToCurrentUserAsync() : await checker.GetUsersVisibleToCurrentUserAsync(ids)).Select(x => x.UserId));
        }

        // Global ViewUsers sees everyone; without it, 2 sees only team one, where it holds
        // ViewUsers as a team permission.
        Assert.Equal("1,2,3,4", await Visible(u[1], null, ViewUsers));
        Assert.Equal("2,3", await Visible(u[1], null));
        Assert.Equal("3", await Visible(u[1], [1, 3, 4]));
        // User 4 holds ViewUsers in team two and so sees that team's members, 2 and 4.
        Assert.Equal("2,4", await Visible(u[3], null));
        Assert.Equal("", await Visible(u[1], []));

        // Multitenancy limits a user to itself, even with ViewUsers.
        await Set("MultitenancyEnabled", true);
        Assert.Equal("2", await Visible(u[1], null, ViewUsers));
        Assert.Equal("", await Visible(u[1], [3], ViewUsers));
    }
}
