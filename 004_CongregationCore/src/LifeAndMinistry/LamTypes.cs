/*
 * Holds the slot kinds and the fixed Hungarian duty names of life-and-ministry assignments, and
 * maps a workbook part to the duty name its assignee or assistant is recorded under.
 * AssignmentLists.LastDate compares duty names with exact string equality, so changing a
 * constant's text separates new history from old.
 */
using Congregation.Core.Entities;
using Congregation.Core.MeetingWorkbook;

namespace Congregation.Core.LifeAndMinistry;

public enum LamSlotKind
{
    Chairman,
    OpeningPrayer,
    ClosingPrayer,
    PartAssignee,
    PartAssistant,
}

public static class LifeAndMinistryDuties
{
    public const string Chairman = "Elnöklő";
    public const string Prayer = "Imák";
    public const string Helper = "Segítő";

    public const string TreasuresTalk = "Gyöngyszemek előadás";
    public const string SpiritualGems = "Szellemi kincsek";
    public const string BibleReading = "Bibliaolvasás";
    public const string MinistryStudent = "Életünk és szolgálatunk tanulója";
    public const string MinistryTalk = "Előadás";
    public const string LivingPart = "Programrészek";
    public const string CbsConductor = "Gyülekezeti bibliatanulmányozás";
    public const string CbsReader = "Olvasó";

    /// <summary>
    /// The congregation Bible study: a Christian-living part typed "Gyülekezeti BT" or titled as
    /// the study.
    /// </summary>
    public static bool IsCbs(LifeAndMinistryPart part) =>
        part.Section == MeetingSection.ChristianLiving
        && (string.Equals(part.PartType?.Trim(), "Gyülekezeti BT", StringComparison.OrdinalIgnoreCase)
            || part.Title.Contains("bibliatanulmányozás", StringComparison.OrdinalIgnoreCase));

    /// <summary>The duty name a part's assignee (or assistant) is picked and remembered under.</summary>
    public static string DutyNameForPart(LifeAndMinistryPart part, bool assistant = false)
    {
        // Assistants ignore the section: CbsReader for a part that IsCbs accepts, otherwise
        // Helper.
        if (assistant) return IsCbs(part) ? CbsReader : Helper;
        // Type and title are searched together, so a keyword in either one picks the arm; a null
        // PartType only adds a leading space.
        var text = (part.PartType ?? "") + " " + part.Title;
        // Arms are tried top-down, so a Treasures part naming both Bibliaolvasás and Szellemi
        // kincsek becomes BibleReading. Opening, Closing and non-study ChristianLiving parts all
        // fall through to LivingPart.
        return part.Section switch
        {
            MeetingSection.Treasures when text.Contains(BibleReading, StringComparison.OrdinalIgnoreCase) => BibleReading,
            MeetingSection.Treasures when text.Contains(SpiritualGems, StringComparison.OrdinalIgnoreCase) => SpiritualGems,
            MeetingSection.Treasures => TreasuresTalk,
            MeetingSection.Ministry when text.Contains("Beszéd", StringComparison.OrdinalIgnoreCase) => MinistryTalk,
            MeetingSection.Ministry => MinistryStudent,
            MeetingSection.ChristianLiving when IsCbs(part) => CbsConductor,
            _ => LivingPart,
        };
    }
}
