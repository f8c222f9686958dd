/*
 * Checks the presence texts that show who is online elsewhere, who is viewing the same page and
 * who is editing it. In the banner, an editor on the page outranks a viewer.
 */
using Congregation.Core.Sync;

namespace Congregation.Tests.Core;

public class PresenceCopyTests
{
    [Fact]
    public void Banner_and_flags_tell_editors_viewers_and_others_apart()
    {
        PresentPerson P(string name, string page, bool editing) => new(Guid.NewGuid(), name, page, editing, 0);
        var elsewhere = P("Anna", "Területek", true);
        var viewer = P("Béla", "Feladatok", false);
        var editor = P("Csaba", "Feladatok", true);

        // Someone on another page is no conflict and only appears in the online list.
        Assert.False(PresenceCopy.IsSamePageConflict([elsewhere], "Feladatok"));
        Assert.Equal("🟢 Online: Anna", PresenceCopy.Banner([elsewhere], "Feladatok"));

        Assert.True(PresenceCopy.IsSamePageConflict([elsewhere, viewer], "Feladatok"));
        Assert.False(PresenceCopy.IsEditingHere([elsewhere, viewer], "Feladatok"));
        Assert.Equal("👀 Béla is ezt az oldalt nézi.", PresenceCopy.Banner([elsewhere, viewer], "Feladatok"));

        Assert.True(PresenceCopy.IsEditingHere([viewer, editor], "Feladatok"));
        Assert.StartsWith("⚠️ Csaba épp szerkeszti ezt az oldalt", PresenceCopy.Banner([viewer, editor], "Feladatok"));
        Assert.Equal("Béla, Csaba", PresenceCopy.Names([viewer, editor]));
        // Describe marks an editing person with a pencil and adds the page name.
        Assert.Equal("✏️ Csaba — Feladatok", PresenceCopy.Describe(editor));
    }
}
