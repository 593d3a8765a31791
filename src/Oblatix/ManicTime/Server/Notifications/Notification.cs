/*
 * A notification record with its Id and the owning user's Id.
 */
namespace Oblatix.ManicTime.Server.Notifications;

public record Notification(int Id, int UserId);
