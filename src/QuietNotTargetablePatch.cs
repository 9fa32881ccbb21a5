using System.Collections.Generic;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;

namespace SpiderCocoon;

// Silences the "Player is not targetable" debug message in
// EnemyAI.MeetsStandardPlayerCollisionConditions: the string load and the call right after
// it become Nop. With VerboseLogs on, the method is left as it is.
[HarmonyPatch(typeof(EnemyAI), "MeetsStandardPlayerCollisionConditions")]
internal static class QuietNotTargetablePatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        try
        {
            // Transpilers run once, when the patch is applied. Toggling VerboseLogs later only
            // matters after the method is patched again.
            if (Plugin.VerboseLogs != null && Plugin.VerboseLogs.Value) return code;
            for (int i = 0; i + 1 < code.Count; i++)
            {
                if (code[i].opcode == OpCodes.Ldstr && code[i].operand is string s && s == "Player is not targetable"
                    && code[i + 1].opcode == OpCodes.Call)
                {
                    // Both instructions are turned into Nop rather than removed. Labels on them
                    // stay valid, and the string the call would consume is never pushed.
                    code[i + 1].opcode = OpCodes.Nop;
                    code[i + 1].operand = null;
                    code[i].opcode = OpCodes.Nop;
                    code[i].operand = null;
                    // Only the first matching pair is changed.
                    break;
                }
            }
        }
        catch (System.Exception) { }
        return code;
    }
}
