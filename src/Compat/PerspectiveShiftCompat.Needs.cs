/*
 * Applies Fulfill needs toggle, threshold and "return after" changes through "ps.needs" commands.
 * On the issuing machine the toggle is sent at once. A threshold is parked in pendingThreshold,
 * which the GetAutoNeedThreshold prefix shows back locally, and FlushNeedThresholds, called from
 * FrameUpdate, sends values that changed. ExecNeeds applies each op on every machine. When the
 * issuer's own matching threshold comes back, the pending and sent entries are cleared and the
 * slider reads the real value again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ProgressionMP.Net;
using ProgressionMP.Sync;
using RimWorld;
using UnityEngine;
using Verse;

namespace ProgressionMP.Compat;

public sealed partial class PerspectiveShiftCompat
{
    // Fulfill needs toggles and thresholds are applied through commands; threshold changes
    // show locally until their command returns and are sent at most every 0.15 s.

    private static bool Prefix_SetAutoNeedEnabled(object __0, bool __1)
    {
        // In deterministic code the setter runs; this is the path ExecNeeds' reflection call
        // takes.
        if (!Lockstep.Active || Lockstep.InDeterministic) return true;
        if (!Lockstep.ShouldIntercept) return true;
        ByteWriter w = new ByteWriter();
        w.WriteByte(NeedEnabled);
        // The need enum travels as its integer value, after the NeedEnabled op byte.
        w.WriteInt(Convert.ToInt32(__0));
        w.WriteBool(__1);
        Session.SendCommand("ps.needs", w.ToArray());
        return false;
    }

    private static bool Prefix_SetAutoNeedThreshold(object __0, float __1)
    {
        if (!Lockstep.Active || Lockstep.InDeterministic) return true;
        if (!Lockstep.ShouldIntercept) return true;
        // The latest value per need replaces earlier ones; nothing is sent here.
        Instance.pendingThreshold[Convert.ToInt32(__0)] = __1;
        return false;
    }

    private static bool Prefix_GetAutoNeedThreshold(object __0, ref float __result)
    {
        if (!Lockstep.Active || Lockstep.InDeterministic || Instance == null) return true;
        // No pending value: the mod's own stored threshold is returned.
        if (!Instance.pendingThreshold.TryGetValue(Convert.ToInt32(__0), out float pending)) return true;
        __result = pending;
        return false;
    }

    private void FlushNeedThresholds()
    {
        // At most one flush per 0.15 s of real time; lastNeedSend moves only when something is
        // sent.
        if (pendingThreshold.Count == 0 || Time.realtimeSinceStartup - lastNeedSend < 0.15f) return;
        foreach (var kv in pendingThreshold)
        {
            // A value equal to the last one sent is skipped. Dragging from 0.3 to 0.5 sends 0.5
            // once, and holding at 0.5 sends nothing more.
            if (sentThreshold.TryGetValue(kv.Key, out float sent) && sent == kv.Value) continue;
            sentThreshold[kv.Key] = kv.Value;
            ByteWriter w = new ByteWriter();
            w.WriteByte(NeedThreshold); w.WriteInt(kv.Key); w.WriteFloat(kv.Value);
            Session.SendCommand("ps.needs", w.ToArray());
            lastNeedSend = Time.realtimeSinceStartup;
        }
    }

    private void ExecNeeds(SyncCommand cmd, ByteReader r)
    {
        byte op = r.ReadByte();
        int needId = r.ReadInt();
        // NeedReturn carries a placeholder need id of 0 followed by a bool; the id read above is
        // not used for it.
        if (op == NeedReturn)
        {
            bool returnAfter = r.ReadBool();
            f_returnAfter?.SetValue(null, returnAfter);
            JobAudit.Note("ps.needs: return after fulfilment " + (returnAfter ? "on" : "off") + " for " + Session.PlayerName(cmd.playerId));
            return;
        }
        // Without the need enum type the other ops cannot be applied.
        if (autoNeedType == null) return;
        object need = Enum.ToObject(autoNeedType, needId);
        if (op == NeedEnabled)
        {
            bool enabled = r.ReadBool();
            m_setAutoNeedEnabled?.Invoke(null, new object[] { need, enabled });
            JobAudit.Note($"ps.needs: {need} automatic {(enabled ? "on" : "off")}");
            return;
        }
        if (op == NeedThreshold)
        {
            float threshold = r.ReadFloat();
            m_setAutoNeedThreshold?.Invoke(null, new object[] { need, threshold });
            // Only the issuer clears its pending value, and only when it equals the applied one.
            // If the slider moved on meanwhile, the newer pending value stays shown and will be
            // sent.
            if (cmd.playerId == Session.LocalPlayerId && pendingThreshold.TryGetValue(needId, out float pending) && pending == threshold)
            {
                pendingThreshold.Remove(needId);
                sentThreshold.Remove(needId);
            }
        }
    }
}
