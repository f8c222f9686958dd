/*
 * Maps a duty category to the duty sections it may use, building a new array on each call. Meeting
 * gives the three midweek sections and Weekend; FieldService and Cleaning give one section each;
 * Other or any undeclared value gives seven. Snack, Chair, Microphone, Video, Driver and
 * RequestMic appear in none of these lists.
 */
using Congregation.Core.Entities;

namespace Congregation.Core.Permissions;

public static class DutyCategoryPermissionExtensions
{
    public static DutySection[] AllowedSections(this DutyCategory category) =>
        category switch
        {
            DutyCategory.Meeting =>
            [
                DutySection.MidweekTreasures,
                DutySection.MidweekMinistry,
                DutySection.MidweekLiving,
                DutySection.Weekend,
            ],
            DutyCategory.FieldService => [DutySection.FieldService],
            DutyCategory.Cleaning => [DutySection.Cleaning],
            _ =>
            [
                DutySection.MidweekTreasures,
                DutySection.MidweekMinistry,
                DutySection.MidweekLiving,
                DutySection.Weekend,
                DutySection.FieldService,
                DutySection.Tasks,
                DutySection.Cleaning,
            ],
        };
}
