// Stand-in for HarmonyX: the one call that the mod makes and Lib.Harmony lacks. Lib.Harmony does the
// patching itself.
using System;

namespace HarmonyLib
{
    public static class HarmonyXCalls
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
