using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ProgressionMP.Compat
{
    // Removes another mod's Harmony patches that would make the simulation differ between
    // players. What is removed stays removed until the game restarts.
    public static class PatchQuarantine
    {
        /// <summary>
        /// Removes every prefix, postfix, transpiler and finalizer that the given mod owns (its
        /// Harmony id or its assembly's name contains owner, ignoring case) and whose patch class,
        /// or a class it is nested in, matches which. Returns how many patches were removed.
        /// </summary>
        public static int Unpatch(string owner, Func<Type, bool> which)
        {
            var found = new List<(MethodBase original, MethodInfo patch)>();
            foreach (MethodBase original in Harmony.GetAllPatchedMethods().ToList())
            {
                Patches info = Harmony.GetPatchInfo(original);
                if (info == null) continue;
                foreach (Patch p in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                {
                    if (p.PatchMethod != null && OwnedBy(p, owner) && Matches(p.PatchMethod.DeclaringType, which))
                        found.Add((original, p.PatchMethod));
                }
            }
            int removed = 0;
            foreach (var (original, patch) in found)
            {
                try
                {
                    PMPMod.Harmony.Unpatch(original, patch);
                    removed++;
                }
                catch (Exception e)
                {
                    PMPLog.Warning($"Could not remove {patch.DeclaringType?.Name}.{patch.Name} from {original.DeclaringType?.Name}.{original.Name}: {e.Message}");
                }
            }
            return removed;
        }

        static bool OwnedBy(Patch p, string owner) =>
            Contains(p.owner, owner) || Contains(p.PatchMethod.DeclaringType?.Assembly.GetName().Name, owner);

        static bool Contains(string s, string part) =>
            s != null && s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        static bool Matches(Type t, Func<Type, bool> which)
        {
            for (; t != null; t = t.DeclaringType)
                if (which(t)) return true;
            return false;
        }
    }
}
