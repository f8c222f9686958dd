/*
 * Kinds of congregation event; Other is value 0 and so the default. CongregationEventRules counts
 * CircuitAssembly, RegionalConvention, Convention and ConventionWeek as conventions.
 */
namespace Congregation.Core.Entities;

public enum CongregationEventType
{
    Other,
    CircuitAssembly,
    RegionalConvention,
    Memorial,
    CircuitOverseerVisit,
    SpecialMeeting,
    SpecialCampaign,
    MidweekMeeting,
    WeekendMeeting,
    DiscussionMeeting,
    PioneerMeeting,
    EldersMeeting,
    OutreachMeeting,
    MemorialService,
    ConventionWeek,
    Convention,
    FieldService,
    SpecialEvent,
    PublicTalkCoverage,
}
