/*
 * Workbook meeting sections in declared order; LifeAndMinistryDuties chooses duty names by
 * section.
 */
using Congregation.Core.Entities;

namespace Congregation.Core.MeetingWorkbook;

public enum MeetingSection
{
    Opening,
    Treasures,
    Ministry,
    ChristianLiving,
    Closing,
}
