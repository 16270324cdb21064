/*
 * Registers a BepInEx plugin that pins things the player comes across on the game map, and holds
 * every setting that shapes those pins. Awake binds each setting, wires setting changes to
 * MapPins, hooks Catalog's events and patches Tracker and MapPins. Other classes read the settings
 * through the static properties, which read the entry's current value on each call. Things fall
 * into eight groups, and each group has its own name, minimap and size switches kept in parallel
 * arrays indexed by the group. Update ticks Tracker each frame, and OnDestroy undoes the wiring,
 * saves and clears the shared state.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FentetorCore;
using UnityEngine;

namespace AutoMapPins
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : FentetorModule
    {
        /// <summary>
        /// BepInEx keys the plugin by this GUID and names its config file after it, so a new value
        /// starts users on fresh settings.
        /// </summary>
        public const string Guid = "fentetor.valheim.automappins";
        public const string Name = "Fentetor's Auto Map Pins";
        public const string Version = "1.0.0";

        /// <summary>
        /// Set at the start of Awake, so it is null for anything that logs before the plugin wakes.
        /// </summary>
        internal static ManualLogSource Log;

        internal static bool AutoPinning
        {
            get { return _auto.Value; }
        }

        internal static float Radius
        {
            get { return _radius.Value; }
        }

        internal static string PortalIcon
        {
            get { return _portalIcon.Value; }
        }

        /// <summary>
        /// True only for WhiteIcons; GameIcons gives false.
        /// </summary>
        internal static bool WhiteStyle
        {
            get { return _style.Value == IconStyle.WhiteIcons; }
        }

        internal static float FadedOpacity
        {
            get { return _faded.Value; }
        }

        internal static bool PortalsOn
        {
            get { return _portals.Value; }
        }

        internal static bool PortalNames
        {
            get { return _portalNames.Value; }
        }

        internal static float PortalSize
        {
            get { return _portalSize.Value; }
        }

        internal static Color PortalColor
        {
            get { return _portalColor.Value; }
        }

        internal static bool ShareAtTables
        {
            get { return _share.Value; }
        }

        internal static bool LairSpawners
        {
            get { return _lairSpawners.Value; }
        }

        /// <summary>
        /// The numeric order is an index: (int)Group picks the matching slot in GroupTitles,
        /// GroupNames, GroupNamesOn, Names, Minimaps and Sizes, so a new group needs an entry at
        /// the same position in every one of them.
        /// </summary>
        internal enum Group { Deposits, Plants, Chests, Spawners, Dungeons, Places, Bosses, Builds }

        /// <summary>
        /// Sorts by Kind first and asks Catalog only for the rest. A Beehive counts with plants,
        /// and a thing that fits no Kind test ends in Places unless Catalog calls it a boss or a
        /// dungeon.
        /// </summary>
        private static Group GroupOf(Thing thing)
        {
            if (thing.Kind == Kind.Deposit) return Group.Deposits;
            if (thing.Kind == Kind.Plant || thing.Kind == Kind.Beehive) return Group.Plants;
            if (thing.Kind == Kind.Chest) return Group.Chests;
            if (thing.Kind == Kind.Spawner) return Group.Spawners;
            if (thing.Kind == Kind.Built) return Group.Builds;
            // The boss test comes before the dungeon test, so a thing Catalog reports as both is a
            // boss altar.
            if (Catalog.IsBoss(thing)) return Group.Bosses;
            return Catalog.IsDungeon(thing) ? Group.Dungeons : Group.Places;
        }

        /// <summary>
        /// Each title goes into three config keys ("Names - ", "Size - ", "Minimap - "), so
        /// renaming one leaves users' saved values for it behind under the old keys.
        /// </summary>
        private static readonly string[] GroupTitles = { "ore and deposits", "plants and pickups", "chests", "spawners", "dungeons and caves", "other places", "boss altars", "sap extractors" };

        internal static bool NamesFor(Thing thing)
        {
            return Names[(int)GroupOf(thing)].Value;
        }

        internal static bool OnMinimap(Thing thing)
        {
            // A null thing counts as on the minimap, so callers without a thing never hide the
            // pin.
            return thing == null || Minimaps[(int)GroupOf(thing)].Value;
        }

        internal static bool PortalsOnMinimap
        {
            get { return _portalMinimap.Value; }
        }

        internal static bool CrossOffLooted
        {
            get { return _crossOff.Value; }
        }

        private static readonly string[] GroupNames = { "Show the name under pins of ore and other deposits (\"Copper Deposit x3\"). Off: only the icon.", "Show the name under pins of berries, mushrooms, pickups (\"Raspberries x4\", \"Fuling Totem\") and beehives.", "Show the name under treasure chest pins.", "Show what a spawner spawns under its pin (\"Boar\").", "Show the name under pins of dungeons and caves: Burial Chambers, crypts, troll caves, frost caves, mines, ...", "Show the name under pins of the other places: camps, villages, traders, runestones, ruins, ...", "Show the name under boss altar pins (just the boss: \"Eikthyr\"), also when the other places have no names.", "Show the name under sap extractor pins." };
        /// <summary>
        /// Defaults by group: only other places and boss altars show names at first.
        /// </summary>
        private static readonly bool[] GroupNamesOn = { false, false, false, false, false, true, true, false };

        /// <summary>
        /// These three arrays take their length from GroupTitles, so GroupTitles must stay declared
        /// above them; static fields initialise in text order, and a later GroupTitles would still
        /// be null here.
        /// </summary>
        private static readonly ConfigEntry<bool>[] Names = new ConfigEntry<bool>[GroupTitles.Length];
        private static readonly ConfigEntry<bool>[] Minimaps = new ConfigEntry<bool>[GroupTitles.Length];
        private static readonly ConfigEntry<float>[] Sizes = new ConfigEntry<float>[GroupTitles.Length];

        internal static float SizeFor(Thing thing)
        {
            // Per-group size multiplies the general size: pin size 0.8 with a group size of 0.6
            // gives 0.48. A null thing gets the general size alone.
            return thing == null ? _size.Value : _size.Value * Sizes[(int)GroupOf(thing)].Value;
        }

        // The look: the game's own icon, or one white icon per kind of thing (one setting for every pin of this mod, besides the portals)
        internal enum IconStyle { GameIcons, WhiteIcons }

        // Another mod that pins too: this one steps back for the session
        internal static bool Waiting { get; private set; }

        /// <summary>
        /// All are assigned in Awake and stay null before it, so the static properties above only
        /// work once the plugin has woken.
        /// </summary>
        private static ConfigEntry<bool> _auto, _portals, _portalNames, _restore, _share, _lairSpawners, _portalMinimap, _crossOff;
        private static ConfigEntry<string> _portalIcon;
        private static ConfigEntry<float> _radius, _size, _faded, _portalSize;
        private static ConfigEntry<IconStyle> _style;
        private static ConfigEntry<Color> _portalColor;

        private void Awake()
        {
            Log = Logger;
            _auto = Config.Bind("01 - General", "Auto pinning", true, "Pin things as you come across them. Off: no new pins (the ones you have stay, portals keep their own switch).");
            // BepInEx clamps the value to 10–150 m.
            _radius = Config.Bind("01 - General", "Discovery radius (m)", 50f, new ConfigDescription("How close you must come to something before it is pinned. Chests and spawners in a dungeon need you inside.", new AcceptableValueRange<float>(10f, 150f)));
            for (int i = 0; i < GroupTitles.Length; i++)
            {
                // One entry per group, in group order, so Names[i] belongs to GroupTitles[i]; the
                // same holds for the Sizes and Minimaps loops below.
                Names[i] = Config.Bind("01 - General", "Names - " + GroupTitles[i], GroupNamesOn[i], GroupNames[i]);
            }
            _style = Config.Bind("01 - General", "Icon style", IconStyle.GameIcons, "GameIcons: the game's own icon of each thing (the item it gives, a trophy for a dungeon or camp). WhiteIcons: white icons in a colour per thing, like the map's own pins (each colour is under its biome, Advanced settings).");
            _size = Config.Bind("01 - General", "Pin size", 0.8f, new ConfigDescription("Size of the pins of this mod, 1 = the game's. Each kind below has its own size on top of this.", new AcceptableValueRange<float>(0.5f, 2.5f)));
            for (int i = 0; i < GroupTitles.Length; i++)
            {
                Sizes[i] = Config.Bind("01 - General", "Size - " + GroupTitles[i], 1f, new ConfigDescription("Size of the pins of " + GroupTitles[i] + ", times \"Pin size\" (0.6 = smaller).", new AcceptableValueRange<float>(0.3f, 2.5f)));
            }
            for (int i = 0; i < GroupTitles.Length; i++)
            {
                Minimaps[i] = Config.Bind("01 - General", "Minimap - " + GroupTitles[i], true, "Show the pins of " + GroupTitles[i] + " on the minimap too. Off: only on the large map.");
            }
            _crossOff = Config.Bind("01 - General", "Cross off looted dungeons", true, "Cross off a dungeon's pin (Burial Chambers, crypts, caves, ...) once you are inside and no chest in it has loot left.");
            _faded = Config.Bind("01 - General", "Faded pin opacity", 0.35f, new ConfigDescription("How visible a faded pin is: picked berries, mushrooms and the like until they have regrown, and emptied chests.", new AcceptableValueRange<float>(0.05f, 1f)));
            _lairSpawners = Config.Bind("01 - General", "Spawners at dungeons and camps", false, "Pin the spawners around dungeons, caves, camps and villages too (the skeletons at Burial Chambers, the fulings of a village). Off: only the place's own pin there. Nothing inside a dungeon is ever pinned.");
            _restore = Config.Bind("01 - General", "Restore deleted pins", false, "Tick to bring back every pin of this mod you deleted in this world (it unticks itself).");
            // The entry is not kept in a field; HandPins.Draw draws its control in the
            // configuration manager, with the default button hidden.
            Config.Bind("01 - General", "Hand-placed pins", false, new ConfigDescription("Remove every pin you (or a cartography table) placed by hand, after a second click. A copy is kept: \"Bring back\" puts them back. Death markers, the bed, boss pins and this mod's pins stay.", null, new ConfigurationManagerAttributes { CustomDrawer = HandPins.Draw, HideDefaultButton = true }));
            _share = Config.Bind("01 - General", "Share at cartography tables", true, "Your pins go onto a cartography table with your map, as normal pins with their name, so everyone gets them. Pins you read from a table that this mod knows become its own pins (nothing twice).");
            _portals = Config.Bind("02 - Portals", "Pin portals", true, "Pin every portal as soon as it loads, also the one you just built. The pin follows its tag and goes when the portal does.");
            _portalNames = Config.Bind("02 - Portals", "Portal names", true, "Show the portal's tag under its pin.");
            _portalSize = Config.Bind("02 - Portals", "Portal pin size", 1.5f, new ConfigDescription("Size of portal pins, 1 = the game's.", new AcceptableValueRange<float>(0.5f, 2.5f)));
            _portalMinimap = Config.Bind("02 - Portals", "Portal pins on the minimap", true, "Show portal pins on the minimap too. Off: only on the large map.");
            _portalColor = Config.Bind("02 - Portals", "Portal color", new Color(0.78f, 0.55f, 1f, 1f), "Colour of portal pins.");
            // The empty default string stands for the white portal icon, as the description says.
            _portalIcon = Config.Bind("02 - Portals", "Portal icon", "", new ConfigDescription("Icon of portal pins: click it to pick another (empty = the white portal icon, \"game\" = the portal's own icon).", null, new ConfigurationManagerAttributes { CustomDrawer = Icons.DrawPortalIcon }));
            // Must come after every Bind above, since Subscribe attaches handlers to each entry
            // and arrays, and a null entry would throw.
            Subscribe(true);
            Catalog.Changed += MapPins.RefreshAll;
            Catalog.Recolored += MapPins.Restyle;
            Catalog.NewDefaults = FirstTime("pin defaults 1.0.3");
            Catalog.Bind(Config);

            // Looks for the other plugin's GUID among the plugins BepInEx has loaded; the answer
            // holds for the whole session.
            Waiting = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.someone.valheim.othermappins");
            if (Waiting)
            {
                Logger.LogWarning("Other Map Pins is loaded: Auto Map Pins does nothing this session (remove Other Map Pins).");
            }

            // Patches go in even while Waiting is set; Update then keeps Tracker from ticking.
            PatchModule(typeof(Tracker));
            PatchModule(typeof(MapPins));
        }

        private void Update()
        {
            if (!Waiting)
            {
                // Unscaled time keeps the ticks going when the game's time scale is 0, as while
                // paused.
                Tracker.Tick(Time.unscaledDeltaTime);
            }
        }

        private void OnDestroy()
        {
            // Handlers come off first, so no setting change reaches MapPins during teardown.
            Subscribe(false);
            Catalog.Changed -= MapPins.RefreshAll;
            Catalog.Recolored -= MapPins.Restyle;
            // Saving has to come before Records.Clear, which drops the file path and the Dirty
            // flag; once they are gone, Save writes nothing.
            Records.Save();
            Catalog.SaveIfChanged();
            MapPins.Clear();
            Records.Clear();
            Tracker.Reset();
            Lairs.Reset();
        }

        /// <summary>
        /// The two branches must list the same entries with the same handlers, or a handler stays
        /// attached after OnDestroy. _auto, _radius, _share and _crossOff have no handler here;
        /// their new value is simply read at its next use.
        /// </summary>
        private static void Subscribe(bool on)
        {
            if (on)
            {
                foreach (var entry in Names) entry.SettingChanged += OnStyleChanged;
                foreach (var entry in Sizes) entry.SettingChanged += OnLookChanged;
                foreach (var entry in Minimaps) entry.SettingChanged += OnLookChanged;
                _portalMinimap.SettingChanged += OnLookChanged;
                _portalIcon.SettingChanged += OnStyleChanged;
                _lairSpawners.SettingChanged += OnStyleChanged;
                _style.SettingChanged += OnStyleChanged;
                _portals.SettingChanged += OnStyleChanged;
                _portalNames.SettingChanged += OnStyleChanged;
                _size.SettingChanged += OnLookChanged;
                _faded.SettingChanged += OnLookChanged;
                _portalSize.SettingChanged += OnLookChanged;
                _portalColor.SettingChanged += OnLookChanged;
                _restore.SettingChanged += OnRestore;
            }
            else
            {
                foreach (var entry in Names) entry.SettingChanged -= OnStyleChanged;
                foreach (var entry in Sizes) entry.SettingChanged -= OnLookChanged;
                foreach (var entry in Minimaps) entry.SettingChanged -= OnLookChanged;
                _portalMinimap.SettingChanged -= OnLookChanged;
                _portalIcon.SettingChanged -= OnStyleChanged;
                _lairSpawners.SettingChanged -= OnStyleChanged;
                _style.SettingChanged -= OnStyleChanged;
                _portals.SettingChanged -= OnStyleChanged;
                _portalNames.SettingChanged -= OnStyleChanged;
                _size.SettingChanged -= OnLookChanged;
                _faded.SettingChanged -= OnLookChanged;
                _portalSize.SettingChanged -= OnLookChanged;
                _portalColor.SettingChanged -= OnLookChanged;
                _restore.SettingChanged -= OnRestore;
            }
        }

        /// <summary>
        /// For settings that change which pins exist or what they say: names, icon, style, portals
        /// and lair spawners trigger a full MapPins.RefreshAll.
        /// </summary>
        private static void OnStyleChanged(object sender, EventArgs e)
        {
            MapPins.RefreshAll();
        }

        /// <summary>
        /// For settings that only change how pins look (sizes, minimap, opacity, colour):
        /// MapPins.Restyle.
        /// </summary>
        private static void OnLookChanged(object sender, EventArgs e)
        {
            MapPins.Restyle();
        }

        private static void OnRestore(object sender, EventArgs e)
        {
            // Setting the value back to false below raises SettingChanged again; this return ends
            // that second call.
            if (!_restore.Value) return;
            foreach (Record entry in Records.All) entry.Deleted = false;
            // Marks the records for saving, so the undeleted state is written at the next Save.
            Records.Dirty = true;
            MapPins.RefreshAll();
            _restore.Value = false;
        }
    }
}
