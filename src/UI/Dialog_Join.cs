/*
 * A window prefills a name, host address and port from the mod settings, and on Connect saves the
 * trimmed values to settings and calls Session.Join. Input lives in fields because
 * DoWindowContents redraws the form each frame.
 */
using UnityEngine;
using Verse;

namespace ProgressionMP.UI
{
    public class Dialog_Join : Window
    {
        private string address = PMPMod.Settings.lastAddress;
        /// <summary>
        /// The port is kept as text so the user can type freely; it is parsed only when Connect is
        /// clicked.
        /// </summary>
        private string portText = PMPMod.Settings.port.ToString();
        private string nameText = PMPMod.Settings.Username;

        public override Vector2 InitialSize => new Vector2(420f, 300f);

        public Dialog_Join()
        {
            // Window behaviour flags.
            doCloseX = true;
            absorbInputAroundWindow = true;
            closeOnClickedOutside = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Listing_Standard list = new Listing_Standard();
            list.Begin(inRect);
            Text.Font = GameFont.Medium;
            list.Label("Join a Progression Multiplayer v0.0.1 game");
            Text.Font = GameFont.Small;
            list.Label("Your name");
            nameText = list.TextEntry(nameText);
            list.Label("Host address");
            address = list.TextEntry(address);
            list.Label("Port");
            portText = list.TextEntry(portText);
            list.Gap();
            // If the port does not parse or the address is empty, the click does nothing: for
            // example, port "abc" leaves the window open with no message.
            if (list.ButtonText("Connect") && int.TryParse(portText, out int port) && !address.NullOrEmpty())
            {
                PMPMod.Settings.username = nameText.Trim();
                PMPMod.Settings.lastAddress = address.Trim();
                PMPMod.Settings.port = port;
                PMPMod.Settings.Write();
                Session.Join(address.Trim(), port);
                Close(true);
            }

            list.End();
        }
    }
}
