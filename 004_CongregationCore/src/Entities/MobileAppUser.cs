/*
 * Pairs a person's Guid with a PIN, a delegate flag and audit stamps; the Guid is fixed once set
 * in the initializer, while everything else stays writable.
 */
namespace Congregation.Core.Entities;

public sealed class MobileAppUser
{
    private readonly Guid m_PersonId;
    private string m_Pin = "";
    private bool m_Delegate;
    private DateTimeOffset m_UpdatedAt;
    private Guid m_UpdatedBy;

    public required Guid PersonId { get => m_PersonId; init => m_PersonId = value; }
    public string Pin { get => m_Pin; set => m_Pin = value; }
    public bool Delegate { get => m_Delegate; set => m_Delegate = value; }
    public required DateTimeOffset UpdatedAt { get => m_UpdatedAt; set => m_UpdatedAt = value; }
    public required Guid UpdatedBy { get => m_UpdatedBy; set => m_UpdatedBy = value; }
}
