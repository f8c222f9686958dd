/*
 * An immutable slot record for a weekday and time, with an optional host id and a flag for hosting
 * at the Kingdom Hall. Because it is a record, two slots holding the same four values compare
 * equal.
 */
using System;

namespace Congregation.Core.Entities
{
    /// <summary>
    /// Co-meeting attendance slot used to track desired Elders and regular servants
    /// attendance. Domain primitive.
    /// </summary>
    public sealed record CoEldersMeetingSlot
    {
        public DayOfWeek Day { get; init; }
        public TimeOnly Time { get; init; }
        public Guid? HostId { get; init; }
        public bool HostIsKingdomHall { get; init; }

        /// <summary>
        /// Callers may omit the last argument, so HostIsKingdomHall is false. HostId may be null.
        /// </summary>
        public CoEldersMeetingSlot(DayOfWeek Day, TimeOnly Time, Guid? HostId, bool HostIsKingdomHall = false)
        {
            this.Day = Day;
            this.Time = Time;
            this.HostId = HostId;
            this.HostIsKingdomHall = HostIsKingdomHall;
        }

        /// <summary>
        /// Outputs come in constructor order, so var (day, time, host, atHall) = slot mirrors
        /// construction.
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
