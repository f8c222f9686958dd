/*
 * Pairs speaker privilege display labels with enum values, matched by array position.
 */
using Congregation.Core.Entities;

namespace Congregation.App;

public partial class CongregationsAndSpeakersPage : ContentPage
{
    private static readonly string[] SpeakerPrivilegeLabels = ["—", "Vén", "Kisegítőszolga"];
    /// <summary>
    /// Must keep the same length and order as the labels, so the dash maps to None.
    /// </summary>
    private static readonly CongregationPrivilege[] SpeakerPrivilegeValues = [CongregationPrivilege.None, CongregationPrivilege.Elder, CongregationPrivilege.MinisterialServant];
}
