namespace Congregation.Core.LifeAndMinistry;

public enum LamSlotKind
{
    Chairman,
    OpeningPrayer,
    ClosingPrayer,
    PartAssignee,
    PartAssistant,
}

/// <summary>
/// Duty names stored and matched as text; changing a value breaks matches against existing saved
/// data.
/// </summary>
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
}
