using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using System.Runtime;
using Object = UnityEngine.Object;

namespace ProgressionMP.Sync;

// ---------------------------------------------------------------------------
// Determinism: comparing world state between machines and diagnosing desyncs
// ---------------------------------------------------------------------------

public static class Determinism
{
    /// <summary>
    /// The history, detail and command stores are each trimmed to these counts, oldest entries
    /// going first.
    /// </summary>
    private const int HistorySize = 64;
    private const int DetailSize = 8;
    private const int CommandLogSize = 64;

    // Checksums the host computed, by tick. A client's checksum that arrives late (the two
    // machines run a little apart) is still compared against them.
    private static readonly Dictionary<int, ulong> history = new();
    private static readonly Queue<int> historyOrder = new();
    private static readonly Dictionary<int, string> details = new();
    private static readonly Queue<int> detailOrder = new();
    private static readonly List<string> commandLog = new();
    private static string loadDetail;
    public static ulong LoadHash;
    /// <summary>
    /// -1 means no load snapshot has been taken.
    /// </summary>
    public static int LoadTick = -1;

    // Max of the enum's values plus one, so every category value fits as an index.
    private static readonly int CategoryCount =
        Enum.GetValues(typeof(ThingCategory)).Cast<object>().Select(v => Convert.ToInt32(v)).DefaultIfEmpty(0).Max() + 1;
    private static int[] catCounts;
    /// <summary>
    /// Read by reflection, so a missing field leaves this null and every mod is then skipped.
    /// </summary>
    private static readonly FieldInfo f_modSettings = AccessTools.Field(typeof(Verse.Mod), "modSettings");

    public static void Reset()
    {
        // Everything is cleared together, so no hash, detail or trace from an earlier session
        // reaches a new report.
        history.Clear(); historyOrder.Clear(); details.Clear(); detailOrder.Clear(); commandLog.Clear();
        LoadTick = -1; LoadHash = 0; loadDetail = null;
        RandAudit.Reset(); JobAudit.Reset(); SimWatch.Reset(); WorldTrace.Reset(); LogWatch.Reset();
    }

    /// <summary>Full detail snapshot right after the synchronized load.</summary>
    public static ulong TakeLoadSnapshot()
    {
        // Detail is forced so the report always has the post-load state, whatever the settings.
        LoadHash = ComputeChecksum(out loadDetail, includeRand: false, forceDetail: true);
        LoadTick = Find.TickManager.TicksGame;
        return LoadHash;
    }

    /// <summary>
    /// Called on every synced command as it is executed, on every machine. Recorded into the desync
    /// report: if the two reports were taken at the same tick, a command that differs between them is
    /// the cause (and one that is missing on one machine explains a desync that has no command in it).
    /// </summary>
    public static void NoteCommand(SyncCommand cmd)
    {
        // FNV-1a over the command bytes, 32-bit. Null data and empty data both leave the starting
        // value, so the two are not told apart in the log.
        uint hash = 2166136261u;
        if (cmd.data != null)
        {
            foreach (byte b in cmd.data)
            {
                // Each byte is xored in before the multiply. Byte order therefore matters, and the
                // same bytes reordered give another hash.
                hash = (hash ^ b) * 16777619u;
            }
        }

        commandLog.Add($"tick {Find.TickManager.TicksGame} seq {cmd.seq} player {cmd.playerId} ({Session.PlayerName(cmd.playerId)}) {cmd.handler} [{cmd.data?.Length ?? 0} bytes, hash {hash:X8}] {CommandLabel(cmd.playerId)}");
        if (commandLog.Count > CommandLogSize)
        {
            // Drops the oldest lines, so at most the last 64 commands appear in the report.
            commandLog.RemoveRange(0, commandLog.Count - CommandLogSize);
        }
    }

    // Extra context for a command's line, as supplied by the job failure trace.
    private static string CommandLabel(int playerId)
    {
        // A failing or missing context provider yields an empty label, so recording a command
        // never throws.
        try { return JobFailTrace.CommandContext?.Invoke(playerId) ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Called after a command finishes, with the job and thing IDs it used: added to that
    /// command's own line, so a change in what a command takes shows up there at once.
    /// </summary>
    public static void NoteCommandDone(int jobIds, int thingIds)
    {
        // The counts are added to the last line noted. This only holds while the finished command
        // is the most recent one noted. Zero jobs and zero things add nothing.
        if (commandLog.Count == 0 || (jobIds == 0 && thingIds == 0))
        {
            return;
        }

        commandLog[^1] += $" -> used {jobIds} job id(s), {thingIds} thing id(s)";
    }

    public static void AfterTick()
    {
        int tick = Find.TickManager.TicksGame;
        // Runs every tick, before the interval check, so the per-tick random ledger has no gaps
        // between checked ticks.
        RandAudit.EndTick(tick);
        // Clamped to at least 1, so a zero or negative setting checks every tick instead of
        // dividing by zero. With interval 60, ticks 0, 60 and 120 are checked.
        int interval = Math.Max(1, Session.Config.checksumInterval);
        if (tick % interval != 0)
        {
            return;
        }

        ulong hash = ComputeChecksum(out string detail);

        // Null when detailed reports are off, so only the hash is kept then.
        if (detail != null)
        {
            details[tick] = detail;
            detailOrder.Enqueue(tick);
            // Keeps the 8 most recent detail snapshots. detailOrder holds them oldest first, as
            // the report lists them.
            while (detailOrder.Count > DetailSize)
            {
                details.Remove(detailOrder.Dequeue());
            }
        }

        // Only the host keeps history. A client sends its hash and the host compares it, so on a
        // client the history stays empty.
        if (Session.IsHost)
        {
            history[tick] = hash;
            historyOrder.Enqueue(tick);
            while (historyOrder.Count > HistorySize)
            {
                history.Remove(historyOrder.Dequeue());
            }
        }
        else
        {
            Session.ClientSendChecksum(tick, hash);
        }
    }

    /// <summary>
    /// False when the tick was never checked, or has been pushed out by more than 64 newer checks.
    /// </summary>
    public static bool TryGetHostChecksum(int tick, out ulong hash) => history.TryGetValue(tick, out hash);

    // Fog, as an exact bit hash so two players whose fog differs in a single spot still tell the
    // report apart (a count alone would not). Covers the fog grid only, not what makes it.
    private static void FogHash(Map map, out int fogged, out ulong hash)
    {
        fogged = 0;
        hash = 2166136261u;
        // No fog grid gives 0 fogged cells and the unchanged starting hash, the same as a map with
        // no fog.
        NativeBitArray? bits = map.fogGrid?.fogGrid;
        if (bits == null || !bits.Value.IsCreated)
        {
            return;
        }

        NativeBitArray b = bits.Value;
        int cells = map.cellIndices.NumGridCells;
        for (int i = 0; i < cells; i++)
        {
            if (b.IsSet(i))
            {
                fogged++;
                // The hash is a ulong, so the mask keeps it to 32 bits as in 32-bit FNV-1a. It
                // mixes the index of each fogged cell, so the same count in other cells hashes
                // differently.
                hash = ((hash ^ (uint)i) * 16777619u) & 0xFFFFFFFFUL;
            }
        }
    }

    public static ulong ComputeChecksum(out string detail, bool includeRand = true, bool forceDetail = false)
    {
        // Detail is built only when asked for or when detailed reports are on. Otherwise sb stays
        // null and detail comes back null.
        StringBuilder sb = forceDetail || PMPMod.Settings.detailedDesyncReports ? new StringBuilder(4096) : null;
        ulong h = 1469598103934665603UL;

        // FNV-1a step over a whole 64-bit value. The result depends on the order of the Mix calls,
        // so both machines must visit everything in the same order.
        void Mix(long v) { h ^= (ulong)v; h *= 1099511628211UL; }

        int tick = Find.TickManager.TicksGame;
        // The tick goes in first, so identical state at two different ticks still hashes
        // differently.
        Mix(tick);

        if (includeRand)
        {
            // Left out for the load snapshot, so the random state is not compared there.
            Mix((long)Rand.StateCompressed);
        }
        UniqueIDsManager ids = Find.UniqueIDsManager;
        if (ids != null)
        {
            Mix(ids.nextThingID); Mix(ids.nextJobID); Mix(ids.nextBillID);
            if (sb != null) sb.AppendLine($"tick={tick} rand={(includeRand ? Rand.StateCompressed.ToString() : "(not compared)")} nextThing={ids.nextThingID} nextJob={ids.nextJobID} nextBill={ids.nextBillID}");
        }

        // Per-pawn and per-tick random counts are reported only when the audit's current tick is
        // this one.
        bool traced = RandAudit.Tick == tick;
        foreach (Map map in Find.Maps)
        {
            // Maps are mixed in Find.Maps order, which has to match between machines.
            Mix(map.uniqueID);
            List<Thing> things = map.listerThings.AllThings;
            // Things per category, indexed by the category's value.
            int[] counts = catCounts ?? (catCounts = new int[CategoryCount]);
            // Cleared per map because the buffer is shared.
            Array.Clear(counts, 0, counts.Length);
            for (int i = 0; i < things.Count; i++)
            {
                // A null thing or def counts under category 0. A value outside the enum's range is
                // not counted.
                int c = (int)(things[i]?.def?.category ?? 0);
                if (c >= 0 && c < counts.Length)
                {
                    counts[c]++;
                }
            }
            // Motes (smoke, sparks, dust, explosion flares...) are spawned by effects and eaten
            // by effects, on the machine the player is looking at. They are not part of the
            // simulation. They are counted here, left out of the checksum, and kept for the
            // detail report.
            int motes = counts.Length > (int)ThingCategory.Mote ? counts[(int)ThingCategory.Mote] : 0;
            for (int c = 0; c < counts.Length; c++)
            {
                if (c != (int)ThingCategory.Mote)
                {
                    // Count and category go in as one value: 5 things in category 3 mix 5*64+3 =
                    // 323.
                    Mix(counts[c] * 64 + c);
                }
            }
            WeatherManager weather = map.weatherManager;
            WeatherDecider decider = map.weatherDecider;
            // A missing weather mixes 0, the same as a weather whose shortHash is 0.
            Mix(weather?.curWeather?.shortHash ?? 0);
            Mix(weather?.lastWeather?.shortHash ?? 0);
            Mix(weather?.curWeatherAge ?? 0);
            Mix(decider?.curWeatherDuration ?? 0);
            // Fogged cells. Fog spreads when a side of a fogged room is opened (an explosion, a
            // tool, a trap) and is lifted when a pawn walks in and out; that happens inside the
            // simulation, so two sides whose fog differs are two different simulations.
            FogHash(map, out int fogged, out ulong fogHash);
            Mix(fogged);
            Mix((long)fogHash);
            // Filth (dirt and blood) is made and cleaned inside the simulation: its count, total
            // thickness and ID hash are compared here. The report lists at most 400 pieces.
            List<Thing> filthList = map.listerThings.ThingsInGroup(ThingRequestGroup.Filth);
            long filthThickness = 0;
            ulong filthHash = 2166136261u;
            for (int i = 0; i < filthList.Count; i++)
            {
                if (filthList[i] is Filth f)
                {
                    filthThickness += f.thickness;
                    // Mixes id*31 + thickness per piece, in the group list's order: id 100 with
                    // thickness 2 mixes 3102.
                    filthHash = ((filthHash ^ (uint)(f.thingIDNumber * 31 + f.thickness)) * 16777619u) & 0xFFFFFFFFUL;
                }
            }
            // The count is of the whole group, including entries that are not Filth.
            Mix(filthList.Count);
            Mix(filthThickness);
            Mix((long)filthHash);
            if (sb != null)
            {
                sb.AppendLine($"map {map.uniqueID}: things={things.Count - motes} (+{motes} listed motes, not compared) fogged={fogged} (fog {fogHash:X8}) weather={weather?.curWeather?.defName} (age {weather?.curWeatherAge}, lasts {decider?.curWeatherDuration}, previous {weather?.lastWeather?.defName})" + (traced ? $" rng-calls-this-tick={RandAudit.TotalThisTick}" : ""));
            }
            if (sb != null)
            {
                sb.Append("  things by category:");
                for (int c = 0; c < counts.Length; c++)
                {
                    if (counts[c] > 0)
                    {
                        sb.Append(' ').Append((ThingCategory)c).Append('=').Append(counts[c]);
                    }
                }
                sb.AppendLine();
                // Only the pieces of filth, not every item on the map.
                List<Filth> filths = filthList.OfType<Filth>().OrderByDescending(f => f.thingIDNumber).ToList();
                sb.AppendLine($"  filth: {filthList.Count} pieces, total thickness {filthThickness} (hash {filthHash:X8})");
                // Rows of 12. The cap stops after the row that starts before 400, so up to 408
                // pieces can be printed.
                for (int i = 0; i < filths.Count && i < 400; i += 12)
                {
                    sb.Append("    ").AppendLine(string.Join(" ", filths.Skip(i).Take(12).Select(f => $"{f.thingIDNumber}@{f.Position.x},{f.Position.z}:{f.thickness}")));
                }
                if (filths.Count > 400)
                {
                    sb.AppendLine("    (more not listed)");
                }
            }

            IReadOnlyList<Pawn> pawns = map.mapPawns.AllPawnsSpawned;
            for (int i = 0; i < pawns.Count; i++)
            {
                Pawn p = pawns[i];
                Mix(p.thingIDNumber);
                // Packs the cell as x*1000+z: (12, 34) becomes 12034. Cells with z of 1000 or more
                // can collide with other cells.
                Mix(p.Position.x * 1000 + p.Position.z);
                Rot4 rot = p.Rotation;
                Mix(rot.AsInt);
                Job job = p.jobs?.curJob;
                Mix(job?.def?.shortHash ?? 0);
                Mix(job?.loadID ?? 0);
                // Health scaled by 1000 and truncated: 0.9876 becomes 987, so changes below 0.001
                // do not alter the hash.
                Mix((long)((p.health?.summaryHealth?.SummaryHealthPercent ?? 0f) * 1000f));
                Pawn_PathFollower path = p.pather;
                bool moving = path != null && path.moving;
                // A pawn that is not moving mixes the packed Invalid cell for both next and
                // destination.
                IntVec3 nextCell = moving ? path.nextCell : IntVec3.Invalid;
                IntVec3 dest = moving ? path.destination.Cell : IntVec3.Invalid;
                Mix(nextCell.x * 1000 + nextCell.z);
                Mix(dest.x * 1000 + dest.z);
                Thing carried = p.carryTracker?.CarriedThing;
                bool drafted = p.drafter != null && p.drafter.Drafted;
                int queue = p.jobs?.jobQueue?.Count ?? 0;
                Mix(carried?.thingIDNumber ?? 0);
                Mix(carried?.stackCount ?? 0);
                Mix(drafted ? 1 : 0);
                Mix(queue);
                // -2 when there is no driver, apart from any index a driver reports.
                int toil = p.jobs?.curDriver?.CurToilIndex ?? -2;
                Mix(toil);
                if (sb != null)
                {
                    // Everything a pawn could plausibly differ on: position and rotation, what it is
                    // doing and at which toil, where it is walking to, what it is carrying, whether it
                    // is drafted, the stance it is standing in, its health, its needs, and the targets
                    // of its current job.
                    sb.Append($"  {p.ThingID} @{p.Position} r{p.Rotation.AsInt} job={job?.def?.defName}#{job?.loadID} toil={toil} hp={p.health?.summaryHealth?.SummaryHealthPercent:F3}");
                    Stance stance = p.stances?.curStance;
                    // The usual mobile stance is left out, so only unusual stances show up.
                    if (stance != null && stance is not Stance_Mobile)
                    {
                        sb.Append($" stance={stance.GetType().Name}");
                    }

                    if (p.Downed) sb.Append(" downed");
                    if (job != null && (job.targetA.IsValid || job.targetB.IsValid))
                    {
                        sb.Append($" A={TargetLabel(job.targetA)} B={TargetLabel(job.targetB)}");
                    }

                    if (nextCell.IsValid)
                    {
                        sb.Append($" next={nextCell} dest={dest}");
                    }

                    if (carried != null)
                    {
                        sb.Append($" carry={carried.ThingID}x{carried.stackCount}");
                    }
                    if (drafted) sb.Append(" drafted");
                    if (queue > 0)
                    {
                        sb.Append($" queue={string.Join(",", p.jobs.jobQueue.Select(q => JobAudit.Describe(q.job)))}");
                    }

                    // Every pawn that drew a number this tick, so a pawn that did not is visible.
                    if (traced && RandAudit.ByPawn.TryGetValue(p.thingIDNumber, out int draws))
                    {
                        sb.Append($" rng={draws}");
                    }

                    List<Need> needs = p.needs?.AllNeeds;
                    // Humanlike pawns list every need. Others list only food and rest.
                    if (needs != null && p.RaceProps.Humanlike)
                    {
                        sb.Append(" needs");
                        foreach (Need n in needs)
                        {
                            if (n?.def != null)
                            {
                                sb.Append(' ').Append(n.def.defName).Append('=').Append(n.CurLevel.ToString("F5"));
                            }
                        }
                    }
                    else if (p.needs != null) // non-humanlike: only food and rest
                    {
                        sb.Append($" food={p.needs.food?.CurLevel:F5} rest={p.needs.rest?.CurLevel:F5}");
                    }

                    sb.AppendLine();
                }
            }

            if (sb != null)
            {
                // Lords are written per map, after that map's pawns.
                WorldTrace.AppendLords(sb, map);
            }
        }

        // The traced ticks, by what drew the numbers: a report with this in it is about what
        // the game did (and in which code), not only how many draws the pawns made.
        if (traced && sb != null)
        {
            RandAudit.AppendTrace(sb, tick);
        }

        // Null when no detail was built.
        detail = sb?.ToString();
        return h;
    }

    private static string TargetLabel(LocalTargetInfo t)
    {
        if (!t.IsValid) return "-";
        return t.HasThing ? t.Thing.ThingID : t.Cell.ToString();
    }

    public static string BuildReport(string kind, int tick, string desyncedPlayer)
    {
        StringBuilder sb = new();
        sb.AppendLine($"Progression Multiplayer v{PMPMod.Version} desync report (protocol {PMPMod.ProtocolVersion})");
        sb.AppendLine($"Written by:        {Session.LocalName} ({(Session.IsHost ? "host" : "client")}, player #{Session.LocalPlayerId})");
        sb.AppendLine($"Desynced player:   {desyncedPlayer}");
        sb.AppendLine($"Kind:              {kind}");
        sb.AppendLine($"Epoch:             {Session.Epoch}");
        sb.AppendLine($"Reported tick:     {tick}");
        sb.AppendLine($"Local tick now:    {Find.TickManager?.TicksGame}");
        sb.AppendLine($"Local load tick:   {LoadTick}  (load hash {LoadHash:X16})");
        sb.AppendLine($"Save fingerprint:  {Session.SaveFingerprint}");
        sb.AppendLine($"Pause on load:     {Prefs.PauseOnLoad}");
        sb.AppendLine($"Mods:              {LoadedModManager.RunningModsListForReading.Count}");
        sb.AppendLine($"Written at:        {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Check interval:    {Session.Config.checksumInterval} ticks");
        sb.AppendLine($"Tracing:           detailed {PMPMod.Settings.detailedDesyncReports}, verbose (every tick) {PMPMod.Settings.verboseDesyncTracing}");
        sb.AppendLine($"Game speed:        {Find.TickManager?.CurTimeSpeed}");
        sb.AppendLine($"Cosmetic RNG:      isolated in {RandIsolation.PatchedMethods} methods; {RandIsolation.BlockedFilth} filth made by effects refused this session");
        sb.AppendLine($"System.Random:     redirected in {SimRandom.PatchedMethods} mod methods");
        sb.AppendLine($"Game data:         defs fingerprint {WorldTrace.DefsHash:X16} (must match the other report; the list per def type is at the end)");
        // The age of the report next to the retention tells whether the reported tick's trace may
        // already be gone.
        sb.AppendLine($"Trace retention:   {RandAudit.Retention} ticks (this report was written {(Find.TickManager?.TicksGame ?? tick) - tick} ticks after the reported one)");
        sb.AppendLine();
        sb.AppendLine("How to read this: diff it against the other player's report for the same epoch and tick. The first");
        sb.AppendLine("line that differs is the closest clue. 'rng=N' is how many random numbers that pawn drew in the checked");
        sb.AppendLine("tick: a pawn whose count differs is where the two games went apart. The per-tick list near the end shows");
        sb.AppendLine("the first tick whose count differs, and the traced list under a checked tick shows which code drew.");
        sb.AppendLine("The job timeline lists every job ID taken and every job start, end and queue clear, with where it");
        sb.AppendLine("ran: a tick (and the pawn ticking), a player's command, or OUTSIDE SIM (this machine only: a prime");
        sb.AppendLine("suspect). The per-tick list also shows the job and thing counters after each tick, so the first tick");
        sb.AppendLine("whose 'nextJob' differs points straight at the job timeline lines for that tick.");

        sb.AppendLine();
        sb.AppendLine("==================== state right after the synchronized load");
        sb.AppendLine(loadDetail ?? "(none: the load had not completed)");

        // Oldest first, matching the eviction order.
        foreach (int t in detailOrder)
        {
            sb.AppendLine($"==================== tick {t}");
            sb.AppendLine(details[t]);
        }

        sb.AppendLine("==================== random numbers drawn per tick (oldest first; 'other' is everything that is not a pawn's own tick)");
        RandAudit.AppendLedger(sb);
        sb.AppendLine("==================== random draws traced in every tick up to the reported one (verbose tracing; '[mod X]' marks mod code)");
        RandAudit.AppendVerbose(sb, tick);
        sb.AppendLine("==================== random draws made by mod code (not the base game) in the traced ticks");
        sb.AppendLine("(Mods with simulation logic draw random numbers legitimately. A mod that only makes sounds, visuals or UI");
        sb.AppendLine("should not be here: if its counts differ between the two reports it is the likely cause.)");
        RandAudit.AppendModSummary(sb);
        sb.AppendLine("==================== job timeline (oldest first; '<-' is the code that did it; 'why' lines name the failing check; 'lord' lines are lord toil changes with their triggers)");
        JobAudit.Append(sb);
        sb.AppendLine("==================== map generation since the load, step by step (things on the map and the random state before and after each step)");
        WorldTrace.AppendMapGen(sb);
        sb.AppendLine("==================== things spawned, removed, and filth thickened or thinned inside the simulation (oldest first; diff the two reports)");
        SimWatch.AppendSpawnLog(sb);
        sb.AppendLine("==================== world changes made OUTSIDE the simulation (this machine only: prime suspects)");
        SimWatch.Append(sb);
        sb.AppendLine("==================== world changes made by effect, fleck, mote or sound code inside the simulation (camera- and settings-dependent: prime suspects)");
        SimWatch.AppendCosmetic(sb);
        sb.AppendLine("==================== errors and warnings logged during the session");
        LogWatch.Append(sb);
        sb.AppendLine("==================== recent commands (oldest first; the hash is of the command's data)");
        if (commandLog.Count == 0)
        {
            sb.AppendLine("(none)");
        }
        foreach (string c in commandLog)
        {
            sb.AppendLine(c);
        }

        sb.AppendLine("==================== running mods, in load order (should be identical between reports)");
        foreach (ModContentPack m in LoadedModManager.RunningModsListForReading)
        {
            sb.AppendLine($"{m.PackageId}  {m.Name}");
        }

        sb.AppendLine("==================== mod settings fingerprints (a mod whose fingerprint differs between the reports has different settings per player)");
        AppendModSettings(sb);

        sb.AppendLine("==================== defs per type (hash of the def names, count, type; a line that differs means the game data differs: a mod");
        sb.AppendLine("==================== that removes or changes defs at startup from its own settings, such as Cherry Picker, is set differently)");
        WorldTrace.AppendDefs(sb);
        sb.AppendLine("==================== defs per mod (hash of the defs each mod provides; a line that differs names a mod whose version or startup settings differ)");
        WorldTrace.AppendPerMod(sb);

        return sb.ToString();
    }

    // One hash per loaded mod, of the global settings the mod keeps in its Mod object (what the mod
    // settings window writes). Skipped while a save is loading or saving.
    private static void AppendModSettings(StringBuilder sb)
    {
        // Dumping settings goes through Scribe, so it is skipped while a real save or load is
        // using it.
        if (Scribe.mode != LoadSaveMode.Inactive)
        {
            sb.AppendLine("(not taken: the game was saving or loading)");
            return;
        }
        int count = 0;
        foreach (Verse.Mod mod in LoadedModManager.ModHandles)
        {
            IExposable settings = null;
            // Mods without settings, or whose field cannot be read, are left out.
            try { settings = f_modSettings?.GetValue(mod) as IExposable; } catch { }
            if (settings == null)
            {
                continue;
            }
            string dump;
            // Scribe is forced back to Inactive after each dump, so a failed dump cannot leave the
            // next mod or the game in a writing state.
            try { dump = Scribe.saver.DebugOutputFor(settings); } catch (Exception ex) { dump = "error " + ex.GetType().Name; } finally { if (Scribe.mode != LoadSaveMode.Inactive) { try { Scribe.ForceStop(); } catch { } } }
            ulong h = 1469598103934665603UL;
            string d = dump ?? "";
            // 64-bit FNV-1a over the dump's UTF-16 chars. An error text hashes like any other
            // dump.
            for (int i = 0; i < d.Length; i++) { h ^= d[i]; h *= 1099511628211UL; }
            var pack = mod.Content;
            string packId = pack?.PackageIdPlayerFacing ?? mod.GetType().Name;
            // This mod's own settings are flagged, because they can differ between players without
            // a desync.
            sb.AppendLine($"{h:X16}  {packId}  ({settings.GetType().Name}{(ReferenceEquals(mod, PMPMod.Instance) ? ", this mod: expected to differ" : "")})");
            count++;
        }
        if (count == 0)
        {
            sb.AppendLine("(no mod has loaded settings)");
        }
    }

    public static string ReportFolder => Path.Combine(GenFilePaths.SaveDataFolderPath, "ProgressionMP_Desyncs");

    public static void WriteReportFile(string fileName, string text)
    {
        try
        {
            Directory.CreateDirectory(ReportFolder);
            // The author part can be a player name, so invalid file name characters are replaced
            // before use.
            string path = Path.Combine(ReportFolder, SanitizeFileName(fileName));
            File.WriteAllText(path, text);
            PMPLog.Warning($"Desync report written to {path}");
        }
        catch (Exception ex)
        {
            PMPLog.Error($"Could not write desync report: {ex.Message}");
        }
    }

    /// <summary>
    /// Epoch, tick and author keep reports from different players and epochs in separate files.
    /// </summary>
    public static string ReportFileName(int tick, string author) => $"desync_e{Session.Epoch}_t{tick}_{author}.txt";

    private static string SanitizeFileName(string s)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            s = s.Replace(c, '_');
        }

        return s;
    }
}
