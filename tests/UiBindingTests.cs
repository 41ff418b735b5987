// UI binding: the DataStore API, and the example view-bindings in scenes built as a game's scene holds them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using LORVIBEX.ServerObjects;
using LORVIBEX.Simulation;
using LORVIBEX.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace LORVIBEX.Tests
{
    public class DataStoreApiTests
    {
        [Fact]
        public void ParameterlessAndOldNewListenersFollowSetUntilRemoved()
        {
            // Each test uses its own named store, so keys and listeners do not reach across tests.
            var ds = new DataStore("ui-listeners");
            int calls = 0;
            var pairs = new List<string>();
            Action onChange = () => calls++;
            Action<string, string> onPair = (old, now) => pairs.Add(old + ">" + now);
            // The value is set before the listeners are added. Listeners added without false fire
            // at once with the current value.
            ds.Set("hero.name", "Ann");
            ds.AddListener("hero.name", onChange);
            ds.AddListener<string>("hero.name", onPair);
            ds.AddListener<string>("hero.name", s => calls += 100, false);
            ds.Set("hero.name", "Bob");
            Assert.True(ds.HasListener("hero.name", onChange));
            ds.RemoveListener("hero.name", onChange);
            ds.RemoveListener<string>("hero.name", onPair);
            ds.Set("hero.name", "Cy");
            Assert.False(ds.HasListener("hero.name", onChange));
            // onChange runs on add and on "Bob" (2). The +100 listener, added with false, runs on
            // "Bob" and on "Cy" (200). Together that makes 202.
            Assert.Equal(202, calls);
            // onPair fires on add with old and new both "Ann", then on the change to "Bob"; it is
            // removed before "Cy".
            Assert.Equal(new[] { "Ann>Ann", "Ann>Bob" }, pairs);
        }

        [Fact]
        public void ListenersThatSetTheirOwnKeyAgainAreRefusedOnceEach()
        {
            var ds = new DataStore("ui-redispatch");
            int calls = 0;
            // Each listener sets its own key again. Those nested Sets do not dispatch again, so
            // each listener runs once and calls stops at 2, not 20.
            ds.AddListener("loop.n", () => { if (++calls < 20) ds.Set("loop.n", calls); }, false);
            ds.AddListener("loop.n", () => { if (++calls < 20) ds.Set("loop.n", calls); }, false);
            ds.Set("loop.n", 0);
            Assert.Equal(2, calls);
        }

        [Fact]
        public void NullableReadOfMissingOrUnconvertibleValueIsNull()
        {
            var ds = new DataStore("ui-nullable");
            ds.Set("opt.text", "many");
            // A missing key reads as null, and "many", which cannot be converted to int, also
            // reads as null.
            Assert.Null(ds.Get<int?>("opt.level"));
            Assert.Null(ds.Get<int?>("opt.text"));
        }

        [Fact]
        public void UnlinkDetachesAliasFromTarget()
        {
            var ds = new DataStore("ui-link");
            var seen = new List<int>();
            ds.Set("save.hp", 3);
            // "cur" becomes an alias of "save", so "cur.hp" reads and listens through to
            // "save.hp".
            ds.Link("save", "cur");
            ds.AddListener<int>("cur.hp", seen.Add, false);
            ds.Set("save.hp", 4);
            ds.Unlink("cur");
            ds.Set("save.hp", 5);
            Assert.Equal(0, ds.Get<int>("cur.hp"));
            Assert.Equal(5, ds.Get<int>("save.hp"));
            // The listener sees 4 through the link. On Unlink, "cur.hp" falls back to the default
            // 0, and the later 5 on "save.hp" no longer reaches it.
            Assert.Equal(new[] { 4, 0 }, seen);
        }

        [Fact]
        public void LinkCycleFailsOnlyWhileItStands()
        {
            var ds = new DataStore("ui-cycle");
            // cyc.x aliases cyc.y and cyc.y.loop aliases cyc.x.loop.v. Resolving cyc.x.loop
            // therefore goes cyc.y.loop, cyc.x.loop.v, cyc.y.loop.v and so on without end, which
            // the asserts expect to fail with StackOverflowException.
            ds.Link("cyc.y", "cyc.x");
            ds.Link("cyc.x.loop.v", "cyc.y.loop");
            Assert.Throws<StackOverflowException>(() => ds.Get<int>("cyc.x.loop"));
            Assert.Throws<StackOverflowException>(() => ds.Get<int>("cyc.x.loop.w"));
            // Once cyc.x is unlinked, the chain ends and cyc.y.loop resolves to the plain key
            // cyc.x.loop.v.
            ds.Unlink("cyc.x");
            ds.Set("cyc.x.loop.v", 5);
            Assert.Equal(5, ds.Get<int>("cyc.y.loop"));
        }

        [Fact]
        public void DeleteKeepsSubkeysAndDeleteTreeRemovesThem()
        {
            var ds = new DataStore("ui-delete");
            var seen = new List<int>();
            ds.Set("bag.gold", 7);
            ds.Set("bag.gold.coins", 2);
            ds.AddListener<int>("bag.gold.coins", seen.Add, false);
            // Delete clears only "bag.gold". The subkey keeps 2 and its listener does not fire.
            ds.Delete("bag.gold");
            Assert.Equal(0, ds.Get<int>("bag.gold"));
            Assert.Equal(2, ds.Get<int>("bag.gold.coins"));
            // DeleteTree removes the subkey too, so its listener gets 0, the only value it sees.
            ds.DeleteTree("bag.gold");
            Assert.Equal(0, ds.Get<int>("bag.gold.coins"));
            Assert.Equal(new[] { 0 }, seen);
        }

        [Fact]
        public void ListAndGetInfoDescribeValuesAndLinks()
        {
            var ds = new DataStore("ui-list");
            ds.Set("inv.gold", 5);
            ds.Set("inv.bag.sword", 1);
            ds.Link("inv.bag", "eq");
            // List returns the direct children under a prefix. At the root, the link "eq" shows up
            // beside "inv".
            Assert.Equal(new[] { "bag", "gold" }, ds.List("inv.").Select(n => n.Name).OrderBy(n => n));
            Assert.Equal(new[] { "eq", "inv" }, ds.List("").Select(n => n.Name).OrderBy(n => n));
            var gold = ds.GetInfo("inv.gold");
            // Value is the value as a string ("5"), with the int type kept separately.
            Assert.Equal(("gold", "5", typeof(int), false), (gold.Name, gold.Value, gold.ValueType, gold.IsLink));
            var eq = ds.GetInfo("eq");
            // The link reports its target path, and has children through that target's "sword".
            Assert.Equal((true, "inv.bag", true), (eq.IsLink, eq.LinkPath, eq.HasChildren));
            Assert.Null(ds.GetInfo(""));
        }

        [Fact]
        public void SetAndExpandRecordsElementIdsAndReplacesThem()
        {
            var ds = new DataStore("ui-expand");
            // Element ids follow the dictionary's order, and the second expand replaces the list
            // instead of merging into it.
            ds.SetAndExpand("shop", new Dictionary<string, int> { { "sword", 3 }, { "shield", 1 } });
            Assert.Equal(new[] { "sword", "shield" }, ds.GetElementIds("shop"));
            ds.SetAndExpand("shop", new Dictionary<string, int> { { "bow", 2 } });
            Assert.Equal(new[] { "bow" }, ds.GetElementIds("shop"));
        }

        [Fact]
        public void FailedSetAndExpandLeavesListenersRunning()
        {
            var ds = new DataStore("ui-expand-null");
            var seen = new List<int>();
            ds.AddListener<int>("shop.gold", seen.Add, false);
            // A null value throws, yet the listener added before still receives the later Set.
            Assert.Throws<NullReferenceException>(() => ds.SetAndExpand("shop", null));
            ds.Set("shop.gold", 3);
            Assert.Equal(new[] { 3 }, seen);
        }

        [Fact]
        public void PausedListenersGetOnlyTheLatestValueOnResume()
        {
            var ds = new DataStore("ui-pause");
            var seen = new List<int>();
            ds.AddListener<int>("timer.t", seen.Add, false);
            // PauseListeners is static. The finally block resumes listeners even if an assert
            // fails, so later tests are not left paused.
            DataStore.PauseListeners();
            try
            {
                ds.Set("timer.t", 1);
                ds.Set("timer.t", 2);
                Assert.Empty(seen);
            }
            finally
            {
                DataStore.ResumeListeners();
            }
            // On resume, only the latest value, 2, is delivered; the earlier 1 is never seen.
            Assert.Equal(new[] { 2 }, seen);
        }
    }

    /// <summary>
    /// Bindings read the shared DataStore.Instance, so each test uses its own key prefix. xUnit
    /// makes a new instance for each test and disposes it, which destroys that test's scene roots.
    /// </summary>
    public class ViewBindingTests : IDisposable
    {
        static DataStore Ds => DataStore.Instance;
        /// <summary>The scope's root key: resolves to the scope's own path.</summary>
        static readonly string Root = StringTable.GetString36();
        /// <summary>
        /// The scene roots this test created, destroyed in Dispose.
        /// </summary>
        readonly List<GameObject> roots = new List<GameObject>();

        /// <summary>An inactive root, as a scene holds its objects before they wake: fields are set first, then
        /// SetActive(true) runs Awake/OnEnable down the hierarchy.</summary>
        GameObject Scene(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            roots.Add(go);
            return go;
        }
        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            return go;
        }
        static void Frames(int n)
        {
            // Each frame advances the loop by 0.05 s, so Frames(10) covers 0.5 s.
            for (int i = 0; i < n; i++) PlayerLoop.Step(0.05f);
        }
        public void Dispose()
        {
            foreach (var r in roots) Object.DestroyImmediate(r);
        }

        [Fact]
        public void TextShowsScopedValueAndFollowsValueAndReplacement()
        {
            Ds.Set("uitext.players.p1", "Ann");
            Ds.Set("uitext.players.p2", "Bob");
            Ds.Set("uitext.selected", "p1");
            Ds.Set("uitext.format", "<{0}>");
            var root = Scene("panel");
            // The provider's path joins "uitext.players." with StringTable pieces around "0". The
            // asserts show it resolving through the provider's replacements, first to
            // uitext.players.p1 and later to p2.
            Props.SetPropProvider(root, "uitext.players." + StringTable.GetString278() + "0" + StringTable.GetString279());
            root.GetComponent<PropProvider>().replacements = new DataPath[] { "uitext.selected" };
            var label = Child(root, "label").AddComponent<Text>();
            var vb = label.gameObject.AddComponent<ExampleTextVB>();
            vb.variable = "uitext.format";
            // The label's format gets one replacement, the scope root, so "<{0}>" shows the value
            // at the provider's path.
            vb.replacements = new DataPath[] { Root };
            root.SetActive(true);
            Assert.Equal("<Ann>", label.text);
            Ds.Set("uitext.players.p1", "Anna");
            Assert.Equal("<Anna>", label.text);
            // Changing the selection moves the scope to p2, and the label follows without a frame
            // being stepped.
            Ds.Set("uitext.selected", "p2");
            Assert.Equal("<Bob>", label.text);
            Assert.Equal("uitext.players.p2", root.GetComponent<PropProvider>().GetPath(Root));
            // After the move, no listeners are left on p1, so the binding dropped its old path.
            Assert.Empty(Ds.GetInfo("uitext.players.p1").ListenerDetails);
        }

        [Fact]
        public void DebugPathInTheEditorNamesTheReplacementPaths()
        {
            // Not activated, so Awake has not run, as in the editor outside play mode.
            var provider = Scene("debugpanel").AddComponent<PropProvider>();
            provider.replacements = new DataPath[] { "uidebug.selected" };
            var debugPath = provider.GetFullDebugPath("uidebug.players." + StringTable.GetString278() + "0" + StringTable.GetString279());
            // The debug path includes the replacement's path even though the provider never woke.
            Assert.Contains("uidebug.selected", debugPath);
        }

        [Fact]
        public void RemovingATypedListenerKeepsTheOtherListenerOnItsKey()
        {
            var props = new Props("uiprops");
            var seen = new List<string>();
            Action<int> onHp = hp => seen.Add("hp" + hp);
            // Both listeners are added with false, so neither fires when it is added.
            props.AddListener("uiprops.hp", () => seen.Add("any"), false);
            props.AddListener<int>("uiprops.hp", onHp, false);
            props.RemoveListener<int>("uiprops.hp", onHp);
            Ds.Set("uiprops.hp", 2);
            props.RemoveAll();
            Ds.Set("uiprops.hp", 3);
            // The typed removal leaves the parameterless listener, which sees 2 as "any".
            // RemoveAll then detaches it before 3 is set.
            Assert.Equal(new[] { "any" }, seen);
        }

        [Fact]
        public void InputFieldShowsValueAndTypingWritesBack()
        {
            Ds.Set("uiinput.name", "Ann");
            var root = Scene("form");
            var field = root.AddComponent<InputField>();
            root.AddComponent<ExampleTextInputVB>().variable = "uiinput.name";
            root.SetActive(true);
            Assert.Equal("Ann", field.text);
            // Writing the field's text writes the store right away, and a store change updates the
            // field.
            field.text = "Bea";
            Assert.Equal("Bea", Ds.Get<string>("uiinput.name"));
            Ds.Set("uiinput.name", "Cy");
            Assert.Equal("Cy", field.text);
        }

        [Fact]
        public void EndEditFieldWritesOnlyWhenTabLeavesIt()
        {
            Ds.Set("uiinput2.name", "Ann");
            var root = Scene("form2");
            // The EventSystem provides the selection and the Tab handling the end-edit mode
            // depends on.
            var events = root.AddComponent<EventSystem>();
            var field = Child(root, "field").AddComponent<InputField>();
            var vb = field.gameObject.AddComponent<ExampleTextInputVB>();
            vb.variable = "uiinput2.name";
            vb.onlyChangeOnEndEdit = true;
            root.SetActive(true);
            EventSystem.current = events;
            events.SetSelectedGameObject(field.gameObject);
            // With onlyChangeOnEndEdit, typing leaves the stored "Ann" in place.
            field.text = "Bea";
            Assert.Equal("Ann", Ds.Get<string>("uiinput2.name"));
            // Tab and one stepped frame end the edit: "Bea" is written and the field loses
            // selection.
            Input.SetKeyDown(KeyCode.Tab);
            Frames(1);
            Assert.Equal("Bea", Ds.Get<string>("uiinput2.name"));
            Assert.NotEqual(field.gameObject, events.currentSelectedGameObject);
        }

        [Fact]
        public void ImageShowsSpriteByIdAndBaseSpriteForUnknownId()
        {
            var sprites = new[] { NewSprite(), NewSprite() };
            foreach (var s in sprites) Resources.Register("uiimage/hero", s);
            var baseSprite = NewSprite();
            // ".1" picks the second sprite registered under "uiimage/hero", and an id without a
            // suffix picks the first.
            Ds.Set("uiimage.icon", "uiimage/hero.1");
            var root = Scene("avatar");
            var image = root.AddComponent<Image>();
            image.sprite = baseSprite;
            root.AddComponent<ExampleImageVB>().variable = "uiimage.icon";
            root.SetActive(true);
            Assert.Same(sprites[1], image.overrideSprite);
            Ds.Set("uiimage.icon", "uiimage/hero");
            Assert.Same(sprites[0], image.overrideSprite);
            Ds.Set("uiimage.icon", "uiimage/none");
            // For an id with no registered sprites, overrideSprite falls back to the Image's own
            // sprite.
            Assert.Same(baseSprite, image.overrideSprite);
        }

        [Fact]
        public void ImageManagerClampsTheSpriteIndex()
        {
            var sprites = new[] { NewSprite(), NewSprite() };
            foreach (var s in sprites) Resources.Register("uiimage2/hero", s);
            // With two sprites, index 9 clamps to the last, -1 clamps to the first, and a suffix
            // that is not a number picks the first.
            Assert.Same(sprites[1], ExampleImageManager.GetSprite("uiimage2/hero.9"));
            Assert.Same(sprites[0], ExampleImageManager.GetSprite("uiimage2/hero.-1"));
            Assert.Same(sprites[0], ExampleImageManager.GetSprite("uiimage2/hero.x"));
        }

        /// <summary>
        /// A 1x1 texture with the default rect and pivot, enough to tell sprites apart by
        /// reference.
        /// </summary>
        static Sprite NewSprite() => Sprite.Create(new Texture2D(1, 1), default, default);

        [Fact]
        public void ListClonesTheTemplatePerIdAndRemovesClonesOfDroppedIds()
        {
            Ds.Set("uilist.items.a", "A");
            Ds.Set("uilist.items.b", "B");
            Ds.Set("uilist.items.c", "C");
            // The list value is the ordered ids; each id's text is stored under
            // "uilist.items.<id>".
            Ds.Set("uilist.items", new[] { "a", "b" });
            var list = Scene("list");
            var item = Child(list, "item");
            item.AddComponent<Text>();
            item.AddComponent<ExampleTextVB>().variable = Root;
            var vb = list.AddComponent<ExampleListVB>();
            vb.variable = "uilist.items";
            vb.item = item;
            // The mapper points each clone's scope at "uilist.items." followed by the clone's id,
            // so the template's Root binding shows that item's text.
            list.GetComponent<PropMapper>().simple = "uilist.items." + PropMapper.DEFAULT_SYMBOL;
            list.SetActive(true);
            Assert.Equal(new[] { "A", "B" }, list.GetComponentsInChildren<Text>().Select(t => t.text));
            Ds.Set("uilist.items", new[] { "b", "c" });
            // The list rebuilds on the next frame, so one frame is stepped before the texts are
            // read.
            Frames(1);
            Assert.Equal(new[] { "B", "C" }, list.GetComponentsInChildren<Text>().Select(t => t.text));
            // The template and two clones make 3 children. The template stays inactive, so
            // GetComponentsInChildren reads only the clones.
            Assert.Equal(3, list.transform.childCount);
            Ds.Set("uilist.items.a", "A2");
            // The clone for "a" is gone along with its listener, so setting a new value there
            // reaches nothing.
            Assert.Empty(Ds.GetInfo("uilist.items.a").ListenerDetails);
            Assert.False(item.activeSelf);
        }

        [Fact]
        public void SelectChildShowsMatchingChildOrTheDefault()
        {
            Ds.Set("uiselect.tab", "shop");
            var tabs = Scene("tabs");
            var home = Child(tabs, "Home");
            var shop = Child(tabs, "Shop");
            var vb = tabs.AddComponent<ExampleSelectChildVB>();
            vb.variable = "uiselect.tab";
            vb.defaultState = "home";
            tabs.SetActive(true);
            // Per the asserts, the value "shop" activates the child named "Shop", so matching
            // ignores case.
            Assert.Equal((false, true), (home.activeSelf, shop.activeSelf));
            Ds.Set("uiselect.tab", "nowhere");
            // An unknown value shows the child matching defaultState, "home".
            Assert.Equal((true, false), (home.activeSelf, shop.activeSelf));
        }

        [Fact]
        public void SelectChildPlaysOpenAndCloseOnChildAnimators()
        {
            Ds.Set("uiselect2.tab", "home");
            var tabs = Scene("tabs2");
            var home = Child(tabs, "home");
            var shop = Child(tabs, "shop").AddComponent<Animator>();
            shop.runtimeAnimatorController = OpenCloseController();
            tabs.AddComponent<ExampleSelectChildVB>().variable = "uiselect2.tab";
            tabs.SetActive(true);
            // Two frames let the animator settle in "closed" while "home" is selected.
            Frames(2);
            Assert.True(shop.GetCurrentAnimatorStateInfo(0).IsName("closed"));
            Ds.Set("uiselect2.tab", "shop");
            // Ten frames of 0.05 s exceed the 0.2 s "opened" state, so its normalizedTime reaches
            // at least 1.
            Frames(10);
            Assert.False(home.activeSelf);
            Assert.True(shop.GetBool("open"));
            var state = shop.GetCurrentAnimatorStateInfo(0);
            Assert.True(state.IsName("opened") && state.normalizedTime >= 1f);
            Ds.Set("uiselect2.tab", "home");
            Frames(10);
            Assert.True(home.activeSelf);
            // Going back to "home" clears "open", so the animator returns to "closed" while Home
            // is activated again.
            Assert.True(shop.GetCurrentAnimatorStateInfo(0).IsName("closed"));
        }

        static RuntimeAnimatorController OpenCloseController()
        {
            // Two 0.2 s states with transitions driven by the "open" bool: true goes from closed
            // to opened, and false goes back.
            var c = new RuntimeAnimatorController();
            c.modelParameters.Add(new AnimatorControllerParameter { name = "open" });
            c.modelStates.Add(new RuntimeAnimatorController.ModelState { name = "closed", length = 0.2f });
            c.modelStates.Add(new RuntimeAnimatorController.ModelState { name = "opened", length = 0.2f });
            c.modelTransitions.Add(new RuntimeAnimatorController.ModelTransition { from = "closed", to = "opened", conditions = { new KeyValuePair<string, bool>("open", true) } });
            c.modelTransitions.Add(new RuntimeAnimatorController.ModelTransition { from = "opened", to = "closed", conditions = { new KeyValuePair<string, bool>("open", false) } });
            return c;
        }

        [Fact]
        public void AnimationSetsTheStateBoolAndAppliesChangesMadeWhileInactive()
        {
            Ds.Set("uianim.state", "run");
            var hero = Scene("hero");
            var anim = hero.AddComponent<Animator>();
            var c = new RuntimeAnimatorController();
            foreach (var p in new[] { "run", "jump" }) c.modelParameters.Add(new AnimatorControllerParameter { name = p });
            c.modelStates.Add(new RuntimeAnimatorController.ModelState { name = "idle" });
            anim.runtimeAnimatorController = c;
            hero.AddComponent<ExampleAnimationVB>().variable = "uianim.state";
            hero.SetActive(true);
            // The state string sets the bool of the same name and clears the others.
            Assert.Equal((true, false), (anim.GetBool("run"), anim.GetBool("jump")));
            Ds.Set("uianim.state", "jump");
            Assert.Equal((false, true), (anim.GetBool("run"), anim.GetBool("jump")));
            hero.SetActive(false);
            // The value changes while the object is inactive and is applied when it is enabled
            // again.
            Ds.Set("uianim.state", "run");
            hero.SetActive(true);
            Assert.Equal((true, false), (anim.GetBool("run"), anim.GetBool("jump")));
            Ds.Set("uianim.state", "jump");
            hero.SetActive(false);
            hero.SetActive(true);
            // A change made while active stays in effect across a disable and enable, so "run"
            // remains false.
            Assert.False(anim.GetBool("run"));
        }
    }
}

namespace LORVIBEX.Tests
{
    public class ServerObjectInStoreTests
    {
        // A synced server object stands in the store at its default path (Syncer.GetDefaultPathAttribute) and is
        // written there again on each change, with its member names as the path's element ids. Its fields' own keys join
        // that path and the field name with StringTable.GetString0() (ObjectPersister.cs:104), which no dotted key (and
        // so no view-binding) reaches while that string is an opaque token.
        [Fact]
        public void SyncedObjectStandsAtItsDefaultPathAndFollowsChanges()
        {
            // This repeats Play's steps inline: simulated environment, a fresh cloud, the
            // main-thread context, and frames stepped until the session ends.
            var versions = new ServerObjectsVersion { Library = "build 1", Storage = "server" };
            RuntimeSettings.DeployEnv = new DeployEnv { IsSimulated = true, Versions = versions };
            RuntimeSettings.SyncerDebugLevel = 0;
            RuntimeSettings.RecordTraces = false;
            var cloud = new MockCloud(new MockCloud.MockCloudConfigs { timeService = new RealTimeService(), versions = versions, newAccount = true });
            var store = new DataStore("ui-server-object");
            var previous = SynchronizationContext.Current;
            PlayerLoop.InstallSynchronizationContext();
            try
            {
                var session = Session(store, cloud, versions);
                // Frames are stepped at 1/60 s with a 1 ms sleep between them until the session
                // ends or 60 s pass; GetResult then rethrows a failure from inside it.
                for (var end = DateTime.UtcNow.AddSeconds(60); !session.IsCompleted && DateTime.UtcNow < end; Thread.Sleep(1))
                    PlayerLoop.Step(1f / 60);
                session.GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        [Fact]
        public void InitializedTakesNullableAndInterfaceFields()
        {
            var initialized = FieldIs.Initialized();
            // For int?, null is uninitialized while 0 counts as initialized. A null
            // interface-typed list is uninitialized.
            Assert.False(initialized.Satisfied(null, typeof(int?)));
            Assert.True(initialized.Satisfied(0, typeof(int?)));
            Assert.False(initialized.Satisfied(null, typeof(IList<string>)));
        }

        static async Task Session(DataStore store, MockCloud cloud, ServerObjectsVersion versions)
        {
            var syncer = Syncer.CreateTestSyncer(store, new RealTimeService(), cloud, versions, false);
            var id = new SOID<Player>("carol");
            // The store path comes from Player's default path attribute applied to the id's string
            // form.
            var path = Syncer.GetDefaultPathAttribute(typeof(Player)).GetPath(id.ToString());
            var carol = await syncer.Sync(id);
            // Right after Sync, the object already stands at that path with 0 points, and after
            // the send it shows 5.
            Assert.Equal(0, store.Get<Player>(path).points);
            await syncer.SendWait(carol, new AddPoints { amount = 5 });
            Assert.Equal(5, store.Get<Player>(path).points);
            // The element ids recorded under the path include the member names "name" and
            // "points".
            Assert.Subset(new HashSet<string>(store.GetElementIds(path)), new HashSet<string> { "name", "points" });
            await syncer.Disconnect();
        }
    }
}
