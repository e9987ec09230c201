/*
 * Deletes records in the "Notifications" JSON table; DeleteAllForUser removes every one with that
 * UserId in one locked rewrite.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.Notifications;

public class NotificationService(JsonFileStore store)
{
    private const string Table = "Notifications";

    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) =>
        store.UpdateAsync<Notification, int>(Table, notifications => notifications.RemoveAll(n => n.UserId == userId), cancellationToken);
}
