/*
 * Stores the editable subjects and bodies for three kinds of email, the placeholder tokens those
 * texts may contain, an auto-send switch, an optional link and who last changed them. Only one
 * instance is meant to exist, and it is identified by a fixed id constant rather than a Guid.
 */
namespace Congregation.Core.Entities;

public sealed class EmailTemplates
{
    /// <summary>
    /// Fixed key for the single stored instance, since the class has no Id property of its own.
    /// </summary>
    public const string SingletonId = "email-templates";

    /// <summary>
    /// Each pair gives a token in braces and a text describing what it stands for; no substitution
    /// happens in this class.
    /// </summary>
    public static readonly (string Token, string Description)[] Placeholders =
    [
        ("{nev}",        "a címzett neve"),
        ("{feladat}",    "a feladat"),
        ("{targy}",      "az értesítés tárgya"),
        ("{uzenet}",     "az értesítés szövege"),
        ("{datum}",      "a beosztás napja"),
        ("{hatarido}",   "a válasz határideje"),
        ("{gyulekezet}", "a gyülekezet neve"),
    ];

    /// <summary>
    /// None of these properties is required, so every template string stays null until it is
    /// assigned, despite its non-nullable type.
    /// </summary>
    private string _messageSubject = null!;
    private string _messageBody = null!;
    private string _assignmentSubject = null!;
    private string _assignmentBody = null!;
    private string _reminderSubject = null!;
    private string _reminderBody = null!;
    private bool _autoSendAssignmentEmails;
    private string? _appDownloadLink;
    private DateTimeOffset _updatedAt;
    private Guid _updatedBy;

    public string MessageSubject { get => _messageSubject; set => _messageSubject = value; }
    public string MessageBody { get => _messageBody; set => _messageBody = value; }
    public string AssignmentSubject { get => _assignmentSubject; set => _assignmentSubject = value; }
    public string AssignmentBody { get => _assignmentBody; set => _assignmentBody = value; }
    public string ReminderSubject { get => _reminderSubject; set => _reminderSubject = value; }
    public string ReminderBody { get => _reminderBody; set => _reminderBody = value; }
    public bool AutoSendAssignmentEmails { get => _autoSendAssignmentEmails; set => _autoSendAssignmentEmails = value; }
    public string? AppDownloadLink { get => _appDownloadLink; set => _appDownloadLink = value; }
    /// <summary>
    /// UpdatedAt and UpdatedBy record who changed the templates last, for auditing.
    /// </summary>
    public DateTimeOffset UpdatedAt { get => _updatedAt; set => _updatedAt = value; }
    public Guid UpdatedBy { get => _updatedBy; set => _updatedBy = value; }
}
