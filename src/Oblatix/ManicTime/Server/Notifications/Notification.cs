/*
 * A message for one user, kept in the Notifications table.
 */
namespace Oblatix.ManicTime.Server.Notifications;

public record Notification(int Id, int UserId, string Message);
