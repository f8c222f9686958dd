using System;

namespace Congregation.Core.Entities
{
    /// <summary>
    /// Co-meeting attendance slot used to track desired Pioneer Service
    /// coverage. Domain primitive only; depends on .NET framework defined
    /// value types only.
    /// </summary>
    public sealed record CoPioneerMeetingSlot
    {
        public DayOfWeek Day { get; init; }
        public TimeOnly Time { get; init; }
        public Guid? HostId { get; init; }
        public bool HostIsKingdomHall { get; init; }

        /// <summary>
        /// Because the record declares an explicit constructor and no parameterless one, every
        /// creation path must supply Day, Time and HostId; init accessors still allow
        /// with-expressions to replace single values.
        /// </summary>
        public CoPioneerMeetingSlot(DayOfWeek Day, TimeOnly Time, Guid? HostId, bool HostIsKingdomHall = false)
        {
            this.Day = Day;
            this.Time = Time;
            this.HostId = HostId;
            this.HostIsKingdomHall = HostIsKingdomHall;
        }

        /// <summary>
        /// Order matches the constructor, so positional patterns and tuple deconstruction line up
        /// with creation arguments.
        /// </summary>
        public void Deconstruct(out DayOfWeek Day, out TimeOnly Time, out Guid? HostId, out bool HostIsKingdomHall)
        {
            Day = this.Day;
            Time = this.Time;
            HostId = this.HostId;
            HostIsKingdomHall = this.HostIsKingdomHall;
        }
    }
}
