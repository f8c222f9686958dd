/*
 * Publisher categories for reporting; Publisher is value 0 and so the default.
 */
using Congregation.Core.Entities;
using Congregation.Core.Interchange;

namespace Congregation.Core.Reporting;

public enum PublisherCategory
{
    Publisher,
    AuxiliaryPioneer,
    RegularPioneer,
    SpecialPioneer,
}
