/*
 * Defines three notification states: inserted, shared and updated.
 */
namespace FenbeRio
{
    public enum NotificationStatus
    {
        Inserted,
        Shared,
        Updated
    }
}
