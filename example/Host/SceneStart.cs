// The `scene` start: builds a small UI scene in code, as a game's scene would hold it (objects and their serialized
// fields first, then the root is activated and Unity wakes everything), binds it to data-store keys, steps frames,
// changes the values (and types into the input field) and prints what each component shows before and after.
// One panel lists a server object (PLAYER "carol") that a Syncer keeps in the store, synced in the simulated cloud.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using LORVIBEX;
using LORVIBEX.ServerObjects;
using LORVIBEX.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LORVIBEXHost
{
    /// <summary>
    /// Static fields carry the components built by BuildScene to Print. carolPath must be set
    /// before BuildScene runs, since the PlayerCard list and its mapper bind to it.
    /// </summary>
    public static class SceneStart
    {
        /// <summary>A scope's root key: it resolves to the scope's own path.</summary>
        static readonly string Root = StringTable.GetString36();
        /// <summary>The first replacement symbol of a PropProvider path (PropProvider.Symbols).</summary>
        static readonly string Symbol0 = StringTable.GetString278() + "0" + StringTable.GetString279();

        /// <summary>
        /// Every Set and Get in this class goes through this one shared instance, so the bindings,
        /// the Syncer and Print all see the same values.
        /// </summary>
        static DataStore Store => DataStore.Instance;

        /// <summary>
        /// These are null until BuildScene assigns them; Print reads them after frames have run.
        /// </summary>
        static Text playerLabel, hpLabel;
        static InputField nameInput;
        static Image avatar;
        static GameObject items, tabs, card;
        static string carolPath;
        static Animator hero;

        /// <summary>
        /// `scene`: opens the project, builds the scene, steps frames, changes the values and prints what each
        /// component shows.
        /// </summary>
        [Start("scene")]
        public static int Run(string[] args)
        {
            // The project must be open before components or the Syncer are created; isPlaying
            // marks the run as play mode.
            UnityHost.OpenProject();
            Application.isPlaying = true;
            foreach (var i in new[] { 0, 1 })
            {
                // Both sprites are registered under the one key Avatars/knight; their names
                // knight_0 and knight_1 are what Print shows, so the output tells which one the
                // image picked.
                var sprite = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
                sprite.name = "knight_" + i;
                Resources.Register("Avatars/knight", sprite);
            }

            // Seed values: game.selected chooses which player the panels resolve through Symbol0,
            // and game.items maps inventory ids to display names.
            Store.Set("game.players.p1", "Ann");
            Store.Set("game.players.p2", "Bob");
            Store.Set("game.selected", "p1");
            Store.Set("game.labels.player", "Player: {0}");
            Store.Set("game.stats.p1.hp", 30);
            Store.Set("game.stats.p2.hp", 45);
            Store.Set("game.avatar", "Avatars/knight.0");
            Store.Set("game.items.sword", "Sword");
            Store.Set("game.items.shield", "Shield");
            Store.Set("game.items.bow", "Bow");
            // The inventory holds ids rather than names; each list clone looks its id up under
            // game.items.
            Store.Set("game.inventory", new[] { "sword", "shield" });
            Store.Set("game.tab", "shop");
            Store.Set("game.heroState", "run");

            // The game's Syncer against the simulated cloud; it keeps carol at her default path in DataStore.Instance.
            RuntimeSettings.DeployEnv = new DeployEnv { IsSimulated = true, Versions = new ServerObjectsVersion { Library = "scene", Storage = "server" } };
            RuntimeSettings.SyncerDebugLevel = 0;
            RuntimeSettings.RecordTraces = false;
            var syncer = Syncer.CreateSyncer();
            var carolId = new SOID<Player>("carol");
            // The path is derived from Player's default path attribute, so it must match where the
            // Syncer stores carol.
            carolPath = Syncer.GetDefaultPathAttribute(typeof(Player)).GetPath(carolId.ToString());
            // Wait steps frames while the sync runs, because its continuations run on the player
            // loop.
            var carol = Wait(syncer.Sync(carolId));

            // The canvas comes back inactive; activating it here wakes every component at once,
            // with all fields already set.
            var canvas = BuildScene();
            canvas.SetActive(true);
            var events = canvas.GetComponent<EventSystem>();
            // Setting current routes selection and keyboard input to this canvas's event system.
            EventSystem.current = events;
            // Five frames of 1/30 s each (about 0.17 s) let the bindings resolve before the first
            // print.
            Step(5);
            Print("before");

            Store.Set("game.selected", "p2");
            // The field is selected only after game.selected moves to p2, so the typed "by" and
            // the Tab land in p2's scope; the store line at the end shows what reached
            // game.players.p2.
            events.SetSelectedGameObject(nameInput.gameObject);
            foreach (var c in "by")
                nameInput.text += c;
            Input.SetKeyDown(KeyCode.Tab);
            Store.Set("game.inventory", new[] { "shield", "bow" });
            Store.Set("game.avatar", "Avatars/knight.1");
            Store.Set("game.tab", "inbox");
            Store.Set("game.heroState", "jump");
            // SendWait sends SetName through the simulated cloud and frames are stepped until it
            // completes.
            Wait(syncer.SendWait(carol, new SetName { name = "Carol" }));
            // Ten frames at 1/30 s give 0.33 s, enough for the shop's 0.1 s transition plus its
            // 0.2 s state.
            Step(10);
            Print("after (selected p2, typed \"by\" + Tab, inventory shield+bow, avatar .1, tab \"inbox\", hero jump, carol SetName \"Carol\")");
            Console.WriteLine("store: game.players.p2 = \"" + Store.Get<string>("game.players.p2") + "\"");
            // Carol is read back at her default path to show the server's name change in the
            // store.
            var stored = Store.Get<Player>(carolPath);
            Console.WriteLine("store: " + carolPath + " = " + stored.GetType().Name + " name \"" + stored.name + "\" points " + stored.points);
            // Disconnecting is awaited the same way, by stepping frames.
            Wait(syncer.Disconnect());
            return 0;
        }

        static GameObject BuildScene()
        {
            var canvas = new GameObject("Canvas");
            // Starting inactive defers the components' wake-up until Run activates the root.
            canvas.SetActive(false);
            // The EventSystem sits on the canvas itself, which is where Run fetches it with
            // GetComponent.
            canvas.AddComponent<EventSystem>();

            // SIMPLE scope: the path has a replacement symbol filled from "game.selected".
            var player = Child(canvas, "PlayerPanel");
            // Symbol0 is replaced by the value at game.selected, so with p1 selected the scope
            // resolves to game.players.p1 ("Ann").
            Props.SetPropProvider(player, "game.players." + Symbol0);
            player.GetComponent<PropProvider>().replacements = new DataPath[] { "game.selected" };
            playerLabel = Child(player, "Name").AddComponent<Text>();
            var nameVB = playerLabel.gameObject.AddComponent<ExampleTextVB>();
            nameVB.variable = "game.labels.player";
            // The label's replacement is the scope root, which resolves to the selected player's
            // path, filling the {0} in "Player: {0}".
            nameVB.replacements = new DataPath[] { Root };
            nameInput = Child(player, "NameInput").AddComponent<InputField>();
            // Root binds the input to the scope's own path, the selected player's name, so typing
            // writes back there.
            nameInput.gameObject.AddComponent<ExampleTextInputVB>().variable = Root;

            // MULTI_VALUE scope: alias "hp" to the selected player's hp.
            var stats = Child(canvas, "StatsPanel");
            // The alias hp maps to game.stats.<selected>.hp: with p1 selected that is
            // game.stats.p1.hp, which holds 30.
            Props.SetPropProvider(stats, new Dictionary<string, string> { { "hp", "game.stats." + Symbol0 + ".hp" } });
            stats.GetComponent<PropProvider>().replacements = new DataPath[] { "game.selected" };
            hpLabel = Child(stats, "Hp").AddComponent<Text>();
            // The StringTable prefix makes hp a key of the enclosing provider; Print resolves the
            // same key through props.GetAddress.
            hpLabel.gameObject.AddComponent<ExampleTextVB>().variable = StringTable.GetString35() + "hp";

            avatar = Child(canvas, "Avatar").AddComponent<Image>();
            // The stored value names a resource path with a suffix; changing it to .1 is what the
            // after print checks.
            avatar.gameObject.AddComponent<ExampleImageVB>().variable = "game.avatar";

            // The list clones its template child once per id; each clone gets a scope "game.items.<id>".
            items = Child(canvas, "Items");
            var template = Child(items, "Item");
            template.AddComponent<Text>();
            // The template binds to Root, so each clone shows the value at its own scope path.
            template.AddComponent<ExampleTextVB>().variable = Root;
            var list = items.AddComponent<ExampleListVB>();
            list.variable = "game.inventory";
            list.item = template;
            // DEFAULT_SYMBOL is filled with each clone's id: the sword clone reads
            // game.items.sword, which holds "Sword".
            items.GetComponent<PropMapper>().simple = "game.items." + PropMapper.DEFAULT_SYMBOL;

            // Shows the child named like "game.tab", or "home" when none matches; "shop" opens and closes by animation
            // and is deactivated once closed.
            tabs = Child(canvas, "Tabs");
            Child(tabs, "home");
            // Only shop has an Animator, so only its row in Print can carry a closed or opened
            // state.
            Child(tabs, "shop").AddComponent<Animator>().runtimeAnimatorController = OpenCloseController();
            Child(tabs, "settings");
            var select = tabs.AddComponent<ExampleSelectChildVB>();
            select.variable = "game.tab";
            select.defaultState = "home";
            select.disableChildrenAfterClose = true;

            var heroGO = Child(canvas, "Hero");
            hero = heroGO.AddComponent<Animator>();
            hero.runtimeAnimatorController = HeroController();
            // The binding turns game.heroState into the Animator's bools; Print reads run, jump
            // and the current state back.
            heroGO.AddComponent<ExampleAnimationVB>().variable = "game.heroState";

            // The server object's members, one clone per element id at its default path.
            card = Child(canvas, "PlayerCard");
            var field = Child(card, "Field");
            field.AddComponent<Text>();
            field.AddComponent<ExampleTextVB>().variable = Root;
            var fields = card.AddComponent<ExampleListVB>();
            // The list's ids come from the members under carol's path, which Print compares with
            // GetElementIds on that path.
            fields.variable = carolPath;
            fields.item = field;
            // Each clone's scope is carolPath plus its element id, read through the field
            // template's Root binding.
            card.GetComponent<PropMapper>().simple = carolPath + "." + PropMapper.DEFAULT_SYMBOL;
            return canvas;
        }

        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            // The child inherits the parent's inactive state, so the whole tree stays asleep until
            // the canvas is activated.
            go.transform.SetParent(parent.transform);
            return go;
        }

        static RuntimeAnimatorController OpenCloseController()
        {
            // Two 0.2 s states are joined by 0.1 s transitions: the bool open set true moves
            // closed to opened, and false moves it back.
            var c = new RuntimeAnimatorController { name = "OpenClose" };
            c.modelParameters.Add(new AnimatorControllerParameter { name = "open" });
            c.modelStates.Add(new RuntimeAnimatorController.ModelState { name = "closed", length = 0.2f });
            c.modelStates.Add(new RuntimeAnimatorController.ModelState { name = "opened", length = 0.2f });
            c.modelTransitions.Add(new RuntimeAnimatorController.ModelTransition { from = "closed", to = "opened", duration = 0.1f, conditions = { new KeyValuePair<string, bool>("open", true) } });
            c.modelTransitions.Add(new RuntimeAnimatorController.ModelTransition { from = "opened", to = "closed", duration = 0.1f, conditions = { new KeyValuePair<string, bool>("open", false) } });
            return c;
        }

        static RuntimeAnimatorController HeroController()
        {
            var c = new RuntimeAnimatorController { name = "Hero" };
            foreach (var p in new[] { "run", "jump" })
                c.modelParameters.Add(new AnimatorControllerParameter { name = p });
            foreach (var s in new[] { "idle", "running", "jumping" })
                c.modelStates.Add(new RuntimeAnimatorController.ModelState { name = s, length = 0.5f });
            // These transitions have no from state and are chosen by the run and jump bools alone;
            // none leads back to idle.
            c.modelTransitions.Add(new RuntimeAnimatorController.ModelTransition { from = null, to = "running", conditions = { new KeyValuePair<string, bool>("run", true) } });
            c.modelTransitions.Add(new RuntimeAnimatorController.ModelTransition { from = null, to = "jumping", conditions = { new KeyValuePair<string, bool>("jump", true) } });
            return c;
        }

        /// <summary>Steps frames until the task ends, as Unity's main thread runs the game's async code.</summary>
        static T Wait<T>(Task<T> task)
        {
            // The call goes through the non-generic overload, so a fault is rethrown there before
            // Result is read.
            Wait((Task)task);
            return task.Result;
        }

        static void Wait(Task task)
        {
            while (!task.IsCompleted)
            {
                // Each pass steps one 1/60 s frame, which runs the continuations posted to the
                // main-thread context, then sleeps 1 ms.
                PlayerLoop.Step(1f / 60f);
                Thread.Sleep(1);
            }
            // GetResult rethrows the task's own exception, not one wrapped in an
            // AggregateException.
            task.GetAwaiter().GetResult();
        }

        static void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
                PlayerLoop.Step(1f / 30f);
        }

        static void Print(string title)
        {
            Console.WriteLine("[" + title + "]");
            Row("PlayerPanel/Name", "ExampleTextVB", Quote(playerLabel.text));
            Row("PlayerPanel/NameInput", "ExampleTextInputVB", Quote(nameInput.text));
            var hpProps = hpLabel.GetComponent<ExampleTextVB>().props;
            // The label's props resolve the alias key to its full address, showing which player's
            // hp was bound.
            Row("StatsPanel/Hp", "ExampleTextVB", Quote(hpLabel.text) + "  (alias key resolved to \"" + hpProps.GetAddress(StringTable.GetString35() + "hp") + "\")");
            var sprite = avatar.overrideSprite;
            Row("Avatar", "ExampleImageVB", sprite != null ? sprite.name : "(no sprite)");
            var shown = items.GetComponentsInChildren<Text>().Select(t => Quote(t.text));
            // The count subtracts one because the template stays a child; shield and bow give 2
            // clones.
            Row("Items", "ExampleListVB", items.transform.childCount - 1 + " clones: " + string.Join(", ", shown));
            var children = new List<string>();
            foreach (Transform child in tabs.transform)
            {
                var anim = child.GetComponent<Animator>();
                // Children without an Animator, or with one not yet initialized, get no state tag.
                var state = anim == null || !anim.isInitialized ? "" : " [" + StateName(anim, "closed", "opened") + "]";
                children.Add(child.name + (child.gameObject.activeSelf ? " active" : " inactive") + state);
            }
            Row("Tabs", "ExampleSelectChildVB", string.Join(", ", children));
            Row("Hero", "ExampleAnimationVB", "run=" + hero.GetBool("run") + " jump=" + hero.GetBool("jump") + " state=" + StateName(hero, "idle", "running", "jumping"));
            var ids = Store.GetElementIds(carolPath);
            var texts = card.GetComponentsInChildren<Text>().Select(t => Quote(t.text));
            // The clone count again leaves the template out, so it should match the number of ids
            // listed.
            Row("PlayerCard", "ExampleListVB", "ids " + string.Join(", ", ids) + " -> " + (card.transform.childCount - 1) + " clones: " + string.Join(", ", texts));
        }

        static string StateName(Animator anim, params string[] names)
        {
            var info = anim.GetCurrentAnimatorStateInfo(0);
            // This returns the first given name that layer 0's current state matches, or "?" when
            // none does.
            return names.FirstOrDefault(info.IsName) ?? "?";
        }

        static string Quote(string s) => "\"" + s + "\"";

        static void Row(string path, string component, string shows)
        {
            // Path and component are padded to 22 characters so that the rows line up in columns.
            Console.WriteLine("  " + path.PadRight(22) + component.PadRight(22) + shows);
        }
    }
}
