/*
 * Names another congregation by id, with an active flag and a record of when and by whom it was
 * last updated.
 */
namespace Congregation.Core.Entities;

public sealed class ExternalCongregation
{
    private readonly Guid _id;
    private string _name = null!;
    /// <summary>
    /// New instances start active unless the initializer says otherwise.
    /// </summary>
    private bool _isActive = true;
    private DateTimeOffset _updatedAt;
    private Guid _updatedBy;

    public required Guid Id { get => _id; init => _id = value; }
    public required string Name { get => _name; set => _name = value; }
    public bool IsActive { get => _isActive; set => _isActive = value; }
    public required DateTimeOffset UpdatedAt { get => _updatedAt; set => _updatedAt = value; }
    public required Guid UpdatedBy { get => _updatedBy; set => _updatedBy = value; }
}
