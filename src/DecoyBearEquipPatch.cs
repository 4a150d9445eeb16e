using HarmonyLib;

namespace BrilaNex
{
    /// <summary>
    /// A wound-up <see cref="DecoyBear"/> can't go in the inventory: once it's armed,
    /// an equip request for it, local or by RPC, is refused and the bear is told so.
    /// </summary>
    [HarmonyPatch]
    internal static class DecoyBearEquipPatch
    {
        /// <summary>
        /// True, and the bear is told, only for a bear in the Armed state; any other item or state
        /// passes through untouched.
        /// </summary>
        private static bool Armed(ItemEquippable e)
        {
            DecoyBear bear = e != null ? e.GetComponent<DecoyBear>() : null;
            if (bear == null || bear.state != DecoyBear.State.Armed) return false;
            bear.Refused();
            return true;
        }

        [HarmonyPatch(typeof(ItemEquippable), "RequestEquip")]
        [HarmonyPrefix]
        private static bool RequestEquip(ItemEquippable __instance)
        {
            // A prefix that returns false makes Harmony skip the original, so the equip never
            // runs. The RPC path below does the same.
            return !Armed(__instance);
        }

        [HarmonyPatch(typeof(ItemEquippable), "RPC_RequestEquip")]
        [HarmonyPrefix]
        private static bool RpcRequestEquip(ItemEquippable __instance)
        {
            return !Armed(__instance);
        }
    }
}
