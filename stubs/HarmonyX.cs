// Stands in for the two HarmonyX members the mod calls (BepInEx ships HarmonyX, which isn't
// served): both hand on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Patches the methods that one class's attributes name.
        public static void PatchAll(this Harmony harmony, System.Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        // Takes off every patch this Harmony instance put on.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
