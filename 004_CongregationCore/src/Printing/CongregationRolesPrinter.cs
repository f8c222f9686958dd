using System.Text;
using System.Linq;
using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Printing;

/// <summary>
/// Kiosztott gyülekezeti szolgálatok nyomtatható HTML — csoportosítva funkciónkénti sorokra.
/// Lapozás: <see cref="HtmlPrintable"/>.
/// </summary>
public static class CongregationRolesPrinter
{
    /// <summary>
    /// Fixed print order of groups and roles; each role key is matched against the assignments'
    /// RoleKey.
    /// </summary>
    private static readonly Group[] Groups =
    [
        new("🎤", "Nyilvános beszéd", [
            new("public-speaker", "Nyilvános beszéd"),
            new("watchtower", "Őrtorony-tanulmány"),
            new("wt-circuit", "Őrtorony-tanulmány — circuit felügyelő segítsége")]),
        new("👍", "Gyülekezeti Bibliaiskola", [
            new("main-hall", "Bevezetés a nagyteremben"),
            new("main-hall-cbs-reader", "Gyülekezeti Bibliaiskola — a szemináriumot vezeti"),
            new("consellheaded-sister-aux", "Fejléces lány — csoport tagja"),
            new("consellheaded-sister-aux-reading", "Fejléces lány — a felolvasást olvassa"),
            new("bible-reading", "A Bibliai rész felolvasása"),
            new("theo-gem", "Théokratikus Szóhúzal játék")]),
        new("🎙️", "Gyülekezeti szemináriumi beszéd", []),
        new("🍾", "Szemináriumi beszéd 10 perces", [
            new("first-sem", "Nyilvános beszéd 10 perces — szemináriumi előadás"),
            new("first-speech", "Tanulmányi beszéd szemináriumi előadása")]),
        new("🧑", "Beadások a színpadon", [
            new("cbs-pp-stage-handler", "Szeminárium — a dobogós kezelése"),
            new("reading-sem", "Felolvasás 4 perces"),
            new("reading", "Felolvasás"),
            new("introduce-sem", "Bevezető szeminárium")]),
        new("🩺", "Imák", [
            new("prayer", "Ima"),
            new("reading-prayer", "Felolvasási ima"),
            new("sem-song-prayer", "Szeminárium ima"),
            new("public-talk-song-prayer", "Nyilvános beszéd ima"),
            new("watchtower-song-prayer", "Őrtorony-tanulmány ima"),
            new("wt-prayer", "Őrtorony-tanulmány ima"),
            new("sem-prayer", "Szeminárium ima day-day")]),
        new("🔑", "Gyülekezeti Bibliaiskola", [
            new("spiritual-search", "Lelkiállapot-kutatás"),
            new("gem-bible-reading-second", "Gyülekezeti Bibliaiskola — a szemináriumot vezeti")]),
        new("🔧", "Szolgálati hely", [
            new("hall-supervision", "Szolgálati hely — felügyelő segítségével (a szolgatársad circuit felügyelőjével)"),
            new("hall-supervision-cong", "Szolgálati hely — felügyelő segítségével"),
            new("hall-pp-steward", "Szolgálati hely — felügyelő az egyéni tanulmányi pulton"),
            new("ps-lecture", "Előadás"),
            new("music-player", "Zene lejátszása"),
            new("organ", "Orgona-kísérettel éneklő"),
            new("hall-libbler-long", "Hallottató"),
            new("withchert", "Orgona-"),
            new("morning-intro", "Reggeli bevezető"),
            new("cong-service-song-prayer-help", "Omelógiai szolgálati ima segítsége"),
            new("wt-first-song-prayer-help", "Első énekes és imás segítsége"),
            new("public-talk-intro-c", "Bejelentő Nyilvános beszédhez"),
            new("congstage", "dobogós kezelése"),
            new("evening-counter", "Szolgálatban"),
            new("last-wt-lecture", "Tanulmányi bejelentő"),
            new("cong-day", "Megállítás"),
            new("outgoing", "Kisállat-gondozás"),
            new("informbouncing", "A tanácskozás elhagyása"),
            new("visits", "Látogatások alkalmával")]),
        new("🔊", "Hangtechnikus", [
            new("congtech-sound", "Hanghenger"),
            new("congtech-camera", "Hangkamera"),
            new("first-video-service", "Video-kísérettel énekli"),
            new("second-video-service", "Video-kísérettel énekli")]),
        new("🧑‍🦲", "A csoportokban", [
            new("group-overseer", "Csoport felügyelő"),
            new("group-watch-tower", "Őrtorony tanulmányt vezet"),
            new("group-circuit-overseer", "Körutazó felügyelő"),
            new("group-cbs", "Fejléces tanulmány vezetője"),
            new("song-leader", "Dalvezető"),
            new("group-elder", "Vénilap-felelős"),
            new("group-genservant", "Általános szolgálatvezető"),
            new("group-schoolservant", "Tanulás-helyiségfelelős"),
            new("group-attendant-servant", "Részvétel-szolgálatfelelős"),
            new("group-field-service", "Terepszolgálat-felelős"),
            new("group-prayer-master", "Imavezető"),
            new("group-reading", "Felolvasó"),
            new("group-service-servant", "Imás")])
    ];

    public static async Task<string> BuildHtmlAsync(ICongregationRepository repo)
    {
        var names = (await repo.GetAllPeopleAsync().ConfigureAwait(false)).ToDictionary(p => p.Id, p => p.Name);
        // Only the first assignment per role key is kept; any later assignments for the same key
        // are not printed.
        var byRole = (await repo.GetCongregationRoleAssignmentsAsync().ConfigureAwait(false))
            .GroupBy(a => a.RoleKey)
            .ToDictionary(x => x.Key, x => x.First());

        // A person found by Id supplies the current name; otherwise the name stored on the
        // assignment is used.
        string nameOf(CongregationRoleAssignment a) =>
            a.PersonId is { } id && names.TryGetValue(id, out var nm) ? nm : a.PersonName;

        var page = new StringBuilder();
        var pages = new List<StringBuilder>();

        foreach (var g in Groups)
        {
            var rows = new List<(string Label, string Names)>();
            foreach (var role in g.Roles)
            {
                if (!byRole.TryGetValue(role.Key, out var a)) continue;
                var name = nameOf(a);
                // Roles with no usable name are omitted, and a group with no remaining rows is
                // skipped entirely.
                if (string.IsNullOrWhiteSpace(name)) continue;
                rows.Add((role.Title, name));
            }

            if (rows.Count == 0) continue;

            page.Append($"<h1>{g.Icon} {System.Net.WebUtility.HtmlEncode(g.Title)}</h1>");

            var tableStyle = "width:97%; margin-top:0";
            page.Append($"<table style='{tableStyle}'><tbody>");
            // Row classes alternate between r1e and r1o, starting with r1e in each group.
            bool odd = false;
            foreach (var (label, who) in rows)
            {
                var rowClass = odd ? "r1o" : "r1e";
                page.Append($"<tr class='{rowClass}'><td>{System.Net.WebUtility.HtmlEncode(label)}</td><td class=\"n1\">{System.Net.WebUtility.HtmlEncode(who)}</td></tr>");
                odd = !odd;
            }
            page.Append("</tbody></table>");
            page.Append("<div style='height:auto'></div>");

            // Each group that has rows becomes its own page chunk, and a fresh builder is started
            // for the next one.
            pages.Add(page);

            page = new StringBuilder();
        }

        pages.Add(page);

        return HtmlPrintable.Paginate(pages, "r3");
    }

    private sealed record Role(string Key, string Title, bool Custom = false);
    private sealed record Group(string Icon, string Title, Role[] Roles);
}
