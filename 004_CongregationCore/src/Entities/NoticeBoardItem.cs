/*
 * Describes one notice entry with a category, title, body, link, optional display and expiry dates
 * and an ordinal, plus audit stamps; only the Id is fixed after initialization.
 */
namespace Congregation.Core.Entities;

public sealed class NoticeBoardItem
{
    private readonly Guid m_Id;
    private NoticeCategory m_Category;
    private string m_Title = "";
    private string m_Body = "";
    /// <summary>
    /// Null means no date was given; this class does not compare the two dates or check that expiry
    /// comes after display.
    /// </summary>
    private DateOnly? m_DisplayDate;
    private DateOnly? m_ExpiryDate;
    private string m_Link = "";
    /// <summary>
    /// Defaults to zero when the caller does not set it.
    /// </summary>
    private int m_Ordinal;
    private DateTimeOffset m_UpdatedAt;
    private Guid m_UpdatedBy;

    public required Guid Id { get => m_Id; init => m_Id = value; }
    public NoticeCategory Category { get => m_Category; set => m_Category = value; }
    public required string Title { get => m_Title; set => m_Title = value; }
    public string Body { get => m_Body; set => m_Body = value; }
    public DateOnly? DisplayDate { get => m_DisplayDate; set => m_DisplayDate = value; }
    public DateOnly? ExpiryDate { get => m_ExpiryDate; set => m_ExpiryDate = value; }
    public string Link { get => m_Link; set => m_Link = value; }
    public int Ordinal { get => m_Ordinal; set => m_Ordinal = value; }
    public required DateTimeOffset UpdatedAt { get => m_UpdatedAt; set => m_UpdatedAt = value; }
    public required Guid UpdatedBy { get => m_UpdatedBy; set => m_UpdatedBy = value; }
}
