/*
 * Builds entity value sets for legacy folders, groups, group lists and activities. Resource string
 * ids that refer to folders, groups and group lists are mapped to entity ids through the supplied
 * Change dictionaries. Those entities must already be present, or the lookup throws
 * KeyNotFoundException. Group and activity values start from the fields parsed from their text
 * data.
 */
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(FolderResource folder)
    {
        return EntityValues.CreateNonNullValues(
            new KeyValuePair<string, object>("name", folder.DisplayName),
            new KeyValuePair<string, object>("color", folder.Color),
            new KeyValuePair<string, object>("key", folder.DisplayKey)
        );
    }

    public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        var data = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();

        // DisplayName is added only when the text data gave no "name" with a non-null value. If
        // the text data does hold a name, that name is kept.
        if (data.All(a => a.Key != "name" || a.Value == null))
        {
            data = data.Append(new KeyValuePair<string, object>("name", group.DisplayName)).ToArray();
        }

        // folderId maps the folder's string id to its entity id. If the group has no folder, null
        // is passed instead.
        data = data
            .Append(new KeyValuePair<string, object>("color", group.Color))
            .Append(new KeyValuePair<string, object>("skipColor", group.SkipColor))
            .Append(new KeyValuePair<string, object>("icon16", group.Icon16))
            .Append(new KeyValuePair<string, object>("icon32", group.Icon32))
            .Append(new KeyValuePair<string, object>("folderId", group.FolderId != null ? folders[group.FolderId].EntityId : (int?)null))
            .Append(new KeyValuePair<string, object>("key", group.DisplayKey))
            .ToArray();

        return EntityValues.CreateNonNullValues(data);
    }

    public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
    {
        // Every id in GroupIds must be a key in groups, or the lookup throws.
        return EntityValues.CreateNonNullValues(
            new KeyValuePair<string, object>("color", groupList.Color),
            new KeyValuePair<string, object>("groupIds", groupList.GroupIds.Select(a => groups[a].EntityId).ToArray())
        );
    }

    public static EntityValues? CreateActivity(ActivityResource activity, bool setName, 
        Dictionary<string, Change> groups, 
        Dictionary<string, Change> groupLists)
    {
        // An activity whose start and end times do not form a valid interval returns null and
        // produces no values.
        var interval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (interval == null)
        {
            return null;
        }
        // The name is supplied only when setName is true. These fields are appended after the
        // text-data fields, and groupId and groupListId are resolved through their dictionaries in
        // the same way as folderId.
        return EntityValues.CreateNonNullValues(LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
            .Append(new KeyValuePair<string, object>("name", setName ? activity.DisplayName : null))
            .Append(new KeyValuePair<string, object>("groupId", activity.GroupId != null ? groups[activity.GroupId].EntityId : (int?)null))
            .Append(new KeyValuePair<string, object>("groupListId", activity.GroupListId != null ? groupLists[activity.GroupListId].EntityId : (int?)null))
            .Append(new KeyValuePair<string, object>("isActive", activity.IsActive))
            .Append(interval.CreateFieldValue())
            .ToArray());
    }
}
