// Stand-in for HarmonyX's Harmony.CreateAndPatchAll(Type), which Lib.Harmony
// lacks: it hands the patch class on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyCreateAndPatchAll
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Type type)
            {
                var harmony = new Harmony(type.FullName);
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}
