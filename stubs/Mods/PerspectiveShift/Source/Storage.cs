// Stand-in of Perspective Shift for this mod: the storage menu (slots of a storage building, a held item,
// action buttons), its slot order comp and the stockpile settings window.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse;

namespace PerspectiveShift
{
    // Which slot of its storage each stored thing sits in; gaps are free slots below the last used one.
    public class CompStorageSlotOrder : ThingComp
    {
        public Dictionary<int, int> thingIDToSlot = new Dictionary<int, int>();
        public HashSet<int> gapSlots = new HashSet<int>();

        public static IEnumerable<Thing> StoredThings(Thing storage) =>
            storage.Position.GetThingList(storage.Map).Where(t => t.def.category == ThingCategory.Item);

        // Things no longer in the storage lose their slot.
        public void ReconcileStaleEntries(Thing storage)
        {
            var ids = new HashSet<int>(StoredThings(storage).Select(t => t.thingIDNumber));
            foreach (int id in thingIDToSlot.Keys.Where(id => !ids.Contains(id)).ToList()) thingIDToSlot.Remove(id);
        }

        // Stored things without a slot get the lowest free one; then the cell's things follow the slot order.
        public void BuildSlotArray(Thing storage)
        {
            foreach (Thing t in StoredThings(storage).ToList())
                if (!thingIDToSlot.ContainsKey(t.thingIDNumber))
                    thingIDToSlot[t.thingIDNumber] = Enumerable.Range(0, Dialog_StorageMenu.SlotCount + 1).First(i => !thingIDToSlot.ContainsValue(i));
            gapSlots.Clear();
            int last = thingIDToSlot.Count == 0 ? -1 : thingIDToSlot.Values.Max();
            for (int i = 0; i < last; i++)
                if (!thingIDToSlot.ContainsValue(i)) gapSlots.Add(i);
            ReorderCellThingGrid(storage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReorderCellThingGrid(Thing storage)
        {
            List<Thing> list = storage.Position.GetThingList(storage.Map);
            List<Thing> ordered = list.OrderBy(t => thingIDToSlot.TryGetValue(t.thingIDNumber, out int s) ? s : -1).ToList();
            list.Clear();
            list.AddRange(ordered);
        }

        public override void PostExposeData()
        {
            Scribe_Collections.Look(ref thingIDToSlot, "thingIDToSlot", LookMode.Value, LookMode.Value);
            thingIDToSlot ??= new Dictionary<int, int>();
        }
    }

    public class Dialog_StorageMenu : Window
    {
        public const int SlotCount = 4;
        public Thing storage;
        public Thing cursorItem;
        public CompStorageSlotOrder slotComp;

        public Dialog_StorageMenu(Thing storage)
        {
            this.storage = storage;
            slotComp = (storage as ThingWithComps)?.GetComp<CompStorageSlotOrder>();
            doCloseButton = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoWindowContents(Rect inRect)
        {
            if (slotComp == null || !storage.Spawned) return;
            slotComp.ReconcileStaleEntries(storage);
            slotComp.BuildSlotArray(storage);
            Widgets.Label(new Rect(0f, 0f, inRect.width, 24f), "Holding: " + (cursorItem?.LabelCap ?? "nothing"));
            List<Thing> stored = CompStorageSlotOrder.StoredThings(storage).ToList();
            for (int slot = 0; slot < SlotCount; slot++)
            {
                Thing t = stored.FirstOrDefault(x => slotComp.thingIDToSlot.TryGetValue(x.thingIDNumber, out int s) && s == slot);
                if (Widgets.ButtonText(new Rect(0f, 30f + slot * 34f, inRect.width, 30f), "Slot " + slot + ": " + (t?.LabelCap ?? "empty")))
                    HandleClick(t, Event.current.button, storage.Position, slot);
            }
            DrawActionButton(new Rect(0f, 30f + SlotCount * 34f, 120f, 30f), null, "Take all", true, b => TakeAll(b));
        }

        // With nothing held, a click takes the slot's stack (one of it with the right button); with
        // an item held, it is put into the slot, taking what was there.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleClick(Thing thing, int button, IntVec3 cell, int slot)
        {
            Thing put = cursorItem;
            cursorItem = null;
            if (thing != null)
            {
                cursorItem = put == null && button == 1 && thing.stackCount > 1 ? thing.SplitOff(1) : thing;
                if (cursorItem == thing)
                {
                    thing.DeSpawn();
                    slotComp.thingIDToSlot.Remove(thing.thingIDNumber);
                }
            }
            if (put == null) return;
            GenSpawn.Spawn(put, cell, storage.Map);
            slotComp.thingIDToSlot[put.thingIDNumber] = slot;
        }

        public void DrawActionButton(Rect rect, Texture2D icon, string label, bool active, Action<int> action)
        {
            if (Widgets.ButtonText(rect, label, true, true, active)) action(Event.current.button);
        }

        // Every stored thing goes into the avatar's inventory.
        private void TakeAll(int button)
        {
            Pawn pawn = State.Avatar?.pawn;
            if (pawn == null) return;
            foreach (Thing t in CompStorageSlotOrder.StoredThings(storage).ToList()) pawn.inventory.innerContainer.TryAdd(t);
        }

        // A held item is put down next to the avatar.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void PreClose()
        {
            if (cursorItem == null) return;
            GenPlace.TryPlaceThing(cursorItem, State.Avatar?.pawn?.Position ?? storage.Position, storage.Map, ThingPlaceMode.Near);
            cursorItem = null;
        }
    }

    // The storage's priority and which of the items it takes.
    public class Dialog_StorageSettings : Window
    {
        public IStoreSettingsParent storage;

        public Dialog_StorageSettings(IStoreSettingsParent storage)
        {
            this.storage = storage;
            doCloseButton = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoWindowContents(Rect inRect)
        {
            StorageSettings settings = storage.GetStoreSettings();
            var list = new Listing_Standard();
            list.Begin(inRect);
            foreach (ThingDef def in DefDatabase<ThingDef>.AllDefsListForReading.Where(d => d.category == ThingCategory.Item))
            {
                bool allowed = settings.filter.allowedDefs.Contains(def);
                list.CheckboxLabeled("Allow " + def.label, ref allowed);
                if (allowed) settings.filter.allowedDefs.Add(def);
                else settings.filter.allowedDefs.Remove(def);
            }
            list.End();
        }
    }
}
