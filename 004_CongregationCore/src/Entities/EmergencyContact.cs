/*
 * Describes one emergency contact belonging to a person, with an optional name and contact
 * details, an optional link to another person record and a sort position.
 */
namespace Congregation.Core.Entities;

public sealed class EmergencyContact
{
    private readonly Guid _id;
    private Guid _personId;
    private string? _name;
    private string? _mobile;
    private string? _phone;
    private string? _email;
    private string? _relationship;
    private string? _notes;
    private bool _isCongregationMember;
    /// <summary>
    /// Independent of IsCongregationMember: nothing here sets one from the other, so a contact can
    /// be flagged as a member with no linked id, or the reverse.
    /// </summary>
    private Guid? _linkedPersonId;
    /// <summary>
    /// Defaults to 0, so contacts created without it share the same position.
    /// </summary>
    private int _orderIndex;

    public required Guid Id { get => _id; init => _id = value; }
    public required Guid PersonId { get => _personId; set => _personId = value; }
    public string? Name { get => _name; set => _name = value; }
    public string? Mobile { get => _mobile; set => _mobile = value; }
    public string? Phone { get => _phone; set => _phone = value; }
    public string? Email { get => _email; set => _email = value; }
    public string? Relationship { get => _relationship; set => _relationship = value; }
    public string? Notes { get => _notes; set => _notes = value; }
    public bool IsCongregationMember { get => _isCongregationMember; set => _isCongregationMember = value; }
    public Guid? LinkedPersonId { get => _linkedPersonId; set => _linkedPersonId = value; }
    public int OrderIndex { get => _orderIndex; set => _orderIndex = value; }
}
