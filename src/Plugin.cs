/*
 * Binds every setting of the mod in Awake and hands their values to the rest of the mod through
 * static properties. Settings that differ by kind of pin live in parallel arrays indexed by the
 * Group enum, and GroupOf picks the group of each thing. Changes to the settings are hooked to
 * redraw calls: a full refresh for what changes a pin's content, a restyle for size, zoom and
 * visibility. Awake also patches the Tracker and MapPins modules and sets Waiting when the plugin
 * with the GUID it checks is loaded; then Update, LateUpdate and Start do nothing. OnDestroy
 * undoes the hooks, saves records and catalog, then clears the shared state.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using FentetorShared;
using Splatform;
using Object = UnityEngine.Object;

namespace AutoMapPins
{
    // Pins on the game's map for everything around you, on its own: what you come across and portals, with names, sizes, zoom levels and filters to the player's taste.
    [BepInDependency(FentetorCore.Plugin.Guid, "1.6.0")]
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("fentetor.valheim.auction", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("fentetor.valheim.portallist", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.automappins";
        public const string Name = "Fentetor's Auto Map Pins";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;

        /// <summary>
        /// Index i of this array and of GroupNames, GroupNamesOn and GroupLevels all describe the
        /// Group value i, so the four must keep the enum's order and length. For example index 6 is
        /// "boss altars", Group.Bosses, with names on and shown from ZoomedOut. Its length also
        /// sizes the per-group entry arrays below.
        /// </summary>
        private static readonly string[] GroupTitles = { "ore and deposits", "plants and pickups", "chests", "spawners", "dungeons and caves", "other places", "boss altars", "sap extractors", "traders" };
        private static readonly string[] GroupNames = { "Show the name under pins of ore and other deposits (\"Copper Deposit x3\"). Off: only the icon.", "Show the name under pins of berries, mushrooms, pickups (\"Raspberries x4\", \"Fuling Totem\") and beehives.", "Show the name under treasure chest pins.", "Show what a spawner spawns under its pin (\"Greydwarf\").", "Show the name under pins of dungeons and caves: Burial Chambers, crypts, troll caves, frost caves, mines, ...", "Show the name under pins of the other places: villages, tar pits, drake nests, giant remains, ...", "Show the name under boss altar pins (just the boss: \"Eikthyr\"), also when the other places have no names.", "Show the name under sap extractor pins.", "Show the name under trader pins (Haldor, Hildir, the Bog Witch; where the map has no icon of its own for them)." };
        /// <summary>
        /// Default of each "Names - ..." entry: names are on by default only for other places, boss
        /// altars and traders.
        /// </summary>
        private static readonly bool[] GroupNamesOn = { false, false, false, false, false, true, true, false, true };
        /// <summary>
        /// Default of each "Zoom - ..." entry, in Group order: boss altars and traders from zoomed
        /// out, dungeons and other places from halfway, the rest only zoomed in.
        /// </summary>
        private static readonly ShowFrom[] GroupLevels = { ShowFrom.ZoomedIn, ShowFrom.ZoomedIn, ShowFrom.ZoomedIn, ShowFrom.ZoomedIn, ShowFrom.Halfway, ShowFrom.Halfway, ShowFrom.ZoomedOut, ShowFrom.ZoomedIn, ShowFrom.ZoomedOut };
        /// <summary>
        /// These four arrays are filled in Awake, one entry per group, and are read by casting a
        /// Group to int.
        /// </summary>
        private static readonly ConfigEntry<bool>[] Names = new ConfigEntry<bool>[GroupTitles.Length];
        private static readonly ConfigEntry<bool>[] Minimaps = new ConfigEntry<bool>[GroupTitles.Length];
        private static readonly ConfigEntry<ShowFrom>[] Levels = new ConfigEntry<ShowFrom>[GroupTitles.Length];
        private static readonly ConfigEntry<float>[] Sizes = new ConfigEntry<float>[GroupTitles.Length];

        /// <summary>
        /// The numeric order of this enum is the index into every per-group array, so a new group
        /// needs a matching slot in each default array above.
        /// </summary>
        internal enum Group { Deposits, Plants, Chests, Spawners, Dungeons, Places, Bosses, Builds, Traders }
        internal enum IconStyle { GameIcons, WhiteIcons }
        /// <summary>
        /// LevelFor hands these out as ints, 0 for ZoomedOut up to 2 for ZoomedIn, so the order of
        /// the members is the order of the zoom steps.
        /// </summary>
        internal enum ShowFrom { ZoomedOut, Halfway, ZoomedIn }

        private static ConfigEntry<bool> _auto, _portals, _portalNames, _restore, _share;
        private static ConfigEntry<bool> _lairSpawners, _zoomLevels, _merge, _hover, _filters, _counts;
        private static ConfigEntry<float> _buttonSize;
        private static ConfigEntry<float> _zoomOut, _zoomIn, _zoomNames;
        private static ConfigEntry<int> _hidden;
        internal static bool FilterButtons { get { return _filters.Value; } }
        internal static bool ShowCounts { get { return _counts.Value; } }
        internal static float ButtonScale { get { return _buttonSize.Value; } }
        internal static int HiddenKinds
        {
            // With the filter buttons off this reads 0, so nothing counts as hidden, while the
            // stored bits stay in the entry and apply again once the buttons come back on. The
            // setter writes the entry even when the buttons are off.
            get { return _filters.Value ? _hidden.Value : 0; }
            set { _hidden.Value = value; }
        }
        internal static bool ZoomLevels { get { return _zoomLevels.Value; } }
        internal static float ZoomOut { get { return _zoomOut.Value; } }
        internal static float ZoomIn { get { return _zoomIn.Value; } }
        internal static float ZoomNames { get { return _zoomNames.Value; } }
        /// <summary>
        /// The order of the checks decides the group. The thing's own Kind comes first, so a
        /// deposit, plant, beehive, chest, spawner or built thing never reaches the Catalog checks.
        /// Boss is tested before trader, and trader before dungeon. Anything left over, such as a
        /// village, falls to Places.
        /// </summary>
        internal static Group GroupOf(Thing thing)
        {
            if (thing.Kind == Kind.Deposit) return Group.Deposits;
            if (thing.Kind == Kind.Plant || thing.Kind == Kind.Beehive) return Group.Plants;
            if (thing.Kind == Kind.Chest) return Group.Chests;
            if (thing.Kind == Kind.Spawner) return Group.Spawners;
            if (thing.Kind == Kind.Built) return Group.Builds;
            if (Catalog.IsBoss(thing)) return Group.Bosses;
            if (Catalog.IsTrader(thing)) return Group.Traders;
            if (Catalog.IsDungeon(thing)) return Group.Dungeons;
            return Group.Places;
        }
        internal static bool NamesFor(Thing thing) { return Names[(int)GroupOf(thing)].Value; }
        /// <summary>
        /// A null thing stands for a portal and always answers true here; portals have their own
        /// switch in PortalsOnMinimap.
        /// </summary>
        internal static bool OnMinimap(Thing thing) { return thing == null || Minimaps[(int)GroupOf(thing)].Value; }
        internal static bool PortalsOnMinimap { get { return _portalMinimap.Value; } }
        // The pins of these kinds can be set to show only within "Nearby only"'s radius of you, on both maps. The others are still remembered and show again when you come near.
        private static readonly Group[] NearGroups = { Group.Deposits, Group.Plants, Group.Chests, Group.Spawners, Group.Builds };
        /// <summary>
        /// Only the groups in NearGroups get an entry; the other slots stay null, which is why
        /// NearOnlyFor checks for null.
        /// </summary>
        private static readonly ConfigEntry<bool>[] NearOnly = new ConfigEntry<bool>[GroupTitles.Length];
        private static ConfigEntry<bool> _portalMinimap;
        private static ConfigEntry<bool> _crossOff;
        private static ConfigEntry<bool> _preview;
        private static ConfigEntry<float> _nearRadius;
        private static ConfigEntry<string> _portalIcon;
        /// <summary>
        /// Groups without a "Nearby only" entry (dungeons, places, bosses, traders) always answer
        /// false.
        /// </summary>
        internal static bool NearOnlyFor(Thing thing) { ConfigEntry<bool> entry = NearOnly[(int)GroupOf(thing)]; return entry != null && entry.Value; }
        internal static float NearRadius { get { return _nearRadius.Value; } }
        /// <summary>
        /// Walks only NearGroups, so it never meets one of the null slots.
        /// </summary>
        internal static bool AnyNearOnly { get { foreach (Group group in NearGroups) if (NearOnly[(int)group].Value) return true; return false; } }
        internal static bool CrossOffLooted { get { return _crossOff.Value; } }
        internal static int LevelFor(Thing thing)
        {
            // Null means a portal and takes the portal's own zoom entry. The result is 0 to 2, in
            // the order of ShowFrom.
            return thing == null ? (int)_portalLevel.Value : (int)Levels[(int)GroupOf(thing)].Value;
        }
        private static ConfigEntry<float> _radius, _size, _faded, _portalSize, _traderSize, _nameSize;
        private static ConfigEntry<Plugin.IconStyle> _style;
        private static ConfigEntry<ShowFrom> _portalLevel;
        private static ConfigEntry<UnityEngine.Color> _portalColor;

        internal static bool AutoPinning { get { return _auto.Value; } }
        /// <summary>
        /// Reads true while the entry is still unbound, so the preview is on by default.
        /// </summary>
        internal static bool Preview { get { return _preview == null || _preview.Value; } }
        internal static float Radius { get { return _radius.Value; } }
        internal static string PortalIcon { get { return _portalIcon.Value; } }
        /// <summary>
        /// For example, a Pin size of 0.8 and a boss size of 1.3 give 0.8 × 1.3 = 1.04 for a boss
        /// altar pin.
        /// </summary>
        internal static float SizeFor(Thing thing)
        {
            // No thing (a portal): the general size.
            return thing == null ? _size.Value : _size.Value * Sizes[(int)GroupOf(thing)].Value;
        }
        internal static bool WhiteStyle { get { return _style.Value == Plugin.IconStyle.WhiteIcons; } }
        internal static float FadedOpacity { get { return _faded.Value; } }
        internal static bool PortalsOn { get { return _portals.Value; } }
        internal static bool PortalNames { get { return _portalNames.Value; } }
        internal static float PortalSize { get { return _portalSize.Value; } }
        internal static float TraderSize { get { return _traderSize.Value; } }
        internal static float NameSize { get { return _nameSize.Value; } }
        internal static UnityEngine.Color PortalColor { get { return _portalColor.Value; } }
        internal static bool ShareAtTables { get { return _share.Value; } }
        internal static bool LairSpawners { get { return _lairSpawners.Value; } }
        internal static bool MergePins { get { return _merge.Value; } }
        internal static bool HoverInfo { get { return _hover.Value; } }

        /// <summary>
        /// Set once in Awake and never changed afterwards; Update, LateUpdate and Start check it
        /// before doing anything.
        /// </summary>
        internal static bool Waiting { get; private set; }

        /// <summary>
        /// All entries are bound before Subscribe(true) hooks them, and the Catalog defaults flags
        /// are set before Catalog.Bind is called. The FirstTime checks change a stored value only
        /// when it still equals the old default.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            _auto = Config.Bind("01 - General", "Auto pinning", true, "Pin things as you come across them. Off: no new pins (the ones you have stay, portals keep their own switch).");
            _radius = Config.Bind("01 - General", "Discovery radius (m)", 50f, new ConfigDescription("How close you must come to something before it is pinned. Chests and spawners in a dungeon need you inside.", new AcceptableValueRange<float>(10f, 150f)));
            _zoomLevels = Config.Bind("01 - General", "Zoom levels", true, "The large map shows pins by how far you zoom in: zoomed out only portals, boss altars and traders, halfway the dungeons and other places too, zoomed in everything (each kind can be set below, \"Zoom - ...\"). Names show one step later. Off: every pin at every zoom.");
            _zoomOut = Config.Bind("01 - General", "Zoom - zoomed out from", 0.35f, new ConfigDescription("The large map counts as zoomed out from this zoom (the map's own scale: 0.015 fully zoomed in, 1 the whole world).", new AcceptableValueRange<float>(0.03f, 1f)));
            _zoomIn = Config.Bind("01 - General", "Zoom - zoomed in below", 0.12f, new ConfigDescription("The large map counts as zoomed in below this zoom (it opens at 0.1 the first time).", new AcceptableValueRange<float>(0.02f, 1f)));
            _zoomNames = Config.Bind("01 - General", "Zoom - all names below", 0.05f, new ConfigDescription("Below this zoom the names of the pins that show only zoomed in show too (if their names are on).", new AcceptableValueRange<float>(0.015f, 1f)));
            // One "Zoom - ..." entry per group, keyed by its title, with its default from
            // GroupLevels.
            for (int levelIndex = 0; levelIndex < GroupTitles.Length; levelIndex++)
            {
                Levels[levelIndex] = Config.Bind("01 - General", "Zoom - " + GroupTitles[levelIndex], GroupLevels[levelIndex],
                    "From which zoom the pins of " + GroupTitles[levelIndex] + " show on the large map: ZoomedOut = always, Halfway = from halfway zoomed in, ZoomedIn = only zoomed in. Their names show one step later.");
            }
            _merge = Config.Bind("01 - General", "Merge nearby pins", true, "Pins of the same thing that would overlap on the large map are one pin with their count on it, until you zoom in far enough for them to stand apart.");
            _counts = Config.Bind("01 - General", "Counts on merged pins", true, "Show the number on a pin that stands for several (\"4\" on a silver vein). Off: no numbers on the map.");
            _hover = Config.Bind("01 - General", "Pin info on hover", true, "Point at a pin on the large map to see what it is and how it is: regrows in 12 min, looted, emptied, what a place holds or a spawner drops, how far away.");
            _filters = Config.Bind("01 - General", "Filter buttons on the map", true, "A row of buttons on the large map that hide or show a kind of pin with one click: portals, bosses and traders, dungeons, other places, ore, plants, spawners, chests. Off: no buttons and nothing hidden by them.");
            // This entry holds the filter buttons' hidden kinds as bits. It is kept out of the
            // configuration manager's list and is written through HiddenKinds when a button is
            // clicked.
            _hidden = Config.Bind("01 - General", "Hidden by the filter buttons", 0, new ConfigDescription("The kinds of pins hidden with the filter buttons on the map (set by clicking them).", null, new ConfigurationManagerAttributes { Browsable = false }));
            _buttonSize = Config.Bind("01 - General", "Filter button size", 1f, new ConfigDescription("Size of the filter buttons on the large map, 1 = normal.", new AcceptableValueRange<float>(0.6f, 2f)));
            for (int i = 0; i < GroupTitles.Length; i++)
            {
                // The key of each entry is built from its group's title, so renaming a title makes
                // a new entry and drops the saved one.
                Names[i] = Config.Bind("01 - General", "Names - " + GroupTitles[i], GroupNamesOn[i], GroupNames[i]);
            }
            _style = Config.Bind("01 - General", "Icon style", Plugin.IconStyle.GameIcons, "GameIcons: the game's own icon of each thing (what a place holds, the item a thing gives, a trophy). WhiteIcons: white icons in a colour per thing, like the map's own pins (each colour is under its biome, Advanced settings).");
            _size = Config.Bind("01 - General", "Pin size", 0.8f, new ConfigDescription("Size of the pins of this mod, 1 = the game's. Each kind below has its own size on top of this.", new AcceptableValueRange<float>(0.5f, 2.5f)));
            for (int si = 0; si < GroupTitles.Length; si++)
            {
                // Boss altars default to 1.3 and every other group to 1.
                Sizes[si] = Config.Bind("01 - General", "Size - " + GroupTitles[si], si == (int)Group.Bosses ? 1.3f : 1f, new ConfigDescription("Size of the pins of " + GroupTitles[si] + ", times \"Pin size\" (0.6 = smaller).", new AcceptableValueRange<float>(0.3f, 2.5f)));
            }
            // The bigger boss icons of 1.1.0, once and only where no one set it apart.
            if (FirstTime("boss size 1.1.0") && UnityEngine.Mathf.Approximately(Sizes[(int)Group.Bosses].Value, 1f)) Sizes[(int)Group.Bosses].Value = 1.3f;
            // One minimap switch per group, all on by default.
            for (int mi = 0; mi < GroupTitles.Length; mi++)
            {
                Minimaps[mi] = Config.Bind("01 - General", "Minimap - " + GroupTitles[mi], true, "Show the pins of " + GroupTitles[mi] + " on the minimap too. Off: only on the large map.");
            }
            // Only the groups in NearGroups get a "Nearby only" entry.
            foreach (Group group in NearGroups)
            {
                NearOnly[(int)group] = Config.Bind("01 - General", "Nearby only - " + GroupTitles[(int)group], false, "Show the pins of " + GroupTitles[(int)group] + " only within \"Nearby only - radius\" of you, on the large map and the minimap. The others are still remembered and show again when you come near. Off: everywhere.");
            }
            _nearRadius = Config.Bind("01 - General", "Nearby only - radius (m)", 300f, new ConfigDescription("How far from you the pins of the kinds set to \"Nearby only\" still show, in meters.", new AcceptableValueRange<float>(50f, 5000f)));
            _crossOff = Config.Bind("01 - General", "Cross off looted dungeons", true, "Cross off a dungeon's pin (Burial Chambers, crypts, caves, ...) once you are inside and no chest in it has loot left.");
            _faded = Config.Bind("01 - General", "Faded pin opacity", 0.35f, new ConfigDescription("How visible a faded pin is: picked berries, mushrooms and the like until they have regrown, and emptied chests.", new AcceptableValueRange<float>(0.05f, 1f)));
            _lairSpawners = Config.Bind("01 - General", "Spawners at dungeons and camps", false, "Pin the spawners around dungeons, caves, camps and villages too (the skeletons at Burial Chambers, the draugr of a village). Off: only the place's own pin there. Nothing inside a dungeon is ever pinned.");
            // Works as a one-shot button: ticking it runs OnRestore, which puts it back to false.
            _restore = Config.Bind("01 - General", "Restore deleted pins", false, "Tick to bring back every pin of this mod you deleted in this world (it unticks itself).");
            // The entry is not stored in a field. Its drawer HandPins.Draw does the work, and
            // HideDefaultButton hides the manager's reset button for it.
            Config.Bind("01 - General", "Hand-placed pins", false, new ConfigDescription("Remove every pin you (or a cartography table) placed by hand, after a second click. A copy is kept: \"Bring back\" puts them back. Death markers, the bed, boss pins and this mod's pins stay.", null, new ConfigurationManagerAttributes { CustomDrawer = HandPins.Draw, HideDefaultButton = true }));
            _preview = Config.Bind("01 - General", "Icon preview on hover", true, "In F1, an icon you hold the mouse over for a moment shows bigger (the icon picker and the icons beside each switch). Your own icons: PNG files in BepInEx/config/FentetorAutoMapPins/Icons show up in the picker.");
            _share = Config.Bind("01 - General", "Share at cartography tables", true, "Your pins go onto a cartography table with your map, as normal pins with their name, so everyone gets them. Pins you read from a table that this mod knows become its own pins (nothing twice).");
            _portals = Config.Bind("02 - Portals", "Pin portals", true, "Pin every portal as soon as it loads, also the one you just built. The pin follows its tag and goes when the portal does.");
            _portalNames = Config.Bind("02 - Portals", "Portal names", true, "Show the portal's tag under its pin.");
            _portalLevel = Config.Bind("02 - Portals", "Portal pins from zoom", ShowFrom.ZoomedOut, "From which zoom portal pins show on the large map (see \"Zoom levels\" in General); their names show one step later.");
            _portalSize = Config.Bind("02 - Portals", "Portal pin size", 1f, new ConfigDescription("Size of portal pins, 1 = the game's.", new AcceptableValueRange<float>(0.5f, 2.5f)));
            // The old portal pin size of 1.5 becomes 1, once and only where it still was 1.5.
            if (FirstTime("portal pin size 1.1.0") && UnityEngine.Mathf.Approximately(_portalSize.Value, 1.5f)) _portalSize.Value = 1f;
            _portalMinimap = Config.Bind("02 - Portals", "Portal pins on the minimap", true, "Show portal pins on the minimap too. Off: only on the large map.");
            _portalColor = Config.Bind("02 - Portals", "Portal color", new UnityEngine.Color(0.78f, 0.55f, 1f), "Colour of the soft glow behind portal icons (with Portal List: the colour picked for that portal there, if any), or of a white portal icon picked below.");
            // An empty string means no picked icon; the drawer Icons.DrawPortalIcon sets the
            // value.
            _portalIcon = Config.Bind("02 - Portals", "Portal icon", "", new ConfigDescription("Icon of portal pins: click it to pick another. Empty = each portal's own icon (wood or stone portal; with Portal List the icon picked for that portal there, and its name in the portal's colour).", null, new ConfigurationManagerAttributes { CustomDrawer = Icons.DrawPortalIcon }));
            _traderSize = Config.Bind("01 - General", "Trader icon size", 1f, new ConfigDescription("Size of the map's own icons of Haldor, Hildir, the Bog Witch and the start, 1 = a normal pin (the game draws them twice as big).", new AcceptableValueRange<float>(0.4f, 2.5f)));
            _nameSize = Config.Bind("01 - General", "Name size", 0.8f, new ConfigDescription("Size of the names under the pins of this mod (and portals), 1 = the game's.", new AcceptableValueRange<float>(0.4f, 1.5f)));
            // Hooks change handlers onto the entries bound above; OnDestroy calls Subscribe(false)
            // to remove the same handlers.
            Subscribe(true);
            // A catalog change redraws every pin, a recolour only restyles them; both handlers are
            // removed again in OnDestroy.
            Catalog.Changed += MapPins.RefreshAll;
            Catalog.Recolored += MapPins.Restyle;
            // FirstTime answers for each key on its own, so the two flags can differ.
            Catalog.NewDefaults = FirstTime("pin defaults 1.1.0");
            Catalog.NewerDefaults = FirstTime("pin defaults 1.2.5");
            Catalog.Bind(Config);
            // Only Update, LateUpdate and Start look at this flag; the hooks, Catalog.Bind and the
            // patching below run either way.
            Waiting = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.jekkle.valheim.carturmappins");
            if (Waiting) Logger.LogWarning("Cartur's Map Pins is loaded: Auto Map Pins does nothing this session (remove Cartur's Map Pins).");
            PatchModule(typeof(Tracker));
            PatchModule(typeof(MapPins));
            Windows.Patch(ModuleHarmony);
            Windows.Use(gameObject);
            // Lang.Check gives null when the translations are fine and otherwise a message, which
            // is only logged.
            string translationFault = Lang.Check();
            if (translationFault != null) Logger.LogWarning("Translations: " + translationFault);
        }

        /// <summary>
        /// Runs every frame unless Waiting is set. The tracker is ticked before the map view moves
        /// and updates, so the view works with this frame's findings.
        /// </summary>
        private void Update()
        {
            if (Waiting) return;
            // Unscaled time keeps the tracker's clock running when the game's time scale is
            // changed, for example when it is set to 0.
            Tracker.Tick(UnityEngine.Time.unscaledDeltaTime);
            MapView.FollowPlayer();
            MapView.Update();
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update of the frame, so names hidden here stay hidden
            // for that frame's drawing.
            if (!Waiting) MapPins.KeepNamesHidden();
        }

        private void Start()
        {
            // Start runs after Awake, once the entries and the module patches are in place.
            if (!Waiting) MapPins.HookTidyPins(ModuleHarmony);
        }

        /// <summary>
        /// The change handlers and catalog events are removed first, so the clearing below cannot
        /// set off redraws. Records and catalog are saved before they are cleared, because
        /// Records.Clear would otherwise drop unsaved changes.
        /// </summary>
        private void OnDestroy()
        {
            MapPins.UnhookTidyPins();
            Subscribe(false);
            Catalog.Changed -= MapPins.RefreshAll;
            Catalog.Recolored -= MapPins.Restyle;
            Records.Save();
            Catalog.SaveIfChanged();
            MapPins.Clear();
            MapView.Clear();
            Records.Clear();
            Tracker.Reset();
            Lairs.Reset();
            if (PinList.IsOpen) Windows.Close();
            Windows.Release(gameObject);
        }

        /// <summary>
        /// The same list serves to add (on true) and to remove (on false) the handlers, so the two
        /// calls stay symmetric. Name, portal and icon-style entries get a full refresh; sizes,
        /// zoom, minimap, nearby-only and filter entries get a restyle; the button size, hover and
        /// restore entries have handlers of their own.
        /// </summary>
        private static void Subscribe(bool on)
        {
            foreach (ConfigEntry<bool> entry in Names) Hook(entry, OnStyleChanged, on);
            Hook(_portalIcon, OnStyleChanged, on);
            Hook(_lairSpawners, OnStyleChanged, on);
            Hook(_style, OnStyleChanged, on);
            Hook(_portals, OnStyleChanged, on);
            Hook(_portalNames, OnStyleChanged, on);
            foreach (ConfigEntry<float> entry in Sizes) Hook(entry, OnLookChanged, on);
            foreach (ConfigEntry<bool> entry in Minimaps) Hook(entry, OnLookChanged, on);
            foreach (ConfigEntry<ShowFrom> entry in Levels) Hook(entry, OnLookChanged, on);
            // Walks only NearGroups, so only the bound NearOnly entries are hooked.
            foreach (Group group in NearGroups) Hook(NearOnly[(int)group], OnLookChanged, on);
            Hook(_nearRadius, OnLookChanged, on);
            Hook(_portalMinimap, OnLookChanged, on);
            Hook(_size, OnLookChanged, on);
            Hook(_faded, OnLookChanged, on);
            Hook(_portalSize, OnLookChanged, on);
            Hook(_traderSize, OnLookChanged, on);
            Hook(_nameSize, OnLookChanged, on);
            Hook(_portalColor, OnStyleChanged, on);
            Hook(_zoomLevels, OnLookChanged, on);
            Hook(_zoomOut, OnLookChanged, on);
            Hook(_zoomIn, OnLookChanged, on);
            Hook(_zoomNames, OnLookChanged, on);
            Hook(_merge, OnLookChanged, on);
            Hook(_filters, OnLookChanged, on);
            Hook(_hidden, OnLookChanged, on);
            Hook(_counts, OnLookChanged, on);
            Hook(_buttonSize, OnButtonSize, on);
            Hook(_portalLevel, OnLookChanged, on);
            Hook(_hover, OnHoverChanged, on);
            Hook(_restore, OnRestore, on);
        }
        private static void Hook<T>(ConfigEntry<T> entry, EventHandler handler, bool on)
        {
            // A null entry is skipped, so hooking an entry that was never bound does nothing
            // instead of throwing.
            if (entry == null) return;
            if (on) entry.SettingChanged += handler;
            else entry.SettingChanged -= handler;
        }
        /// <summary>
        /// A full refresh, for changes to what a pin shows, such as its name, icon or whether
        /// portals are pinned.
        /// </summary>
        private static void OnStyleChanged(object sender, EventArgs e) { MapPins.RefreshAll(); }
        /// <summary>
        /// The filter buttons are told first and then the pins are restyled, so both match the new
        /// setting.
        /// </summary>
        private static void OnLookChanged(object sender, EventArgs e) { MapView.ButtonsChanged(); MapPins.Restyle(); }
        private static void OnHoverChanged(object sender, EventArgs e) { MapView.HideTip(); }
        /// <summary>
        /// The filter bar is rebuilt at its new size, then handled like any other look change.
        /// </summary>
        private static void OnButtonSize(object sender, EventArgs e) { MapView.RebuildBar(); OnLookChanged(sender, e); }
        /// <summary>
        /// Clears the Deleted flag on every record and marks the records dirty so they are saved,
        /// then redraws every pin.
        /// </summary>
        private static void OnRestore(object sender, EventArgs e)
        {
            // Setting the entry back to false at the end raises SettingChanged again; this check
            // makes that second call return at once.
            if (!_restore.Value) return;
            foreach (Record record in Records.All) record.Deleted = false;
            Records.Dirty = true;
            MapPins.RefreshAll();
            _restore.Value = false;
        }
    }
}
