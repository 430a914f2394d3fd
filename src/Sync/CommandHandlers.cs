using System;
using System.Collections.Generic;
using ProgressionMP.Net;

namespace ProgressionMP.Sync
{
    // A command survives in two forms: the envelope around the struct below, and — while it is
    // queued — a JSON object in SaveWriter.SchedNode. Nothing in this type names its file; how
    // each part is written cannot drift apart through a rename.
    public sealed class SyncCommand
    {
        public int playerId;          // host slot of the issuer
        public int afterTick;         // game tick at which every client may run it
        public int seq;               // issuer-local, breaks ordering ties
        public string handler;        // which registered implementation to call
        public byte[] data;           // opaque to the core

        /// <summary>
        /// Wire order is afterTick, seq, playerId, handler, data, which is not the declaration
        /// order. ReadStream must read in exactly this order, and changing it breaks saved
        /// schedules as well as the network.
        /// </summary>
        public void WriteStream(ByteWriter w)
        {
            w.WriteInt(afterTick);
            w.WriteInt(seq);
            w.WriteInt(playerId);
            w.WriteString(handler);
            w.WriteBytes(data);
        }

        /// <summary>
        /// Throws on a truncated or malformed command; scheduling into a buffer lets
        /// Load's per-object catch attribute it, so no data means nothing to protect.
        /// </summary>
        public static SyncCommand ReadStream(ByteReader r) => new SyncCommand
        {
            afterTick = r.ReadInt(),
            seq = r.ReadInt(),
            playerId = r.ReadInt(),
            handler = r.ReadString(),
            data = r.ReadBytes()
        };
    }

    // These ids travel in the save's schedule envelopes and each handler's bytes decode at
    // apply-time. Renaming one is a save-format break; changing what a payload means under an
    // unchanged id is a desync, which nothing can detect. Version the id instead.
    public static class CommandHandlers
    {
        private static readonly Dictionary<string, Action<SyncCommand, ByteReader>> handlers
            = new Dictionary<string, Action<SyncCommand, ByteReader>>();

        public static void Register(string id, Action<SyncCommand, ByteReader> handler)
        {
            // A second registration replaces the first, and the warning is the only trace it
            // leaves.
            if (handlers.ContainsKey(id)) PMPLog.Warning("SyncCommand handler registered twice: " + id);
            handlers[id] = handler;
        }

        public static void Dispatch(SyncCommand c)
        {
            // An unknown id drops the command on this client only and is logged once per id.
            // Clients that know the id still run it.
            if (!handlers.TryGetValue(c.handler, out var h))
            {
                PMPLog.ErrorOnce("No handler for command '" + c.handler +
                    "'. Do all players have the same version?", c.handler.GetHashCode());
                return;
            }
            // Each dispatch gets a fresh reader over the payload, starting at its first byte.
            h(c, new ByteReader(c.data));
        }
    }
}
