/*
 * Checks timeline handling on the server: merging a user's timeline into that owner's server tag
 * timeline, the per-key timeline update lock, and converting legacy resources and their XML text
 * data into change-log values. SetUpAsync seeds four timelines through ITimelineService and finds
 * the administrator. RunAs then sets a user context holding only the operations a test names, so
 * the permission checks in MyTimelinesControllerService can be exercised. DumpAsync serialises
 * every timeline in key order, which lets a refused call be shown to have changed nothing.
 */
using System.Dynamic;
using System.Text.Json;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class TimelinesTests
{
    /// <summary>
    /// Fixed base time, so tag values can be compared exactly across calls.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 11, 2, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a one-hour tag starting the given number of hours after T0; for example Tag(2, "B")
    /// covers T0+2h to T0+3h.
    /// </summary>
    private static TimelineTag Tag(int hour, string name, TagMode? mode = null) => new(T0.AddHours(hour), T0.AddHours(hour + 1), name, mode);

    /// <summary>Owner 2 has a server tag timeline "st2" and a timeline "src"; owner 3 has "st3"; owner 4 only "lone".</summary>
    private static async Task<(ITimelineService Timelines, MyTimelinesControllerService Service, ServerUser Admin)> SetUpAsync(ServerFactory factory)
    {
        var timelines = factory.Resolve<ITimelineService>();
        var ct = CancellationToken.None;
        // Owner 2 gets both a server tag timeline and an ordinary tag timeline, so a merge from
        // "src" has a target; owner 4's "lone" has none.
        await timelines.SaveTimelineAsync(new("st2", 2, "u2", ServerTagTimelineService.SchemaName, [Tag(0, "Old")]), ct);
        await timelines.SaveTimelineAsync(new("src", 2, "u2", ChangeLogSchemas.Tag.Type.Name, [Tag(1, "A"), Tag(2, "B")]), ct);
        await timelines.SaveTimelineAsync(new("st3", 3, "u3", ServerTagTimelineService.SchemaName, []), ct);
        await timelines.SaveTimelineAsync(new("lone", 4, "u4", ChangeLogSchemas.Tag.Type.Name, [Tag(3, "C")]), ct);
        // User 1 is the administrator created at startup.
        var admin = (await factory.Resolve<IUserDatabase>().GetAllUsersAsync(ct)).Single(u => u.UserId == 1);
        return (timelines, factory.Resolve<MyTimelinesControllerService>(), admin);
    }

    private static async Task<string> DumpAsync(ITimelineService timelines) =>
        JsonSerializer.Serialize((await timelines.GetTimelinesAsync(CancellationToken.None)).OrderBy(t => t.TimelineKey));

    [Fact]
    public async Task Merge_CopiesTagsAsFixedIntoOwnersServerTagTimeline_AndDeletesSource()
    {
        using var factory = new ServerFactory();
        var (timelines, service, admin) = await SetUpAsync(factory);
        using (factory.RunAs(admin, Operation.EditTimelines))
        {
            await service.MergeTimelineIntoServerTagTimelineAsync("src", CancellationToken.None);
        }

        var target = await timelines.GetTimelineAsync("st2", CancellationToken.None);
        // The tag already in the target keeps its null mode, and the merged tags are appended as
        // Fixed in their original order.
        Assert.Equal([Tag(0, "Old"), Tag(1, "A", TagMode.Fixed), Tag(2, "B", TagMode.Fixed)], target!.Tags);
        Assert.Null(await timelines.GetTimelineAsync("src", CancellationToken.None));
        // The other owner's server tag timeline receives nothing.
        Assert.Empty((await timelines.GetTimelineAsync("st3", CancellationToken.None))!.Tags);
    }

    [Fact]
    public async Task Merge_RefusesUnknownSource_MissingOrSameServerTagTimeline_AndCallerWithoutEditTimelines()
    {
        using var factory = new ServerFactory();
        var (timelines, service, admin) = await SetUpAsync(factory);
        var before = await DumpAsync(timelines);
        var ct = CancellationToken.None;

        using (factory.RunAs(admin, Operation.ViewUsers, Operation.EditSettings))
        {
            // Operations other than EditTimelines do not grant the merge.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.MergeTimelineIntoServerTagTimelineAsync("src", ct));
        }
        Assert.Equal(before, await DumpAsync(timelines));

        using (factory.RunAs(admin, Operation.EditTimelines))
        {
            // An unknown key gives NotFoundException; "lone" fails validation because owner 4 has
            // no server tag timeline, and "st2" fails because it is itself the server tag
            // timeline.
            await Assert.ThrowsAsync<NotFoundException>(() => service.MergeTimelineIntoServerTagTimelineAsync("missing", ct));
            await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("lone", ct));
            await Assert.ThrowsAsync<OperationValidationException>(() => service.MergeTimelineIntoServerTagTimelineAsync("st2", ct));
        }
        // The dump matches the earlier one, so none of the refused calls changed any timeline.
        Assert.Equal(before, await DumpAsync(timelines));
    }

    [Fact]
    public async Task TimelineLock_SerialisesOneKey_TimesOut_AndLeavesOtherKeysFree()
    {
        using var factory = new ServerFactory();
        var locks = factory.Resolve<TimelineLockService>();
        var ct = CancellationToken.None;
        // Key "a" is free, so the lock is taken at once; the timespan is only how long the call
        // may wait.
        var held = await locks.LockTimelineForUpdateAsync("a", TimeSpan.FromSeconds(1), ct);

        // A second request for the held key gives up with TimeoutException once its 50 ms are
        // over.
        await Assert.ThrowsAsync<TimeoutException>(() => locks.LockTimelineForUpdateAsync("a", TimeSpan.FromMilliseconds(50), ct));
        using var cancelled = new CancellationTokenSource();
        var waiting = locks.LockTimelineForUpdateAsync("a", TimeSpan.FromSeconds(10), cancelled.Token);
        cancelled.Cancel();
        // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
        (await locks.LockTimelineForUpdateAsync("b", TimeSpan.FromMilliseconds(50), ct)).Dispose();

        var next = locks.LockTimelineForUpdateAsync("a", TimeSpan.FromSeconds(10), ct);
        // The waiter stays pending while "a" is held, and it completes only after the holder is
        // disposed.
        Assert.False(next.IsCompleted);
        held.Dispose();
        (await next).Dispose();
    }

    [Fact]
    public void LegacyEntityValueFactory_MapsIdsThroughChanges_AndLeavesOutNulls()
    {
        var folder = LegacyEntityValueFactory.CreateFolder(new FolderResource { DisplayName = "F", DisplayKey = "fk" });
        // Name and key come from the display fields.
        Assert.Equal(new Dictionary<string, object> { ["name"] = "F", ["key"] = "fk" }, folder.Values);

        var folders = new Dictionary<string, Change> { ["f1"] = new(11) };
        var group = LegacyEntityValueFactory.CreateGroup(new GroupResource
        {
            TextData = "<TagGroupTextData><Name>FromText</Name><Notes>n</Notes></TagGroupTextData>",
            DisplayName = "Display", Color = "red", Icon16 = "i16", FolderId = "f1",
        }, folders);
        // The name and notes come from the text data and override DisplayName; the folder id "f1"
        // is replaced by the id of its Change, 11.
        Assert.Equal(new Dictionary<string, object>
        {
            ["name"] = "FromText", ["notes"] = "n", ["color"] = "red", ["skipColor"] = false, ["icon16"] = "i16", ["folderId"] = 11,
        }, group.Values);
        var plain = LegacyEntityValueFactory.CreateGroup(new GroupResource { TextData = "", DisplayName = "Display", SkipColor = true }, folders);
        // With empty text data the name falls back to DisplayName, and unset colour and icon
        // fields are left out rather than stored as null.
        Assert.Equal(new Dictionary<string, object> { ["name"] = "Display", ["skipColor"] = true }, plain.Values);

        var groups = new Dictionary<string, Change> { ["g1"] = new(21), ["g2"] = new(22) };
        var list = LegacyEntityValueFactory.CreateGroupList(new GroupListResource { GroupIds = ["g2", "g1"] }, groups);
        Assert.Equal(["groupIds"], list.Values.Keys);
        // Group ids are mapped in list order, so g2,g1 becomes 22,21.
        Assert.Equal([22, 21], (int[])list.Values["groupIds"]);

        var lists = new Dictionary<string, Change> { ["l1"] = new(31) };
        var activity = new ActivityResource
        {
            StartTime = T0, EndTime = T0.AddHours(1), DisplayName = "Act", GroupId = "g1", GroupListId = "l1", IsActive = true,
            TextData = "<TagActivityTextData><RelatedActivityId>7</RelatedActivityId></TagActivityTextData>",
        };
        // With true, the name is included; the related activity id is read from the text data, and
        // the group and list ids are mapped through their dictionaries.
        var named = LegacyEntityValueFactory.CreateActivity(activity, true, groups, lists)!.Values;
        Assert.Equal(["groupId", "groupListId", "isActive", "name", "relatedActivityId", "timeInterval"], named.Keys.Order());
        Assert.Equal((7, "Act", 21, 31, true), ((int)named["relatedActivityId"], (string)named["name"], (int)named["groupId"], (int)named["groupListId"], (bool)named["isActive"]));
        var interval = Assert.IsType<ActivityTimeInterval>(named["timeInterval"]);
        Assert.Equal((T0, T0.AddHours(1)), (interval.StartTime, interval.EndTime));

        activity.GroupId = activity.GroupListId = null;
        var unnamed = LegacyEntityValueFactory.CreateActivity(activity, false, groups, lists)!.Values;
        // With false the name is dropped, and null group and list ids leave their keys out.
        Assert.Equal(["isActive", "relatedActivityId", "timeInterval"], unnamed.Keys.Order());

        activity.EndTime = activity.StartTime;
        // An activity whose end equals its start yields no value set at all.
        Assert.Null(LegacyEntityValueFactory.CreateActivity(activity, true, groups, lists));
    }

    [Fact]
    public void LegacyEntityTextDataHelper_ReadsCamelCasedValues_AndWritesMappedSchemasBack()
    {
        const string xml = "\uFEFF<TagActivityTextData><Notes>hi</Notes><Empty/><Blank></Blank>"
            + "<IsOvernightActivity>true</IsOvernightActivity><RelatedActivityId>42</RelatedActivityId><CustomField>x</CustomField></TagActivityTextData>";
        // A leading BOM is accepted. A self-closing element and IsOvernightActivity produce no
        // value, while an explicitly empty element gives "". Names are camel-cased, and
        // RelatedActivityId becomes the number 42.
        Assert.Equal(
            [new("notes", "hi"), new("blank", ""), new("relatedActivityId", 42), new("customField", "x")],
            LegacyEntityTextDataHelper.GetValuesFromTextData(xml).ToArray());
        // A related id that does not parse as a number is kept as a string.
        Assert.Equal([new("relatedActivityId", "abc")],
            LegacyEntityTextDataHelper.GetValuesFromTextData("<R><RelatedActivityId>abc</RelatedActivityId></R>").ToArray());
        Assert.Empty(LegacyEntityTextDataHelper.GetValuesFromTextData(""));

        var other = new ExpandoObject();
        ((IDictionary<string, object?>)other)["customField"] = "x";
        var written = LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Tag.Type.Name, "Activity", 42, "hi", other);
        // The root element is named after the schema and entity kind. Extra fields come first,
        // then RelatedActivityId and then Notes, and reading the result back yields the same
        // values.
        Assert.Equal("<TagActivityTextData><CustomField>x</CustomField><RelatedActivityId>42</RelatedActivityId><Notes>hi</Notes></TagActivityTextData>", written);
        Assert.Equal([new("customField", "x"), new("relatedActivityId", 42), new("notes", "hi")],
            LegacyEntityTextDataHelper.GetValuesFromTextData(written!).ToArray());
        Assert.Equal("<ApplicationGroupTextData><CustomField>x</CustomField></ApplicationGroupTextData>",
            LegacyEntityTextDataHelper.GetTextDataFromGroup(ChangeLogSchemas.Application.Type.Name, "Group", other));
        Assert.Equal("<DocumentActivityTextData><Notes>n</Notes></DocumentActivityTextData>",
            LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Document.Type.Name, "Activity", null, "n", null));
        Assert.StartsWith("<ComputerUsageGroupTextData>", LegacyEntityTextDataHelper.GetTextDataFromGroup(ChangeLogSchemas.ComputerUsage.Type.Name, "Group", other));

        // An unmapped schema gives null, and so does an activity with no notes, no related id and
        // no extra fields.
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup("Other/Schema", "Group", other));
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Tag.Type.Name, "Activity", null, null, new ExpandoObject()));
    }
}
