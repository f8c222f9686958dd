/*
 * A mutable congregation profile entity. Id and Code are fixed through init accessors. Every other
 * member is a settable wrapper over a private field with no validation, trimming or null checks.
 * The initializer must supply Id, Code, UpdatedAt and UpdatedBy. The other string properties may
 * stay null. GenerateCode produces a value for Code using nine cryptographically random digits.
 */
using System;
using static System.DateTimeOffset;

namespace Congregation.Core.Entities
{
    /// <summary>
    /// Congregation's profile entity
    /// </summary>
    public sealed class CongregationProfile
    {
        private readonly Guid id;
        private readonly string code;
        private string name;
        private string number;
        private string language;
        private string country;
        private string kingdomHallAddress;
        private string latitude;
        private string longitude;
        private string meetingSoftware;
        private string meetingPhone;
        private string meetingLink;
        private string meetingId;
        private string meetingPassword;
        private string districtName;
        private string circuitOverseerName;
        private string circuitOverseerWifeName;
        private string circuitOverseerPhone;
        private string circuitOverseerEmail;
        private bool requireAssignmentConfirmations;
        private DateTimeOffset updatedAt;
        private Guid updatedBy;

        /// <summary>
        /// Id and Code are set once at creation; the remaining fields may be
        /// replaced at any time.
        /// </summary>
        public required Guid Id { get => id; init => id = value; }
        /// <summary>
        /// Code is a string, so a generated value such as "004518273" keeps its leading zeros. Each
        /// digit comes from RandomNumberGenerator.GetInt32(10), which gives 0 to 9. Adding it to
        /// '0' gives the digit's character, for 10^9 possible codes.
        /// </summary>
        public required string Code { get => code; init => code = value; }

        /// <summary>A new congregation code: nine random digits, shown as 3-3-3 when joining.</summary>
        public static string GenerateCode() =>
            string.Concat(Enumerable.Range(0, 9).Select(_ => (char)('0' + System.Security.Cryptography.RandomNumberGenerator.GetInt32(10))));

        /// <summary>
        /// Any value assigned, including null or an empty string, is stored unchanged.
        /// </summary>
        public string Name { get => name; set => name = value; }
        public string Number { get => number; set => number = value; }
        public string Language { get => language; set => language = value; }
        public string Country { get => country; set => country = value; }
        public string KingdomHallAddress { get => kingdomHallAddress; set => kingdomHallAddress = value; }

        /// <summary>
        /// Coordinates are held as text, so no numeric parsing or range check happens here.
        /// </summary>
        public string Latitude { get => latitude; set => latitude = value; }
        public string Longitude { get => longitude; set => longitude = value; }

        /// <summary>
        /// These five online meeting details are independent strings, and nothing ties one to
        /// another.
        /// </summary>
        public string MeetingSoftware { get => meetingSoftware; set => meetingSoftware = value; }
        public string MeetingPhone { get => meetingPhone; set => meetingPhone = value; }
        public string MeetingLink { get => meetingLink; set => meetingLink = value; }
        public string MeetingId { get => meetingId; set => meetingId = value; }
        public string MeetingPassword { get => meetingPassword; set => meetingPassword = value; }

        public string DistrictName { get => districtName; set => districtName = value; }
        /// <summary>
        /// Circuit overseer contact details are stored as free text with no format checks on phone
        /// or email.
        /// </summary>
        public string CircuitOverseerName { get => circuitOverseerName; set => circuitOverseerName = value; }
        public string CircuitOverseerWifeName { get => circuitOverseerWifeName; set => circuitOverseerWifeName = value; }
        public string CircuitOverseerPhone { get => circuitOverseerPhone; set => circuitOverseerPhone = value; }
        public string CircuitOverseerEmail { get => circuitOverseerEmail; set => circuitOverseerEmail = value; }

        /// <summary>
        /// Defaults to false when the initializer leaves it out.
        /// </summary>
        public bool RequireAssignmentConfirmations { get => requireAssignmentConfirmations; set => requireAssignmentConfirmations = value; }

        /// <summary>
        /// No setter in this class updates these audit fields, so code changing another property
        /// must set them itself.
        /// </summary>
        public required DateTimeOffset UpdatedAt { get => updatedAt; set => updatedAt = value; }
        public required Guid UpdatedBy { get => updatedBy; set => updatedBy = value; }
    }
}
