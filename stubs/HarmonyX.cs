// HarmonyX's Harmony.UnpatchSelf, which the served Lib.Harmony lacks.
namespace HarmonyLib
{
    /// <summary>
    /// Adds UnpatchSelf to Lib.Harmony's Harmony.
    /// </summary>
    public static class HarmonyUnpatchSelf
    {
        /// <summary>
        /// Removes every patch made under this instance's id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
