using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using ProgressionMP.Sync;

namespace ProgressionMP.Compat
{
    // One mod's compatibility code. ModCompat creates every subclass and keeps those whose mod
    // is running. Init throwing means the mod's code is not what the module expects, so the
    // module is left off. Every hook is empty unless a module overrides it.
    public abstract class CompatModule
    {
        public abstract string Name { get; }
        public abstract string PackageId { get; }

        /// <summary>
        /// Shown in the Multiplayer tab; null shows the Name.
        /// </summary>
        public virtual string StatusLine => null;

        public virtual void Init() { }
        public virtual void FrameUpdate() { }
        public virtual void BeforeSessionSave() { }
        public virtual void BeforeLoad() { }
        public virtual void AfterWorldLoaded() { }
        public virtual void OnSessionEnded() { }
        public virtual void OnPlayerLeft(int playerId) { }
        public virtual void BeginTick() { }
        public virtual void EndTick() { }
        public virtual void AbortTick() { }
        public virtual void BeginCommand(SyncCommand cmd) { }
        public virtual void EndCommand(SyncCommand cmd) { }

        /// <summary>
        /// Things besides the selection whose gizmos a replayed gizmo click may come from.
        /// </summary>
        public virtual IEnumerable<ISelectable> ExtraGizmoOwners() => Enumerable.Empty<ISelectable>();

        /// <summary>
        /// Opens a scope around collecting an owner's gizmos; the returned action closes it (or null).
        /// </summary>
        public virtual Action BeginGizmoList(ISelectable owner) => null;
    }
}
