/*
 * Shares each player's map pointer, selection and colour with the other players and draws theirs
 * on the local map. FrameUpdate polls the local state and sends a compact Presence packet when it
 * changes, at a limited rate, and turns a short middle click into a MapPing packet. Receive
 * decodes both packet kinds into the remotes table and the pings list. Two Harmony postfixes on
 * MapInterface read that shared state every frame: DrawWorld paints selection frames and ping
 * rings as meshes, and DrawScreen paints cursors and name labels as GUI. Outside a session,
 * ResetIfIdle empties the remote state so the next session starts clean and sends at once.
 */
using HarmonyLib;
using ProgressionMP.Compat;
using ProgressionMP.Net;
using ProgressionMP.Sync;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.Sound;
using Map = Verse.Map;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProgressionMP.UI;

/// <summary>
/// Shows each player's selection and mouse cursor on everyone else's screen, tinted with
/// their colour, plus middle-click map pings. World-space highlights are drawn from
/// MapInterfaceUpdate; the cursors and name labels are screen-space GUI and are drawn from
/// OnGUI, after the map's own GUI pass, where they draw on top.
/// </summary>
[StaticConstructorOnStartup]
public static class PlayerPresence
{
    // ---------------- colours ----------------
    public static readonly Color[] Presets =
    {
        new Color(0.95f, 0.26f, 0.26f), new Color(1f, 0.55f, 0.15f), new Color(1f, 0.85f, 0.2f), new Color(0.65f, 0.95f, 0.25f),
        new Color(0.25f, 0.8f, 0.35f), new Color(0.2f, 0.8f, 0.7f), new Color(0.3f, 0.9f, 1f), new Color(0.35f, 0.6f, 1f),
        new Color(0.3f, 0.35f, 0.95f), new Color(0.6f, 0.35f, 0.95f), new Color(0.95f, 0.35f, 0.9f), new Color(1f, 0.55f, 0.7f),
        new Color(0.95f, 0.95f, 0.95f), new Color(0.6f, 0.6f, 0.65f), new Color(0.6f, 0.4f, 0.25f), new Color(0.85f, 0.7f, 0.35f),
    };

    /// <summary>The pawn's favourite colour, whichever form the game stores it in; null when it has none.</summary>
    public static Color? FavoriteColorOf(Pawn pawn)
    {
        // favoriteColor is read as object and pattern-matched, so either a ColorDef or a plain
        // Color is accepted; a null pawn or story falls through to null.
        object fav = pawn?.story?.favoriteColor;
        if (fav is ColorDef def) return def.color;
        if (fav is Color c) return c;
        return null;
    }

    /// <summary>
    /// Without the PerspectiveShift compatibility layer there is no local pawn, so LocalColor's
    /// favourite-colour branch never applies.
    /// </summary>
    private static Pawn LocalPawn => PerspectiveShiftCompat.Available ? PerspectiveShiftCompat.Instance.LocalPawn : null;

    /// <summary>The local player's colour: the pawn's favourite if enabled, else the picked one, else a preset chosen by name.</summary>
    public static Color LocalColor
    {
        get
        {
            PMPSettings settings = PMPMod.Settings;
            if (settings.useFavoriteColor && FavoriteColorOf(LocalPawn) is Color fav) return Opaque(fav);
            // A picked colour with alpha 0.5 or below is treated as not picked.
            if (settings.playerColor.a > 0.5f) return Opaque(settings.playerColor);
            // Hashes the name with a fixed 17/31 scheme, so every machine computing it from the
            // same name lands on the same preset.
            int hash = 17;
            foreach (char ch in Session.LocalName ?? "") hash = hash * 31 + ch;
            // Masking off the sign bit keeps the index non-negative after overflow; an empty or
            // null name gives hash 17, and 17 % 16 = 1 selects the orange preset.
            return Presets[(hash & int.MaxValue) % Presets.Length];
        }
    }

    /// <summary>
    /// Highlight layers set their own alpha in Solid and Arrow, so the base colour is forced fully
    /// opaque.
    /// </summary>
    private static Color Opaque(Color c) => new(c.r, c.g, c.b, 1f);

    /// <summary>A player's colour as last reported; white until it has arrived.</summary>
    public static Color ColorOf(int playerId)
    {
        // The local colour is computed live and never stored in remotes.
        if (playerId == Session.LocalPlayerId) return LocalColor;
        if (!remotes.TryGetValue(playerId, out Remote rem) || !rem.hasColor) return Color.white;
        return rem.color;
    }

    // ---------------- who what is ----------------
    /// <summary>Remote players' last reported state, by player id.</summary>
    private sealed class Remote
    {
        public int id;
        public Color color = Color.white;
        public bool hasColor;   // colour arrived at least once; until then white
        /// <summary>
        /// -1 means the sender is not looking at a map, and the cursor is then hidden.
        /// </summary>
        public int mapId = -1;
        /// <summary>
        /// At most 64 ids, because both the sender and Receive cap the list there.
        /// </summary>
        public int[] selection = Array.Empty<int>();   // thingIDNumbers, kept compact on purpose
        public bool cursorOnMap;   // pointer is over the map
        /// <summary>
        /// target is the last reported position; shown eases towards it in DrawScreen.
        /// </summary>
        public Vector3 target;   // map position, smoothed towards on draw
        public Vector3 shown;
        /// <summary>
        /// False until a position arrives for the current map; a map change clears it so the cursor
        /// jumps instead of gliding across from another map.
        /// </summary>
        public bool placed;
        /// <summary>
        /// Rebuilt by Resolve from mapId and selection, throttled by the three fields below.
        /// </summary>
        public readonly List<Thing> things = new List<Thing>();   // resolved from mapId+selection
        public int resolvedMap = -1;
        public bool resolveDirty = true;
        public float lastResolve;
        /// <summary>
        /// Realtime of the last Presence packet; the cursor is hidden after 5 s of silence and the
        /// selection glow after 10 s.
        /// </summary>
        public float lastHeard;
    }

    /// <summary>
    /// At most one open ping per player, because AddPing replaces the previous one.
    /// </summary>
    private sealed class Ping
    {
        public int playerId;
        public string name;
        public Color color;
        public int mapId;
        public Vector3 pos;
        public float start;
    }

    private static readonly Dictionary<int, Remote> remotes = new Dictionary<int, Remote>();
    private static readonly List<Ping> pings = new List<Ping>();
    /// <summary>
    /// Set by FrameUpdate and Receive; ResetIfIdle only clears when it is set, so idle frames do
    /// not clear repeatedly.
    /// </summary>
    private static bool hasState;   // we have sent or received a presence packet this session
    private static float lastSentAt = -10f;
    /// <summary>
    /// Differs from the -1 sent in world view, so the first send after startup counts as a change.
    /// </summary>
    private static int lastMapId = int.MinValue;
    private static Vector3 lastPos;
    private static bool lastOnMap;
    private static Color lastColor;
    private static int lastSelHash;
    private const float PingMapSeconds = 8f;     // visible expanding rings on the map
    /// <summary>
    /// Rings stop drawing after PingMapSeconds, while FrameUpdate keeps the entry until
    /// PingAlertSeconds so the alert panel can still list it.
    /// </summary>
    private const float PingAlertSeconds = 15f;  // remains listed in the vanilla alert panel

    /// <summary>
    /// Called from DrawWorld each frame.
    /// </summary>
    private static void ResetIfIdle()
    {
        if (Session.InSession || !hasState) return;
        remotes.Clear();
        pings.Clear();
        hasState = false;
        lastSentAt = -10f;   // send at once in the next session
    }

    public static void FrameUpdate()
    {
        hasState = true;
        // Nothing is sent or pruned outside a playing, loaded game with lockstep active.
        if (Current.ProgramState != ProgramState.Playing || Session.Loading || !Lockstep.Active)
            return;
        try
        {
            SendPresenceIfChanged();
            HandleMiddleClick();
            // Drops remotes whose player has left Session.Players; ToList copies the keys first
            // because removing from a Dictionary during its enumeration throws.
            foreach (var id in remotes.Keys.Where(id => Session.Players.All(p => p.id != id)).ToList())
                remotes.Remove(id);
            pings.RemoveAll(p => Time.realtimeSinceStartup - p.start > PingAlertSeconds);
        }
        catch (Exception e) { PMPLog.WarningOnce("Player presence: " + e, 20709); }
    }

    private static void SendPresenceIfChanged()
    {
        Map map = Find.CurrentMap;
        // The world view counts as off the map even while a map exists.
        bool onMap = map != null && !WorldRendererUtility.WorldSelected;
        int mapId = onMap ? map.uniqueID : -1;
        // Only x and z of this position go on the wire.
        Vector3 pos = onMap ? Verse.UI.MouseMapPosition() : Vector3.zero;

        Color color = LocalColor;
        List<int> selIds = new List<int>();
        // Non-Thing selections are skipped, as are things that are not spawned on this map, and
        // the list stops at 64 ids.
        if (onMap)
            foreach (var o in Find.Selector.SelectedObjectsListForReading)
                if (o is Thing t && t.Spawned && t.Map == map) { selIds.Add(t.thingIDNumber); if (selIds.Count >= 64) break; }
        // An order-sensitive hash of the ids lets the previous selection be compared without
        // keeping the list.
        int selHash = 17;
        foreach (var id in selIds) selHash = selHash * 31 + id;

        float now = Time.realtimeSinceStartup;
        // Changes go out at up to 15 a second, an unchanged state once a second.
        bool changed = mapId != lastMapId || onMap != lastOnMap || selHash != lastSelHash || color != lastColor
                       || (pos - lastPos).sqrMagnitude > 0.0025f;
        // A change waits at least 1/15 s (about 0.067 s) after the last send; an unchanged state
        // is resent every second, keeping receivers' lastHeard within their 5 s and 10 s timeouts.
        if (changed ? now - lastSentAt < 1f / 15f : now - lastSentAt < 1f) return;

        lastSentAt = now;
        // These are updated only on an actual send, so a change held back by the rate limit is
        // still seen as different next frame and goes out then.
        lastMapId = mapId; lastOnMap = onMap; lastSelHash = selHash; lastColor = color; lastPos = pos;

        // Layout: three colour bytes, map id, x, z, a short count, then one int per id; Receive
        // reads it back in this order.
        var w = new ByteWriter();
        WriteColor(w, color);
        w.WriteInt(mapId);
        w.WriteFloat(pos.x);
        w.WriteFloat(pos.z);
        w.WriteShort((short)selIds.Count);
        foreach (int id in selIds) w.WriteInt(id);
        Session.SendPresence(Packet.Presence, w.ToArray());
    }

    private static void WriteColor(ByteWriter w, Color c)
    {
        // Each channel is clamped to 0..1 and scaled to a byte, so 0.95 becomes 242.25 and rounds
        // to 242.
        w.WriteByte((byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255));
        w.WriteByte((byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255));
        w.WriteByte((byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255));
    }

    /// <summary>
    /// Alpha is not sent, so received colours are always opaque.
    /// </summary>
    private static Color ReadColor(ByteReader r) => new(r.ReadByte() / 255f, r.ReadByte() / 255f, r.ReadByte() / 255f, 1f);

    // ---------------- middle-click ping ----------------
    private static float middleDownAt = -1f;
    private static Vector2 middleDownPos;
    private static float lastPingAt = -10f;

    private static void HandleMiddleClick()
    {
        // When disabled, a pending press is forgotten so re-enabling cannot fire from an old
        // press.
        if (!PMPMod.Settings.middleClickPing) { middleDownAt = -1f; return; }
        // Polled, not Harmony-patched.
        if (Input.GetMouseButtonDown(2)) { middleDownAt = Time.realtimeSinceStartup; middleDownPos = Input.mousePosition; }
        // A release counts only if the press was seen by this code.
        if (!Input.GetMouseButtonUp(2) || middleDownAt < 0f) return;

        float held = Time.realtimeSinceStartup - middleDownAt;
        float moved = ((Vector2)Input.mousePosition - middleDownPos).magnitude;
        middleDownAt = -1f;
        // A press longer than 0.4 s or one that moved more than 8 pixels is not a ping.
        if (held > 0.4f || moved > 8f) return;   // a hold or a drag (camera pan)

        Map map = Find.CurrentMap;
        if (map == null || WorldRendererUtility.WorldSelected) return;
        // Clicks over any window are ignored.
        if (Find.WindowStack.GetWindowAt(Verse.UI.MousePositionOnUIInverted) != null) return;
        // At most one ping every 0.5 s; the cooldown starts before the bounds check, so an
        // out-of-bounds click also uses it up.
        if (Time.realtimeSinceStartup - lastPingAt < 0.5f) return;
        lastPingAt = Time.realtimeSinceStartup;

        Vector3 pos = Verse.UI.MouseMapPosition();
        if (!pos.ToIntVec3().InBounds(map)) return;   // Clicking the void beyond the map edge pings nothing.
        Color color = LocalColor;

        // Receive drops packets carrying the local id, so the local copy of the ping is added here
        // directly.
        AddPing(Session.LocalPlayerId, color, map.uniqueID, pos, local: true);
        var w = new ByteWriter();
        WriteColor(w, color);
        // Ping layout: three colour bytes, map id, x, z.
        w.WriteInt(map.uniqueID);
        w.WriteFloat(pos.x);
        w.WriteFloat(pos.z);
        Session.SendPresence(Packet.MapPing, w.ToArray());
    }

    public static void Receive(Packet type, int playerId, byte[] data)
    {
        // Packets from the local player are ignored.
        if (playerId == Session.LocalPlayerId) return;
        hasState = true;
        try
        {
            var r = new ByteReader(data);
            if (type == Packet.Presence)
            {
                if (!remotes.TryGetValue(playerId, out Remote rem))
                    remotes[playerId] = rem = new Remote { id = playerId };
                rem.color = ReadColor(r); rem.hasColor = true;
                int mapId = r.ReadInt();
                Vector3 pos = new(r.ReadFloat(), 0f, r.ReadFloat());
                // All n ids are read so the reader stays aligned, but only the first 64 are kept;
                // a negative n gives an empty array and an empty loop.
                int n = r.ReadShort();
                int[] sel = new int[Mathf.Clamp(n, 0, 64)];
                for (int i = 0; i < n; i++) { int id = r.ReadInt(); if (i < sel.Length) sel[i] = id; }
                // A change of map makes the cursor snap to its new position instead of easing in
                // from the old map.
                if (mapId != rem.mapId) rem.placed = false;
                rem.mapId = mapId; rem.cursorOnMap = mapId >= 0; rem.target = pos;
                if (!rem.placed) { rem.shown = pos; rem.placed = true; }
                // The rescan flag is raised only when the selection really differs, so the
                // once-a-second resends cause no rescan.
                if (!sel.SequenceEqual(rem.selection)) { rem.selection = sel; rem.resolveDirty = true; }
                rem.lastHeard = Time.realtimeSinceStartup;
            }
            else if (type == Packet.MapPing)
            {
                Color color = ReadColor(r);
                int mapId = r.ReadInt();
                Vector3 pos = new(r.ReadFloat(), 0f, r.ReadFloat());
                AddPing(playerId, color, mapId, pos, local: false);
            }
        }
        catch (Exception e) { PMPLog.WarningOnce("Bad presence data: " + e.Message, 20710); }
    }

    private static void AddPing(int playerId, Color color, int mapId, Vector3 pos, bool local)
    {
        // The name is captured when the ping is made and kept for its labels.
        string name = Session.PlayerName(playerId);
        pings.RemoveAll(p => p.playerId == playerId);   // Replace rather than stack when a player spams.
        pings.Add(new Ping { playerId = playerId, name = name, color = color, mapId = mapId, pos = pos, start = Time.realtimeSinceStartup });

        // The ping's map may not exist locally, and target is then null.
        Map target = Find.Maps.FirstOrDefault(m => m.uniqueID == mapId);
        // A local ping gets only a click sound, with no message.
        if (local) { SoundDefOf.Tick_High.PlayOneShotOnCamera(null); return; }

        // With the map unknown, the message has no jump target.
        var targets = target != null
            ? new LookTargets(new[] { new GlobalTargetInfo(pos.ToIntVec3(), target) })
            : LookTargets.Invalid;
        // A location suffix appears only when the map is known and is not the one being viewed.
        string where = target == null ? ""
            : target == Find.CurrentMap ? ""
            : " on " + (target.Parent?.LabelCap ?? "another map");
        Messages.Message(name + " pinged a location" + where + ".", targets, MessageTypeDefOf.NeutralEvent, historical: false);
    }

    /// <summary>Open locator pings, most recent first, for the Vanilla alert panel.</summary>
    public static List<GlobalTargetInfo> AlertTargets()
    {
        var targets = new List<GlobalTargetInfo>();
        // Pings on maps not present locally are left out, so this can be shorter than the count
        // from LatestPing.
        foreach (Ping p in pings.OrderByDescending(p => p.start))
        {
            Map map = Find.Maps.FirstOrDefault(m => m.uniqueID == p.mapId);
            if (map != null) targets.Add(new GlobalTargetInfo(p.pos.ToIntVec3(), map));
        }
        return targets;
    }

    /// <summary>Most recent open ping, for the alert caption. Null/empty name when there are none.</summary>
    internal static (string name, Color color, int count) LatestPing()
    {
        Ping latest = pings.OrderByDescending(x => x.start).FirstOrDefault();
        // The count covers every open ping, including those on unknown maps.
        return latest != null ? (latest.name, latest.color, pings.Count) : (null, Color.white, 0);
    }

    // ---------------- drawing ----------------
    /// <summary>Materials keyed by colour and alpha quantised to 32 steps.</summary>
    private static readonly Dictionary<int, Material> solidMats = new Dictionary<int, Material>();
    private static readonly Dictionary<int, Material> arrowMats = new Dictionary<int, Material>();

    /// <summary>
    /// Five bits per channel and for alpha give a 20-bit key; for example r = 0.95 gives 29.45,
    /// stored as 29. Colours within one step share a material.
    /// </summary>
    private static int Key(Color c, float a)
    {
        static int Q(float v) => Mathf.Clamp(Mathf.RoundToInt(v * 31f), 0, 31);
        return (Q(c.r) << 15) | (Q(c.g) << 10) | (Q(c.b) << 5) | Q(a);
    }

    private static Material Solid(Color c, float alpha)
    {
        int key = Key(c, alpha);
        if (!solidMats.TryGetValue(key, out Material m))
        {
            solidMats[key] = m = MaterialPool.MatFrom(BaseContent.WhiteTex, ShaderDatabase.MetaOverlay,
                // Alpha rounded to the same 32 steps as the colour key.
                new Color(c.r, c.g, c.b, Mathf.Round(alpha * 31f) / 31f));
        }
        return m;
    }

    private static Material Arrow(Color c, float alpha)
    {
        int key = Key(c, alpha);
        if (!arrowMats.TryGetValue(key, out Material m))
        {
            // Falls back to a plain white texture when vanilla's arrow material or texture is
            // unavailable.
            Texture2D tex = GenDraw.ArrowMatWhite?.mainTexture as Texture2D ?? BaseContent.WhiteTex;
            arrowMats[key] = m = MaterialPool.MatFrom(tex, ShaderDatabase.MetaOverlay,
                new Color(c.r, c.g, c.b, Mathf.Round(alpha * 31f) / 31f));
        }
        return m;
    }

    /// <summary>Vanilla's selection-frame layer, so the boxes occlude like the built-in highlight.</summary>
    private static float Alt => AltitudeLayer.MetaOverlays.AltitudeFor();

    /// <summary>One straight stroke, a plane mesh stretched from a to b.</summary>
    private static void Line(Vector3 a, Vector3 b, float width, Material mat)
    {
        // Both ends are moved to the overlay altitude, so the stroke lies flat on the map.
        a.y = b.y = Alt;
        Vector3 d = b - a;
        float length = d.magnitude;
        // Zero-length strokes are skipped, since LookRotation needs a non-zero direction.
        if (length < 0.001f) return;
        // The unit plane is centred between the ends, turned along d, and scaled to width across
        // and length along.
        Graphics.DrawMesh(MeshPool.plane10, Matrix4x4.TRS((a + b) * 0.5f, Quaternion.LookRotation(d), new Vector3(width, 1f, length)), mat, 0);
    }

    private static void Box(float x0, float z0, float x1, float z1, float width, Material mat)
    {
        // The horizontal edges reach half a width past each corner, so the corners are filled
        // square.
        float o = width * 0.5f;
        Line(new Vector3(x0 - o, 0, z0), new Vector3(x1 + o, 0, z0), width, mat);
        Line(new Vector3(x0 - o, 0, z1), new Vector3(x1 + o, 0, z1), width, mat);
        Line(new Vector3(x0, 0, z0 - o), new Vector3(x0, 0, z1 + o), width, mat);
        Line(new Vector3(x1, 0, z0 - o), new Vector3(x1, 0, z1 + o), width, mat);
    }

    /// <summary>
    /// The circle is approximated by 32 straight chords.
    /// </summary>
    private static void Circle(Vector3 c, float radius, float width, Material mat)
    {
        const int segments = 32;
        Vector3 prev = c + new Vector3(radius, 0f, 0f);
        for (int i = 1; i <= segments; i++)
        {
            float a = i * Mathf.PI * 2f / segments;
            Vector3 next = c + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
            Line(prev, next, width, mat);
            prev = next;
        }
    }

    /// <summary>A pawn gets a frame sized by its body, other things one around their occupied cells. Three nested boxes, wide and faint to narrow and solid, over a faint fill.</summary>
    private static void Glow(Thing t, Color c, float pulse)
    {
        float x0, z0, x1, z1;
        if (t is Pawn pawn)
        {
            Vector3 p = pawn.DrawPos;
            // Half-size is BodySize / 2 clamped to 0.5..1.5, plus 0.08; body size 1 gives 0.58,
            // and body size 4 hits the cap at 1.58.
            float bs = Mathf.Max(0.5f, Mathf.Min(1.5f, pawn.BodySize * 0.5f)) + 0.08f;
            x0 = p.x - bs; x1 = p.x + bs; z0 = p.z - bs; z1 = p.z + bs;
        }
        else
        {
            var rect = t.OccupiedRect();
            x0 = rect.minX - 0.04f; z0 = rect.minZ - 0.04f;
            // maxX and maxZ are the last occupied cell indices, and each cell spans one tile,
            // hence the +1.
            x1 = rect.maxX + 1.04f; z1 = rect.maxZ + 1.04f;
        }

        // pulse runs from 0 to 1, so the outer layers breathe while the thin inner line stays at
        // 0.95 alpha.
        Box(x0, z0, x1, z1, 0.3f, Solid(c, 0.12f + 0.1f * pulse));
        Box(x0, z0, x1, z1, 0.15f, Solid(c, 0.3f + 0.15f * pulse));
        Box(x0, z0, x1, z1, 0.05f, Solid(c, 0.95f));

        Vector3 centre = new((x0 + x1) * 0.5f, Alt, (z0 + z1) * 0.5f);
        // The fill is the unit plane scaled to the frame's full width and depth.
        Graphics.DrawMesh(MeshPool.plane10, Matrix4x4.TRS(centre, Quaternion.identity, new Vector3(x1 - x0, 1f, z1 - z0)),
            Solid(c, 0.06f + 0.05f * pulse), 0);
    }

    /// <summary>World-space highlights, from Harmony's MapInterfaceUpdate postfix.</summary>
    private static void DrawWorld()
    {
        ResetIfIdle();
        if (!Session.InSession || Session.Loading) return;
        Map map = Find.CurrentMap;
        // Nothing is drawn while the world map is shown.
        if (map == null || !WorldRendererUtility.DrawingMap) return;
        float now = Time.realtimeSinceStartup;
        // The pulse completes one cycle every 2π/4, about 1.57 s.
        float pulse = 0.5f + 0.5f * Mathf.Sin(now * 4f);
        PMPSettings settings = PMPMod.Settings;
        if (settings.showSelectionGlow)
            foreach (Remote rem in remotes.Values)
            {
                // Nothing heard for 10 s: the player's selection is no longer shown.
                if (rem.mapId != map.uniqueID || now - rem.lastHeard > 10f) continue;
                // Resolve decides on its own whether the cached list is still current.
                Resolve(rem, map, now);
                // Things may have despawned or moved maps since the last resolve, which can be up
                // to 2 s old, so each one is checked again.
                foreach (Thing t in rem.things) if (t.Spawned && t.Map == map) Glow(t, rem.color, pulse);
            }
        if (settings.showOwnSelectionGlow)
        {
            Color own = LocalColor;
            foreach (object o in Find.Selector.SelectedObjectsListForReading)
                if (o is Thing t && t.Spawned && t.Map == map) Glow(t, own, pulse);
        }
        foreach (Ping p in pings)
        {
            float age = now - p.start;
            if (p.mapId != map.uniqueID || age > PingMapSeconds) continue;
            // Full strength until 7 s, then a linear fade to zero at 8 s.
            float fade = age < PingMapSeconds - 1f ? 1f : PingMapSeconds - age;
            // Two offset rings, each expanding to 3 tiles.
            for (int i = 0; i < 2; i++)
            {
                // Each ring repeats every 1.2 s, the second 0.6 s ahead; at age 0.3 s ring 0 is at
                // 0.25, a radius of 1.05 and alpha 0.675.
                float ring = ((age + i * 0.6f) % 1.2f) / 1.2f;
                Circle(p.pos, 0.4f + ring * 2.6f, 0.12f, Solid(p.color, (1f - ring) * 0.9f * fade));
            }
            Circle(p.pos, 0.35f, 0.08f, Solid(p.color, 0.95f * fade));
            DrawPingArrow(p.pos, p.color, fade, age);
        }
    }

    /// <summary>
    /// An arrow bobbing next to a ping near the view centre; for a ping further away, an arrow
    /// at a fixed distance from the view centre, turned towards it.
    /// </summary>
    private static void DrawPingArrow(Vector3 target, Color color, float fade, float age)
    {
        Material mat = Arrow(color, 0.95f * fade);
        // The map point under the centre of the screen.
        Vector3 screen = Verse.UI.UIToMapPosition(Verse.UI.screenWidth / 2f, Verse.UI.screenHeight / 2f);
        Vector3 toward = target - screen;
        toward.y = 0f;
        // 81 is 9 tiles squared, so pings within 9 tiles of the view centre get the bobbing arrow
        // beside them.
        if (toward.sqrMagnitude < 81f)
        {
            Vector3 pos = target;
            pos.y = Alt;
            pos.z -= 1.5f + 0.25f * Mathf.Sin(age * 6f);   // Pronounced bounce, unmistakable on screen.
            Graphics.DrawMesh(MeshPool.plane20, pos, Quaternion.identity, mat, 0);
            return;
        }

        Vector3 dir = toward.normalized;
        // Otherwise the arrow sits 7 tiles from the view centre, pointing along the direction to
        // the ping.
        Vector3 edge = screen + dir * 7f;
        edge.y = Alt;
        Graphics.DrawMesh(MeshPool.plane20, edge, Quaternion.LookRotation(dir), mat, 0);
    }

    private static void Resolve(Remote rem, Map map, float now)
    {
        // A rescan happens when the selection changed, the map differs from the last resolve, or 2
        // s have passed, which picks up things that spawn later.
        if (!rem.resolveDirty && rem.resolvedMap == map.uniqueID && now - rem.lastResolve < 2f) return;
        rem.resolveDirty = false;
        rem.resolvedMap = map.uniqueID;
        rem.lastResolve = now;
        rem.things.Clear();
        if (rem.selection.Length == 0) return;

        // One pass over the map with an O(1) lookup per thing, not 64 thingIDNumber scans.
        var wanted = new HashSet<int>(rem.selection);
        List<Thing> all = map.listerThings.AllThings;
        // The scan stops as soon as as many things are found as there are distinct wanted ids.
        for (int i = 0; i < all.Count && rem.things.Count < wanted.Count; i++)
            if (wanted.Contains(all[i].thingIDNumber)) rem.things.Add(all[i]);
    }

    /// <summary>
    /// A 32x32 arrow cursor: white with a dark outline inside the shape and a soft shadow just
    /// outside it, tinted by GUI.color when drawn.
    /// </summary>
    private static Texture2D cursorTex;
    private static Texture2D CursorTex
    {
        get
        {
            // Built once on first use and cached.
            if (cursorTex != null) return cursorTex;
            // Outline points in pixel coordinates with y running down, the tip at (1, 1).
            var poly = new[] { new Vector2(1f, 1f), new Vector2(1f, 23f), new Vector2(7f, 18f), new Vector2(11f, 27f), new Vector2(15f, 25f), new Vector2(11f, 17f), new Vector2(18f, 17f) };
            var inside = new bool[32, 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)   // Even-odd test at texel centres.
                    inside[x, y] = Inside(x + 0.5f, y + 0.5f);

            bool Inside(float x, float y)
            {
                bool odd = false;
                // Counts crossings of a horizontal ray with each edge; an odd count means inside.
                for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                    if ((poly[i].y > y) != (poly[j].y > y)
                        && x < (poly[j].x - poly[i].x) * (y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                        odd = !odd;
                return odd;
            }

            bool In(int x, int y) => x >= 0 && y >= 0 && x < 32 && y < 32 && inside[x, y];
            var tex = new Texture2D(32, 32, TextureFormat.ARGB32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // A texel is an edge when any of its eight neighbours differs in inside-ness;
                    // inside edges become the dark outline and outside edges the soft shadow.
                    bool edge = false;
                    for (int dy = -1; dy <= 1 && !edge; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                            if (In(x + dx, y + dy) != In(x, y)) { edge = true; break; }
                    var c = In(x, y)
                        ? (edge ? new Color(0.08f, 0.08f, 0.08f, 1f) : Color.white)
                        : (edge ? new Color(0f, 0f, 0f, 0.55f) : new Color(0f, 0f, 0f, 0f));
                    tex.SetPixel(x, 31 - y, c);   // The shape is laid out top-down; texture rows run bottom-up.
                }
            tex.Apply();
            return cursorTex = tex;
        }
    }

    /// <summary>
    /// Everyone's cursors and ping name labels, from OnGUI, after the map's own GUI, so they draw on top.
    /// </summary>
    private static void DrawScreen()
    {
        // Only the Repaint event draws, so the cursor smoothing below advances once per frame
        // instead of once per GUI event.
        if (!Session.InSession || Session.Loading || Event.current.type != EventType.Repaint) return;
        // Nothing is drawn while screenshot mode hides the UI.
        if (Find.UIRoot is UIRoot_Play root && root.screenshotMode.FiltersCurrentEvent) return;
        Map map = Find.CurrentMap;
        if (map == null || WorldRendererUtility.WorldSelected) return;
        float now = Time.realtimeSinceStartup;
        GameFont oldFont = Text.Font;
        TextAnchor oldAnchor = Text.Anchor;
        Color oldColor = GUI.color;
        Text.Font = GameFont.Tiny;

        if (PMPMod.Settings.showCursors)
            foreach (Remote rem in remotes.Values)
            {
                if (!rem.cursorOnMap || rem.mapId != map.uniqueID || now - rem.lastHeard > 5f) continue;
                // Frame-rate independent smoothing: at 60 fps, 1 - e^(-0.3) closes about 26% of
                // the remaining gap each frame.
                rem.shown = Vector3.Lerp(rem.shown, rem.target, 1f - Mathf.Exp(-Time.deltaTime * 18f));
                Vector2 screen = Verse.UI.MapToUIPosition(rem.shown);
                GUI.color = rem.color;
                // GUI.color tints the white texture; the one-pixel offset puts the tip, texel (1,
                // 1), on the reported point.
                GUI.DrawTexture(new Rect(screen.x - 1f, screen.y - 1f, 22f, 22f), CursorTex);
                Label(new Vector2(screen.x + 14f, screen.y + 18f), Session.PlayerName(rem.id), rem.color, TextAnchor.UpperLeft);
            }

        // Name labels under the pings on the current map.
        foreach (Ping p in pings)
        {
            float age = now - p.start;
            if (p.mapId != map.uniqueID || age > PingMapSeconds) continue;
            Vector2 screen = Verse.UI.MapToUIPosition(p.pos);
            Label(new Vector2(screen.x, screen.y + 14f), p.name, p.color, TextAnchor.UpperCenter);
        }
        // The font, anchor and colour are restored so later GUI drawing is unaffected.
        Text.Font = oldFont;
        Text.Anchor = oldAnchor;
        GUI.color = oldColor;
    }

    /// <summary>A small dark-backed label, vanilla's map-note treatment.</summary>
    private static void Label(Vector2 at, string text, Color color, TextAnchor anchor)
    {
        Vector2 size = Text.CalcSize(text);
        // UpperCenter centres the label on the point; any other anchor starts it there.
        float x = anchor == TextAnchor.UpperCenter ? at.x - size.x / 2f : at.x;
        var rect = new Rect(x - 3f, at.y, size.x + 6f, size.y);
        GUI.color = new Color(0f, 0f, 0f, 0.55f);
        GUI.DrawTexture(rect, BaseContent.WhiteTex);
        GUI.color = color;
        // This changes Text.Anchor; DrawScreen restores the previous value when it finishes.
        Text.Anchor = TextAnchor.MiddleCenter;
        Widgets.Label(rect, text);
    }

    // ---------------- hooks ----------------
    [HarmonyPatch(typeof(MapInterface), nameof(MapInterface.MapInterfaceUpdate))]
    private static class Patch_MapInterfaceUpdate
    {
        /// <summary>
        /// Exceptions are caught and reported through PMPLog.WarningOnce, so they do not escape
        /// into the map's per-frame update.
        /// </summary>
        private static void Postfix()
        {
            try { DrawWorld(); }
            catch (Exception e) { PMPLog.WarningOnce("Player presence drawing: " + e, 20711); }
        }
    }

    /// <summary>
    /// This runs in the map's GUI pass before the main tabs, so the tabs still draw over cursors
    /// and labels.
    /// </summary>
    [HarmonyPatch(typeof(MapInterface), nameof(MapInterface.MapInterfaceOnGUI_BeforeMainTabs))]
    private static class Patch_MapInterfaceOnGUI
    {
        private static void Postfix()
        {
            // Failures here are reported under their own key, separate from the world-space
            // drawing's.
            try { DrawScreen(); }
            catch (Exception e) { PMPLog.WarningOnce("Player presence labels: " + e, 20712); }
        }
    }
}
