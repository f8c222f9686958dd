/*
 * Stores what one person may do in one duty category as four independent flags, with who last
 * changed them and when. PersonId and DutyCategory are fixed at creation. The flags stay settable.
 */
using System;

namespace Congregation.Core.Entities
{
    /// <summary>
    /// An assignment of duty assignment authorization to someone, allowing
    /// {View, Edit, Publish, Approve Swaps} for one duty category.
    /// </summary>
    public sealed class DutyCategoryPermission
    {
        private readonly Guid personId;
        private readonly DutyCategory dutyCategory;
        /// <summary>
        /// All four flags default to false, so a new permission grants nothing until set.
        /// </summary>
        private bool canView;
        /// <summary>
        /// canEdit backs CanEditSchedule, and canApprove backs CanApproveSwaps.
        /// </summary>
        private bool canEdit;
        private bool canPublish;
        private bool canApprove;
        private DateTimeOffset updatedAt;
        private Guid updatedBy;

        public required Guid PersonId { get => personId; init => personId = value; }
        public required DutyCategory DutyCategory { get => dutyCategory; init => dutyCategory = value; }
        /// <summary>
        /// No flag implies another, so CanPublish true with CanView false is stored as is.
        /// </summary>
        public bool CanView { get => canView; set => canView = value; }
        public bool CanEditSchedule { get => canEdit; set => canEdit = value; }
        public bool CanPublish { get => canPublish; set => canPublish = value; }
        public bool CanApproveSwaps { get => canApprove; set => canApprove = value; }
        public required DateTimeOffset UpdatedAt { get => updatedAt; set => updatedAt = value; }
        public required Guid UpdatedBy { get => updatedBy; set => updatedBy = value; }
    }
}
