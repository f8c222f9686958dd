/*
 * Holds one file attached to a notice item: its bytes, name, type, size and optional Drive
 * references, plus audit stamps, with both Ids fixed after initialization.
 */
namespace Congregation.Core.Entities;

public sealed class NoticeBoardAttachment
{
    private readonly Guid m_Id;
    private readonly Guid m_NoticeItemId;
    private string m_FileName = "";
    /// <summary>
    /// Defaults to the generic binary MIME type until a caller sets a specific one.
    /// </summary>
    private string m_ContentType = "application/octet-stream";
    private byte[] m_Data = [];
    /// <summary>
    /// Stored separately from Data, so assigning new bytes leaves Size unchanged unless the caller
    /// also sets it.
    /// </summary>
    private long m_Size;
    private string m_DriveFileId = "";
    private string m_DriveLink = "";
    private DateTimeOffset m_UpdatedAt;
    private Guid m_UpdatedBy;

    public required Guid Id { get => m_Id; init => m_Id = value; }
    public required Guid NoticeItemId { get => m_NoticeItemId; init => m_NoticeItemId = value; }
    public required string FileName { get => m_FileName; set => m_FileName = value; }
    public string ContentType { get => m_ContentType; set => m_ContentType = value; }
    public byte[] Data { get => m_Data; set => m_Data = value; }
    public long Size { get => m_Size; set => m_Size = value; }
    public string DriveFileId { get => m_DriveFileId; set => m_DriveFileId = value; }
    public string DriveLink { get => m_DriveLink; set => m_DriveLink = value; }
    public required DateTimeOffset UpdatedAt { get => m_UpdatedAt; set => m_UpdatedAt = value; }
    public required Guid UpdatedBy { get => m_UpdatedBy; set => m_UpdatedBy = value; }
}
