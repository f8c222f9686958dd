/*
 * Represents one message sent to a single recipient, with optional response fields and read and
 * response timestamps. Id, recipient and creation stamps are init-only, so they are set once in
 * the object initializer; kind, text, response state and the timestamps stay writable. No member
 * enforces links between fields, such as between RequiresResponse and Response.
 */
namespace Congregation.Core.Entities;

public sealed class Notification
{
    private readonly Guid m_Id;
    private readonly Guid m_RecipientPersonId;
    private NotificationKind m_Kind;
    private string m_Title = "";
    private string m_Body = "";
    private string m_Link = "";
    private bool m_RequiresResponse;
    /// <summary>
    /// Options and the chosen option are kept as raw strings; this class neither parses the options
    /// nor checks that the choice is among them.
    /// </summary>
    private string m_ResponseOptions = "";
    private string m_ResponseChoice = "";
    /// <summary>
    /// Starts at the enum's zero value until a caller assigns a response.
    /// </summary>
    private NotificationResponse m_Response;
    private DateTimeOffset? m_ResponseDeadline;
    private Guid m_BatchId;
    private readonly DateTimeOffset m_CreatedAt;
    private readonly Guid m_CreatedBy;
    /// <summary>
    /// Null until set; nothing here stamps ReadAt or RespondedAt automatically.
    /// </summary>
    private DateTimeOffset? m_ReadAt;
    private DateTimeOffset? m_RespondedAt;
    private DateTimeOffset m_UpdatedAt;
    private Guid m_UpdatedBy;

    public required Guid Id { get => m_Id; init => m_Id = value; }
    public required Guid RecipientPersonId { get => m_RecipientPersonId; init => m_RecipientPersonId = value; }
    public NotificationKind Kind { get => m_Kind; set => m_Kind = value; }
    public required string Title { get => m_Title; set => m_Title = value; }
    public string Body { get => m_Body; set => m_Body = value; }
    public string Link { get => m_Link; set => m_Link = value; }
    public bool RequiresResponse { get => m_RequiresResponse; set => m_RequiresResponse = value; }
    public string ResponseOptions { get => m_ResponseOptions; set => m_ResponseOptions = value; }
    public string ResponseChoice { get => m_ResponseChoice; set => m_ResponseChoice = value; }
    public NotificationResponse Response { get => m_Response; set => m_Response = value; }
    public DateTimeOffset? ResponseDeadline { get => m_ResponseDeadline; set => m_ResponseDeadline = value; }
    public Guid BatchId { get => m_BatchId; set => m_BatchId = value; }
    public required DateTimeOffset CreatedAt { get => m_CreatedAt; init => m_CreatedAt = value; }
    /// <summary>
    /// Unlike CreatedAt this is not required, so an initializer that omits it leaves Guid.Empty.
    /// </summary>
    public Guid CreatedBy { get => m_CreatedBy; init => m_CreatedBy = value; }
    public DateTimeOffset? ReadAt { get => m_ReadAt; set => m_ReadAt = value; }
    public DateTimeOffset? RespondedAt { get => m_RespondedAt; set => m_RespondedAt = value; }
    public required DateTimeOffset UpdatedAt { get => m_UpdatedAt; set => m_UpdatedAt = value; }
    public required Guid UpdatedBy { get => m_UpdatedBy; set => m_UpdatedBy = value; }
}
