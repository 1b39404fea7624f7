/*
 * Adds the stone's legacy name hash as a second key for the same item, only when the current ID
 * already maps to that item and the legacy hash is unused.
 */
using System.Collections.Generic;

namespace RevivalStone;

internal static class ItemNames
{
  internal const string Id = "RevivalStone";
  private const string Legacy = "TorleLix_RevivalStone";

  internal static void AddLegacyAlias<T>(Dictionary<int, T> lookup, T item)
    where T : class
  {
    if (!lookup.TryGetValue(Id.GetStableHashCode(), out var owner) || owner != item) return;
    int legacyHash = Legacy.GetStableHashCode();
    if (!lookup.ContainsKey(legacyHash)) lookup.Add(legacyHash, item);
  }
}
