/*
 * Holds the per-player record for a session and the bundle of host-chosen settings that travels
 * over the network. SessionConfig writes its three ints in a fixed order, and Read takes them back
 * in that same order. FromLocalSettings copies the host's local values into a new bundle for
 * sending.
 */
using ProgressionMP.Net;

namespace ProgressionMP
{
    public sealed class PlayerInfo
    {
        public int id;
        public string name;
        public Connection conn;
        public bool ready;
        public int lastAckTick;
        public bool desynced;
        /// <summary>
        /// Starts at -1 rather than 0 before any acknowledgement is recorded.
        /// </summary>
        public int lastAckEpoch = -1;

        /// <summary>
        /// Both start at -1 before a value has been filled in.
        /// </summary>
        public int pingMs = -1;
        public int ticksBehind = -1;
    }

    /// <summary>Settings the host sends to everyone when a session starts, so all players run the
    /// same values even if their own setting differs.</summary>
    public sealed class SessionConfig
    {
        /// <summary>
        /// These defaults match the PMPSettings defaults.
        /// </summary>
        public int maxLagTicks = 240;
        public int checksumInterval = 60;
        public int caiUpdateInterval = 2;

        /// <summary>
        /// The write order must match the read order in Read; adding or reordering a field means
        /// changing both.
        /// </summary>
        public void Write(ByteWriter w)
        {
            w.WriteInt(maxLagTicks);
            w.WriteInt(checksumInterval);
            w.WriteInt(caiUpdateInterval);
        }

        public static SessionConfig Read(ByteReader r)
        {
            return new SessionConfig
            {
                maxLagTicks = r.ReadInt(),
                checksumInterval = r.ReadInt(),
                caiUpdateInterval = r.ReadInt(),
            };
        }

        public static SessionConfig FromLocalSettings()
        {
            return new SessionConfig
            {
                maxLagTicks = PMPMod.Settings.maxLagTicks,
                checksumInterval = PMPMod.Settings.checksumInterval,
                caiUpdateInterval = PMPMod.Settings.caiUpdateInterval,
            };
        }
    }
}
