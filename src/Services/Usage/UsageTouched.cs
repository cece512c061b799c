/*
 * Adds a usage key's Name, and its TouchWith name when set, to AppSettings.UsageTouched, skipping
 * names already listed. Returns true only when at least one name was added.
 */
using System.Linq;
using pridevio.Helpers;
using pridevio.Models;

namespace pridevio.Services.Usage;

public static class UsageTouched
{
    private static readonly object s_sync = new();

    public static bool Note(AppSettings? settings, UsageSetting key)
    {
        if (settings == null || !key.Touchable)
        {
            return false;
        }

        lock (s_sync)
        {
            var list = settings.UsageTouched ?? [];
            List<string>? add = null;
            foreach (var name in key.TouchWith == null ? new[] { key.Name } : new[] { key.Name, key.TouchWith })
            {
                if (list.Contains(name, System.StringComparer.Ordinal))
                {
                    continue;
                }

                if (add == null || !add.Contains(name, System.StringComparer.Ordinal))
                {
                    // The list is copied on the first addition and swapped in at the end, so the
                    // original list is never mutated; a null list counts as empty.
                    add ??= new List<string>(list);
                    add.Add(name);
                }
            }

            if (add == null)
            {
                return false;
            }

            settings.UsageTouched = add;
            return true;
        }
    }
}
