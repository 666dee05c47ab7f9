// Stand-in for the two pieces of BepInEx's Harmony fork that Lib.Harmony lacks: the WrapSafe
// attribute (ignored here; the patched postfixes already catch their own exceptions) and
// PatchAll for a single patch class, handed on to Lib.Harmony's class processor.
using System;

namespace HarmonyLib
{
    [AttributeUsage(AttributeTargets.Method)]
    public class HarmonyWrapSafe : Attribute { }

    public static class HarmonyPatchAllType
    {
        /// <summary>Applies the patches declared on one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
