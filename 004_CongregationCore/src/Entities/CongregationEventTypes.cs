/*
 * Keeps one static table pairing each event type with its display label. Label looks a type up in
 * that table and falls back to the enum name, so every value yields some text even without a pair.
 */
namespace Congregation.Core.Entities
{
    /// <summary>
    /// Source of truth for all event types.
    /// </summary>
    public static class CongregationEventTypes
    {
        /// <summary>
        /// The array order is the order anyone enumerating All sees. Label returns the first
        /// matching pair, so a duplicated type would show only its first label.
        /// </summary>
        public static readonly (CongregationEventType Type, string Label)[] All =
{
            (CongregationEventType.MidweekMeeting,   "Midweek meeting"),
            (CongregationEventType.WeekendMeeting,   "Weekend meeting"),
            (CongregationEventType.CircuitOverseerVisit, "Circuit overseer visit"),
            (CongregationEventType.DiscussionMeeting,"Discussion meeting"),
            (CongregationEventType.PioneerMeeting,   "Pioneer Meeting"),
            (CongregationEventType.EldersMeeting,    "Elders Meeting"),
            (CongregationEventType.OutreachMeeting,  "Outreach Meeting"),
            (CongregationEventType.MemorialService,  "Memorial Service"),
            (CongregationEventType.ConventionWeek,   "Convention Week"),
            (CongregationEventType.Convention,       "Convention"),
            (CongregationEventType.FieldService,     "Field Service"),
            (CongregationEventType.SpecialEvent,     "Special Event"),
            (CongregationEventType.PublicTalkCoverage, "Public Talk Coverage"),
            (CongregationEventType.Other,            "Other"),
        };

        /// <summary>
        /// The listed label of a type; a type missing from <see cref="All"/> shows its enum name.
        /// </summary>
        public static string Label(CongregationEventType type)
        {
            // Linear scan over the fourteen pairs. For example, Label(PioneerMeeting) stops at the
            // fifth entry and returns "Pioneer Meeting".
            foreach (var (t, label) in All)
                if (t == type) return label;
            // Reached only when no pair matches. A defined enum value gives its identifier, while
            // an undefined numeric value gives its number as text.
            return type.ToString();
        }
    }
}
