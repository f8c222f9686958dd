/*
 * Declares five duty eligibility levels as a nested enum that only code inside PersonDetailView
 * can use.
 */
using Congregation.Core;

namespace Congregation.App;

public partial class PersonDetailView : ContentView
{
    private enum DutyEligibility
    {
        Anyone,
        ElderOrServant,
        ElderOnly,
        BaptizedMale,
        Male,
    }
}
