/*
 * Holds fixed Hungarian interface text explaining a setting that asks assignees to confirm, split
 * into a title, a short summary, a heading and a full explanation.
 */
namespace Congregation.Core.Ui
{
    public static class AssignmentConfirmationCopy
    {
        public const string Title = "Visszajelz\u00e9s k\u00e9r\u00e9se a beosztottakt\u00f3l";

        public const string ShortDescription =
            "Bekapcsolva: a beosztott el\u0151bb visszajelz\u00e9st ad az \u00c9rtes\u00edt\u00e9sekben; kikapcsolva: a neve azonnal megjelenik publik\u00e1l\u00e1skor.";

        public const string HowItWorksTitle = "Hogyan m\u0171k\u00f6dik?";

        /// <summary>
        /// Spells out both states: when on, the assignee gets an accept/decline request and a
        /// placeholder shows until they answer; when off, the name shows as soon as it is
        /// published.
        /// </summary>
        public const string FullDescription =
            "Bekapcsolva: a beosztott el\u0151bb egy elfogad\u00e1s/elutas\u00edt\u00e1s k\u00e9r\u00e9st kap az \u00c9rtes\u00edt\u00e9seiben, \u00e9s a neve csak ezut\u00e1n jelenik meg a programtervben \u2014 addig \u201eegyeztet\u00e9s alatt\u201d felirat l\u00e1tszik helyette. Kikapcsolva: a neve azonnal l\u00e1tszik, amint publik\u00e1lod, elfogad\u00e1s n\u00e9lk\u00fcl is, \u00e9s senki nem kap ilyen k\u00e9r\u00e9st.";
    }
}
