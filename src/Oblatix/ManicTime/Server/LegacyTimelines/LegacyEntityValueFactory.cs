/*
 * Builds EntityValues for legacy folder, group, group list and activity resources and passes them
 * to EntityValues.CreateNonNullValues. Resource ids are mapped to entity ids through the supplied
 * dictionaries of Change objects keyed by resource id. Values read from text data come first, and
 * the fixed fields follow.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(FolderResource folder)
    {
        return EntityValues.CreateNonNullValues([
            new("name", folder.DisplayName),
            new("color", folder.Color),
            new("key", folder.DisplayKey),
        ]);
    }
    
    public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();
        // The display name is appended only when text data has no non-null "name", so a name from
        // text data takes precedence.
        if (values.All(a => a.Key != "name" || a.Value == null))
        {
            values = values.Append(new("name", group.DisplayName)).ToArray();
        }
        return EntityValues.CreateNonNullValues([
            ..values,
            new("color", group.Color),
            new("skipColor", group.SkipColor),
            new("icon16", group.Icon16),
            new("icon32", group.Icon32),
            new("folderId", group.FolderId != null ? folders[group.FolderId].EntityId : null),
            new("key", group.DisplayKey),
        ]);
    }
    
    public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
    {
        return EntityValues.CreateNonNullValues([
            new("color", groupList.Color),
            new("groupIds", groupList.GroupIds.Select(a => groups[a].EntityId).ToArray()),
        ]);
    }
    
    public static EntityValues? CreateActivity(ActivityResource activity, bool setName, Dictionary<string, Change> groups, Dictionary<string, Change> groupLists)
    {
        // An activity whose start and end do not form a valid interval produces null, so callers
        // must handle a null result.
        var timeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (timeInterval == null)
        {
            return null;
        }
        // When setName is false, "name" is appended with a null value; the order is text data,
        // then name, group, group list, isActive and the interval field.
        return EntityValues.CreateNonNullValues(LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData).Append(new KeyValuePair<string, object?>("name", setName ? activity.DisplayName : null)).Append(new KeyValuePair<string, object?>("groupId", activity.GroupId != null ? groups[activity.GroupId].EntityId : null)).Append(new KeyValuePair<string, object?>("groupListId", activity.GroupListId != null ? groupLists[activity.GroupListId].EntityId : null)).Append(new KeyValuePair<string, object?>("isActive", activity.IsActive)).Append(timeInterval.CreateFieldValue()).ToArray());
    }
}
