using Congregation.Core.Entities;

namespace Congregation.FieldService.Scheduling
{
    /// <summary> The built-in field-service schedule: who may host / conduct / operate what, the standing meeting times and vacancies, and the rows to fill. </summary>
    public sealed class FieldServiceSchedule
    {
        /// <summary> Days before today included in the schedule. </summary>
        public const int DaysBack = 28;

        /// <summary> Days after today included in the schedule. </summary>
        public const int DaysForward = 120;

        /// <summary>
        /// Ordered to match DayOfWeek, where Sunday is 0, so a DayOfWeek value indexes it directly.
        /// </summary>
        private static readonly string[] DayNames = ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];

        /// <summary>
        /// Exposed through CircuitOverseerVisits, which returns this same list instance rather than
        /// a copy.
        /// </summary>
        private List<CongregationEvent> _coVisits = [];

        /// <summary>
        /// Setters are private, so these lists are replaced only from inside this class; callers
        /// can still modify their contents.
        /// </summary>
        public List<Person> People { get; private set; } = [];
        public List<ServiceGroup> Groups { get; private set; } = [];
        public List<FieldServiceMeetingTime> Times { get; private set; } = [];
        /// <summary>
        /// Hosts, Conductors and Technicians hold the people eligible for each role.
        /// </summary>
        public List<Person> Hosts { get; private set; } = [];
        public List<Person> Conductors { get; private set; } = [];
        public List<Person> Technicians { get; private set; } = [];
        public string? KingdomHallAddress { get; private set; }
        public List<UnavailabilityEntry> Unavailability { get; private set; } = [];
        public List<CongregationEvent> CircuitOverseerVisits => _coVisits;
    }
}
