/*
 * Finds which members mod code uses by reading raw IL bytes from method bodies, with no
 * disassembler library. The static constructor builds opcode lookup tables. Visit and
 * TypeNameCalls use them to step through the bytes, skipping each instruction's operand by its
 * operand type. Metadata tokens are turned into members through Resolve's per-module cache, which
 * persists across calls until Clear. ModAssemblies and MethodsOf supply the methods to scan.
 * References checks a method for a use of a matching member. TypeNameCalls pairs a
 * type-plus-string argument pattern with the call that receives it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ProgressionMP.Sync
{
    // Reads method IL directly, without Cecil, so the members a method uses can be found by
    // resolving the tokens in its body.
    public static class ILScan
    {
        /// <summary>
        /// Static field initializers run before this body whatever their textual order, so both
        /// arrays already exist when the loop fills them.
        /// </summary>
        static ILScan()
        {
            foreach (FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (!(f.GetValue(null) is OpCode c)) continue;
                // OpCode.Value is a short, so a two-byte opcode such as 0xFE01 would be negative;
                // the ushort cast keeps the prefix byte in the high bits.
                ushort v = (ushort)c.Value;
                // Two-byte opcodes are stored under their second byte: Ceq (0xFE01) lands in
                // twoByte[0x01], the index the decoder reads after seeing the 0xFE prefix.
                if (v < 0x100) oneByte[v] = c;
                else if ((v & 0xFF00) == 0xFE00) twoByte[v & 0xFF] = c;
            }
        }

        static readonly OpCode[] oneByte = new OpCode[0x100], twoByte = new OpCode[0x100];

        // The mods' code: every loaded assembly except the game's, this mod's, dynamic ones,
        // and the runtime's and libraries'.
        public static IEnumerable<Assembly> ModAssemblies()
        {
            // The game's own assembly is recognised through Verse.Thing.
            Assembly vanilla = typeof(Verse.Thing).Assembly;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a == vanilla || a == typeof(ILScan).Assembly || a.IsDynamic) continue;
                string n = a.GetName().Name;
                // Runtime, Unity, Harmony and audio libraries are excluded by name prefix or exact
                // name.
                if (n.StartsWith("Unity") || n.StartsWith("System") || n.StartsWith("Mono") || n.StartsWith("Microsoft")
                    || n == "mscorlib" || n == "netstandard" || n == "0Harmony" || n == "HarmonyLib"
                    || n == "NAudio" || n == "Assembly-CSharp-firstpass") continue;
                yield return a;
            }
        }

        public static IEnumerable<MethodBase> MethodsOf(Assembly asm)
        {
            Type[] types;
            // A yield cannot sit inside a try that has a catch, so only the type lookup is
            // guarded; an assembly whose types cannot be loaded yields nothing.
            try { types = AccessTools.GetTypesFromAssembly(asm); } catch { yield break; }
            foreach (Type t in types)
            {
                // Null entries can appear in the returned array and are skipped, as are interfaces
                // and open generic types.
                if (t == null || t.IsInterface || t.ContainsGenericParameters) continue;
                MethodInfo[] ms;
                ConstructorInfo[] cs;
                try
                {
                    ms = t.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic
                                      | BindingFlags.Public | BindingFlags.DeclaredOnly);
                    cs = t.GetConstructors(BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic
                                      | BindingFlags.Public | BindingFlags.DeclaredOnly);
                }
                catch { continue; }
                foreach (MethodInfo m in ms)
                {
                    // Abstract methods have no body to scan; constructors below, static ones
                    // included, are yielded unfiltered.
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    yield return m;
                }
                foreach (ConstructorInfo c in cs) yield return c;
            }
        }

        /// <summary>
        /// Visit also reports field stores and loads, but this filter accepts only calls, object
        /// creation, static field loads and ldftn.
        /// </summary>
        public static bool References(MethodBase m, Func<MemberInfo, bool> match)
            => Visit(m, (member, op) => (op == OpCodes.Call || op == OpCodes.Callvirt || op == OpCodes.Newobj
                                         || op == OpCodes.Ldsfld || op == OpCodes.Ldftn) && match(member));

        /// <summary>
        /// Returns true as soon as the callback does; returns false for a method without IL, for
        /// truncated IL, or after a full pass with no hit.
        /// </summary>
        public static bool Visit(MethodBase m, Func<MemberInfo, OpCode, bool> visit)
        {
            byte[] il;
            Module module;
            try
            {
                MethodBody body = m.GetMethodBody();
                il = body?.GetILAsByteArray();
            }
            catch { return false; }
            if (il == null || il.Length == 0) return false;
            module = m.Module;

            int i = 0;
            while (i < il.Length)
            {
                byte op = il[i++];
                OpCode code;
                // 0xFE is the prefix of every two-byte opcode.
                if (op == 0xFE)
                {
                    if (i >= il.Length) return false;
                    code = twoByte[il[i++]];
                }
                else code = oneByte[op];

                switch (code.OperandType)
                {
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        i += 1; break;
                    case OperandType.InlineVar:
                        i += 2; break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        i += 8; break;
                    // A switch operand is a 4-byte count followed by that many 4-byte targets:
                    // with 3 targets, 16 bytes are skipped.
                    case OperandType.InlineSwitch:
                    {
                        if (i + 4 > il.Length) return false;
                        int n = BitConverter.ToInt32(il, i);
                        i += 4 + n * 4;
                        break;
                    }
                    case OperandType.InlineField:
                    case OperandType.InlineMethod:
                    {
                        if (i + 4 > il.Length) return false;
                        int token = BitConverter.ToInt32(il, i);
                        i += 4;
                        // Jmp is also InlineMethod but falls outside this list, so its token is
                        // skipped unresolved.
                        if ((code == OpCodes.Call || code == OpCodes.Callvirt || code == OpCodes.Newobj
                             || code == OpCodes.Ldsfld || code == OpCodes.Ldftn || code == OpCodes.Ldvirtftn
                             || code == OpCodes.Stfld || code == OpCodes.Stsfld || code == OpCodes.Ldfld
                             || code == OpCodes.Ldflda || code == OpCodes.Ldsflda))
                        {
                            MemberInfo member = Resolve(module, token);
                            if (member != null && visit(member, code)) return true;
                        }
                        break;
                    }
                    case OperandType.InlineNone:
                        break;
                    default:
                        // Covers InlineBrTarget, InlineI, InlineType, InlineString, InlineTok,
                        // InlineSig and ShortInlineR, each carrying 4 bytes.
                        i += 4; break; // four-byte operand
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for the instruction run ldtoken T; call GetTypeFromHandle; ldstr "name", followed
        /// later by a call accepted by isTarget. For ldtoken Foo, GetTypeFromHandle, ldstr "bar",
        /// call Target, the result gains (Foo, "bar", Target).
        /// </summary>
        public static List<(Type targetType, string name, MethodBase callee)> TypeNameCalls(MethodBase m, Func<MethodBase, bool> isTarget)
        {
            var results = new List<(Type, string, MethodBase)>();
            byte[] il;
            try { il = m.GetMethodBody()?.GetILAsByteArray(); } catch { return results; }
            if (il == null) return results;
            Module module = m.Module;

            Type pendingType = null;
            Type pendingConsumed = null;
            string pendingName = null;
            // Phase 1 means the previous instruction was a ldtoken of a type, phase 2 that
            // GetTypeFromHandle directly followed it. Any other instruction resets it, so the
            // three steps must be adjacent.
            int phase = 0;
            int i = 0;
            while (i < il.Length)
            {
                byte op = il[i++];
                OpCode code;
                if (op == 0xFE)
                {
                    if (i >= il.Length) break;
                    code = twoByte[il[i++]];
                }
                else code = oneByte[op];

                int step = 0, token = 0;
                switch (code.OperandType)
                {
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar: step = 1; break;
                    case OperandType.InlineVar: step = 2; break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR: step = 8; break;
                    case OperandType.InlineSwitch:
                        if (i + 4 > il.Length) return results;
                        step = 4 + BitConverter.ToInt32(il, i) * 4;
                        break;
                    case OperandType.InlineNone: break;
                    case OperandType.InlineMethod:
                    case OperandType.InlineField:
                    case OperandType.InlineType:
                    case OperandType.InlineTok:
                    case OperandType.InlinePhi:
                    // ShortInlineR is a 4-byte float, so it shares the token path even though its
                    // value is not used as a token.
                    case OperandType.ShortInlineR:
                    default:
                        if (i + 4 > il.Length) return results;
                        token = BitConverter.ToInt32(il, i);
                        step = 4;
                        break;
                }

                int next = 0;
                if (code == OpCodes.Ldtoken)
                {
                    if (Resolve(module, token) is Type tt) { pendingType = tt; next = 1; }
                }
                else if (code == OpCodes.Call || code == OpCodes.Callvirt)
                {
                    if (Resolve(module, token) is MethodBase callee)
                    {
                        if (phase == 1 && callee.Name == "GetTypeFromHandle")
                        {
                            next = 2;
                        }
                        else if (isTarget(callee))
                        {
                            // The captured pair waits across any other instructions until a target
                            // call takes it. A target call with nothing captured adds nothing but
                            // still clears.
                            if (pendingConsumed != null) results.Add((pendingConsumed, pendingName, callee));
                            pendingConsumed = null;
                            pendingName = null;
                        }
                    }
                }
                else if (code == OpCodes.Ldstr && phase == 2)
                {
                    // If the string token cannot be resolved, the previous pending pair is kept.
                    try { pendingName = module.ResolveString(token); pendingConsumed = pendingType; }
                    catch { }
                }

                phase = next;
                i += step;
            }
            return results;
        }

        // Tokens belong to their module, so lookups are kept per module; each token is
        // resolved once.
        static readonly Dictionary<Module, Dictionary<int, MemberInfo>> resolved
            = new Dictionary<Module, Dictionary<int, MemberInfo>>();

        /// <summary>
        /// A failed resolution is cached as null too, so a bad token is attempted only once per
        /// module.
        /// </summary>
        static MemberInfo Resolve(Module module, int token)
        {
            if (!resolved.TryGetValue(module, out var byToken))
                resolved[module] = byToken = new Dictionary<int, MemberInfo>();
            if (byToken.TryGetValue(token, out var hit)) return hit;
            try { hit = module.ResolveMember(token); }
            catch { hit = null; }
            byToken[token] = hit;
            return hit;
        }

        /// <summary>
        /// Without this the cache keeps every module and token it has seen.
        /// </summary>
        public static void Clear() => resolved.Clear();
    }
}
