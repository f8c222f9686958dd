/*
 * Checks that typed values written through one AppPreferences instance are read back by a second
 * instance on the same file, so each Set must persist without any save or dispose call.
 */
using Congregation.Core.Storage;

namespace Congregation.Tests.Core;

public class AppPreferencesTests
{
    [Fact]
    public void Typed_values_survive_a_new_store_on_the_same_file()
    {
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        try
        {
            var file = Path.Combine(dir, "prefs.json");
            IAppPreferences prefs = new AppPreferences(file);
            var when = new DateTimeOffset(2025, 5, 12, 8, 30, 0, TimeSpan.FromHours(2));
            prefs.Set<DateTimeOffset?>("last", when);
            prefs.Set("summary", "3 hét importálva");
            prefs.Set("flag", true);

            // The new instance only has the file to go on, and a key that was never set reads as
            // null for a nullable type.
            IAppPreferences reopened = new AppPreferences(file);
            Assert.Equal(when, reopened.Get<DateTimeOffset?>("last"));
            Assert.Equal("3 hét importálva", reopened.Get<string?>("summary"));
            Assert.True(reopened.Get<bool>("flag"));
            Assert.Null(reopened.Get<DateTimeOffset?>("never"));
        }
        finally
        {
            // The check guards the cleanup in case the store throws before the directory is ever
            // created.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
