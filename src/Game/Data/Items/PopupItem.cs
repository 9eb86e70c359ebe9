/*
 * Turns a player scalar change into an on-screen popup. Init registers a listener on the scalar
 * keyed by this item's Uid. Each update builds and loads the screen chosen by Type, using DataUid
 * or PrefabName as that screen needs. Dispose removes the listener.
 */
namespace Princess.Game.Data.Items
{
    using System;

    using Princess.Game.Player;
    using Princess.Game.UX.Screens;
    using Princess.Utils;
    using Princess.Utils.MetaData;

    public class PopupItem : GameItem, IDisposable
    {
        private int scalarUpdateListenerId;

        public PopupItem(Row json, Catalog jsonCatalog) 
            : base(json, jsonCatalog)
        {
            this.Type = json.TryGetString("type");
            this.DataUid = json.TryGetString("dataUid");
            this.PrefabName = json.TryGetString("prefabName");
        }

        public string Type { get; private set; }

        public string DataUid { get; private set; }

        public string PrefabName { get; private set; }

        /// <summary>
        /// Base initialization runs first and the listener is registered after it, so popups can
        /// only appear once Init has run.
        /// </summary>
        public override void Init()
        {
            base.Init();

            this.RegisterListener();
        }

        private void RegisterListener()
        {
            this.scalarUpdateListenerId = Service.Get<PlayerData>().RegisterScalarUpdate(this.Uid, (newValue, oldValue, updateUid, bindId) =>
                {
                    this.CreatePopup(newValue, updateUid);
                });
        }

        private void CreatePopup(string newValue, string uid)
        {
            // Any Type other than the three listed cases does nothing; newValue and uid play no
            // part in choosing the screen.
            switch (this.Type)
            {
                case "quest_dialog":
                    CharacterDialogScreen characterDialogScreen = new CharacterDialogScreen(this.DataUid);
                    characterDialogScreen.Load();
                    break;

                case "tutorial_dialog":
                    TutorialScreen tutorialScreen = new TutorialScreen(this.PrefabName);
                    tutorialScreen.Load();
                    break;

                case "introduction":
                    IntroductionScreen introScreen = new IntroductionScreen(this.DataUid, this.PrefabName);
                    introScreen.Load();
                    break;
            }
        }

        #region IDisposable

        public void Dispose()
        {
            // Skips unregistering when no listener was registered or the PlayerData service is no
            // longer set.
            if (this.scalarUpdateListenerId != 0 && Service.IsSet<PlayerData>())
            {
                Service.Get<PlayerData>().UnregisterScalarUpdate(this.scalarUpdateListenerId);
            }
        }

        #endregion
    }
}
