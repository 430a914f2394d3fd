// Stand-in of the Character Editor mod for this mod: a window in the mod's namespace that edits the
// selected pawn straight away, here its name.
using UnityEngine;
using Verse;

namespace CharacterEditor
{
    public class EditorWindow : Window
    {
        private readonly Pawn pawn;
        private string name;

        public EditorWindow()
        {
            doCloseButton = true;
            pawn = Find.Selector.SingleSelectedThing as Pawn;
            name = pawn?.Name?.ToStringShort ?? "";
        }

        public override void DoWindowContents(Rect inRect)
        {
            if (pawn == null) return;
            var list = new Listing_Standard();
            list.Begin(inRect);
            list.Label("Name");
            name = list.TextEntry(name);
            if (list.ButtonText("Apply")) pawn.Name = new NameSingle(name);
            list.End();
        }
    }
}
