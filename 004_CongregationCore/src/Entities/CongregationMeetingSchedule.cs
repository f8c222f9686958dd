/*
 * A mutable entity describing how one event type recurs: weekday, optional start time, active flag
 * and a horizon in days, plus who last changed it and when. The object initializer must supply
 * EventType, DayOfWeek, HorizonDays, UpdatedAt and UpdatedBy.
 */
using System;
using static System.DateTimeOffset;

namespace Congregation.Core.Entities
{
    /// <summary>
    /// Represents the normal recurring schedule for a meeting type.
    /// </summary>
    public sealed class CongregationMeetingSchedule
    {
        /// <summary>
        /// 90 days is about three months, and 548 days is about eighteen months. Nothing in this
        /// class reads these constants.
        /// </summary>
        public const int DefaultMidweekHorizonDays = 90;
        public const int DefaultWeekendHorizonDays = 548;

        private readonly EventType eventType;
        private DayOfWeek dayOfWeek;
        private TimeOnly? startTime;
        private bool isActive;
        private int horizonDays;
        private DateTimeOffset updatedAt;
        private Guid updatedBy;

        /// <summary>
        /// EventType is fixed after creation; every other field can be reassigned.
        /// </summary>
        public required EventType EventType { get => eventType; init => eventType = value; }
        public required DayOfWeek DayOfWeek { get => dayOfWeek; set => dayOfWeek = value; }
        /// <summary>
        /// Null means no start time has been set.
        /// </summary>
        public TimeOnly? StartTime { get => startTime; set => startTime = value; }
        public bool IsActive { get => isActive; set => isActive = value; }
        /// <summary>
        /// Values are stored as given, so zero or negative is accepted.
        /// </summary>
        public required int HorizonDays { get => horizonDays; set => horizonDays = value; }
        public required DateTimeOffset UpdatedAt { get => updatedAt; set => updatedAt = value; }
        public required Guid UpdatedBy { get => updatedBy; set => updatedBy = value; }
    }
}
