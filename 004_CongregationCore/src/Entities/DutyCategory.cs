/*
 * Duty categories and sections; DutyCategoryPermissionExtensions.AllowedSections maps each
 * category to its permitted DutySection values.
 */
namespace Congregation.Core.Entities;

public enum DutyCategory
{
    Meeting,
    Cleaning,
    FieldService,
    Other,
}

public enum DutySection
{
    MidweekTreasures,
    MidweekMinistry,
    MidweekLiving,
    Weekend,
    FieldService,
    Tasks,
    Cleaning,
    Snack,
    Chair,
    Microphone,
    Video,
    Driver,
    RequestMic,
}
