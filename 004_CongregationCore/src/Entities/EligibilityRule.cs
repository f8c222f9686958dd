using System.Collections.Generic;

namespace Congregation.Core.Entities
{
    /// <summary>
    /// Defines which congregation roles and/or genders are eligible for a specific task.
    /// </summary>
    public sealed class EligibilityRule
    {
        private List<CongregationRole> allowedRoles;
        private List<Gender> allowedGenders;

        /// <summary>
        /// Both lists are stored by reference and start as null until assigned.
        /// </summary>
        public List<CongregationRole> AllowedRoles { get => allowedRoles; set => allowedRoles = value; }
        public List<Gender> AllowedGenders { get => allowedGenders; set => allowedGenders = value; }
    }
}
