/*
 * A mutable entity linking a role key to one optional person and up to two optional helpers, with
 * who last changed it and when. RoleKey is fixed at creation.
 */
using System;
using static System.DateTimeOffset;

namespace Congregation.Core.Entities
{
    /// <summary>
    /// Congregation Role Assignment entity
    /// </summary>
    public sealed class CongregationRoleAssignment
    {
        private readonly string roleKey;
        private string customTitle;
        private Guid? personId;
        private Guid? helper1Id;
        private Guid? helper2Id;
        private DateTimeOffset updatedAt;
        private Guid updatedBy;

        /// <summary>
        /// Required and init-only, so the assignment always names a role. Only the people attached
        /// to it change.
        /// </summary>
        public required string RoleKey { get => roleKey; init => roleKey = value; }
        public string CustomTitle { get => customTitle; set => customTitle = value; }
        /// <summary>
        /// Each person slot may be null, and nothing prevents the same id filling more than one
        /// slot.
        /// </summary>
        public Guid? PersonId { get => personId; set => personId = value; }
        public Guid? Helper1Id { get => helper1Id; set => helper1Id = value; }
        public Guid? Helper2Id { get => helper2Id; set => helper2Id = value; }
        public required DateTimeOffset UpdatedAt { get => updatedAt; set => updatedAt = value; }
        public required Guid UpdatedBy { get => updatedBy; set => updatedBy = value; }
    }
}
