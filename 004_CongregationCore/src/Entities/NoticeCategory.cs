/*
 * Two notice categories; Announcement is value 0 and so the default.
 */
namespace Congregation.Core.Entities;

public enum NoticeCategory
{
    Announcement,
    Document,
}
