/*
 * An immutable outreach slot record for a weekday and time. It carries two enum choices and
 * optional companion and target ids. Slots with equal values compare equal, and a changed copy is
 * made with a with expression.
 */
using System;

namespace Congregation.Core.Entities
{
    /// <summary>
    /// Co-meeting attendance slot used to track outreach coverage across the year.
    /// Domain primitive only; depends only on .NET framework-defined value types.
    /// </summary>
    public sealed record CoOutreachSlot
    {
        public DayOfWeek Day { get; init; }
        public TimeOnly Time { get; init; }
        public CoOutreachWith With { get; init; }
        public CoOutreachType Type { get; init; }
        public Guid? CompanionId { get; init; }
        public Guid? TargetId { get; init; }

        /// <summary>
        /// CompanionId must be passed but may be null. TargetId may be omitted, which leaves it
        /// null, since default of Guid? is null.
        /// </summary>
        public CoOutreachSlot (DayOfWeek Day, TimeOnly Time,
            CoOutreachWith With, CoOutreachType Type,
            Guid? CompanionId, Guid? TargetId =default)
        {
            this.Day = Day;
            this.Time = Time;
            this.With = With;
            this.Type = Type;
            this.CompanionId = CompanionId;
            this.TargetId = TargetId;
        }

        /// <summary>
        /// The six outputs follow constructor order, so a slot can be deconstructed and rebuilt
        /// unchanged.
        /// </summary>
        public void Deconstruct(out DayOfWeek Day, out TimeOnly Time,
            out CoOutreachWith With, out CoOutreachType Type,
            out Guid? CompanionId, out Guid? TargetId)
        {
            Day = this.Day;
            Time = this.Time;
            With = this.With;
            Type = this.Type;
            CompanionId = this.CompanionId;
            TargetId = this.TargetId;
        }
    }
}
