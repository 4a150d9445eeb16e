using UnityEngine;

namespace BrilaNex;

/// <summary>
/// Where the shop price comes from. A shop item's price is taken from its <i>Value</i> asset and multiplied by
/// the shop's own multiplier, so <see cref="Fixed"/> builds a <see cref="Value"/> whose <c>valueMin</c> and
/// <c>valueMax</c> are the wanted price with that multiplier divided out.
/// </summary>
internal static class ShopPrice
{
    /// <summary>The multiplier the shop applies to an item's value.</summary>
    private const float ShopMultiplier = 4f;

    /// <summary>
    /// A pickup <see cref="Value"/> that makes the item cost <paramref name="thousands"/>K: the shop's
    /// own multiplier is divided out so the price comes out as wanted.
    /// </summary>
    internal static Value Fixed(string prefabName, int thousands)
    {
        Value v = ScriptableObject.CreateInstance<Value>();
        v.name = prefabName + " Value";
        // Zero or negative becomes 1K. For example, 5 gives 5000 / 4 = 1250, which the shop's ×4
        // turns back into $5K.
        v.valueMin = v.valueMax = Mathf.Max(1, thousands) * 1000f / ShopMultiplier;
        return v;
    }
}
