/*
 * Chooses an icon name for each map pin's thing and turns icon names into sprites cut from a PNG
 * sheet embedded in the assembly. NameFor works through a chain of lookups: exact id, then the
 * catalog, then a word inside the id, then the thing's kind. For and Get then look that name up in
 * a case-insensitive sprite table. On the first Get or read of All, Load fills that table and
 * SheetOrder together from the sheet and a text index of names. The index's i-th non-empty line
 * names the sheet's i-th cell, counted left to right and top to bottom.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace AutoMapPins
{
    /// <summary>
    /// The map's pins can use a sprite instead of a coloured dot, and these are the ones that
    /// are available, cut from a sheet embedded in the assembly.
    /// </summary>
    internal static class WhiteIcons
    {
        /// <summary>Portal art.</summary>
        internal const string Portal = "lorc/magic-portal";

        /// <summary>Open chest art.</summary>
        internal const string OpenChest = "skoll/open-chest";

        /// <summary>
        /// Side length in pixels of each square icon cell. The sheet is a grid of these, and its
        /// width divided by this gives the column count.
        /// </summary>
        private const int Cell = 64;

        /// <summary>
        /// Stays null until the first Load, which assigns it before anything else. Because of that,
        /// it is non-null afterwards even if loading failed, and Load is not run again.
        /// </summary>
        private static Dictionary<string, Sprite> _sprites;

        /// <summary>
        /// What a kind of thing looks like, when nothing names it specifically.
        /// </summary>
        private static string ForKind(Kind kind)
        {
            // Only plants, deposits and places have a fallback icon. Every other kind gives null,
            // so NameFor gives null and For gives no sprite.
            switch (kind)
            {
                case Kind.Plant: return "lorc/sprout";
                case Kind.Deposit: return "lorc/rock";
                case Kind.Place: return "delapouite/position-marker";
                default: return null;
            }
        }

        // ---- which icon a thing has, as its real name ---------------------------------------------
        // This is a stable name rather than a position in a sheet, so the icon a saved pin uses
        // keeps meaning the same thing between game versions.

        private static readonly Dictionary<string, string> ById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // ores
            { "deposit:deposit_copper", "faithtoken/ore" },
            { "deposit:TinOre", "faithtoken/ore" },
            { "deposit:deposit_silver", "faithtoken/ore" },
            { "deposit:deposit_silvervein", "faithtoken/ore" },
            { "deposit:FlametalOreNew", "faithtoken/ore" },
            { "deposit:deposit_goldvein", "delapouite/gold-nuggets" },
            { "deposit:Obsidian", "faithtoken/minerals" },
            { "deposit:ProustitePowder", "faithtoken/minerals" },
            { "deposit:mudpile", "delapouite/stone-pile" },
            { "deposit:giant_helmet", "delapouite/viking-helmet" },
            { "deposit:giant_sword", "delapouite/ancient-sword" },
            { "deposit:giant_bone", "lorc/broken-bone" },
            { "deposit:giant_brain", "lorc/brain" },
            { "deposit:Ice", "lorc/snowflake-2" },
            { "deposit:Chitin", "lorc/sea-serpent" },
            { "deposit:Frostwood", "delapouite/log" },
            { "deposit:Guck", "lorc/dripping-goo" },
            { "deposit:BellFragment", "lorc/ringing-bell" },
            { "deposit:Coal", "delapouite/coal-wagon" },

            // plants
            { "plant:Raspberry", "delapouite/raspberry" },
            { "plant:Blueberries", "lorc/elderberry" },
            { "plant:Cloudberry", "delapouite/strawberry" },
            { "plant:Lingonberry", "delapouite/berries-bowl" },
            { "plant:Vineberry", "lorc/grapes" },
            { "plant:Mushroom", "lorc/mushroom" },
            { "plant:MushroomYellow", "lorc/spotted-mushroom" },
            { "plant:MushroomBlue", "delapouite/mushrooms" },
            { "plant:MushroomMagecap", "lorc/super-mushroom" },
            { "plant:MushroomJotunPuffs", "delapouite/mushrooms-cluster" },
            { "plant:MushroomSmokePuff", "delapouite/grass-mushroom" },
            { "plant:Thistle", "lorc/thorny-vine" },
            { "plant:Dandelion", "delapouite/dandelion-flower" },
            { "plant:Flax", "delapouite/flax" },
            { "plant:Barley", "lorc/wheat" },
            { "plant:Carrot", "delapouite/carrot" },
            { "plant:Turnip", "delapouite/beet" },
            { "plant:Kale", "delapouite/cabbage" },
            { "plant:Poteitr", "delapouite/potato" },
            { "plant:Crystal", "lorc/crystal-growth" },
            { "plant:Obsidian", "faithtoken/minerals" },
            { "plant:TinOre", "faithtoken/ore" },
            { "plant:IronOre", "faithtoken/ore" },
            { "plant:SulfurStone", "lorc/crystal-cluster" },

            // bosses' eggs, cores and loot
            { "plant:DragonEgg", "lorc/dinosaur-egg" },
            { "plant:VoltureEgg", "delapouite/nest-eggs" },
            { "plant:SurtlingCore", "delapouite/fire-gem" },
            { "plant:MoltenCore", "sbed/lava" },
            { "plant:BlackCore", "delapouite/planet-core" },
            { "plant:FrostCore", "lorc/frostfire" },

            // monsters
            { "plant:Tar", "lorc/boiling-bubbles" },
            { "plant:RoyalJelly", "delapouite/jelly" },
            { "plant:GoblinTotem", "delapouite/totem" },
            { "plant:Coins", "delapouite/coins-pile" },
            { "plant:Entrails", "lorc/meat" },
            { "plant:WolfHairBundle", "delapouite/hair-strands" },
            { "plant:Charredskull", "lorc/broken-skull" },

            // dropped things
            { "plant:Pot_Shard_Green", "delapouite/broken-pottery" },
            { "plant:Fiddleheadfern", "delapouite/fern" },
            { "plant:GlowWorm", "delapouite/worms" },
            { "plant:Lantern", "lorc/lantern" },
            { "plant:Tankard_dvergr", "lorc/beer-stein" },
            { "plant:FishingRod", "delapouite/fishing-pole" },
            { "plant:FaderEmber", "lorc/burning-embers" },
            { "plant:Wisp", "lorc/spark-spirit" },
            { "plant:Wood", "delapouite/log" },
            { "plant:Frostwood", "delapouite/log" },
            { "plant:Snowball", "lorc/snowflake-1" },
            { "plant:Stone", "lorc/rock" },
            { "plant:StoneRock", "lorc/rock" },
            { "plant:Flint", "lorc/rock" },
            { "plant:Grausten", "lorc/rock" },

            // structures and things found in the world
            { "beehive", "delapouite/beehive" },
            { "built:piece_sapcollector", "delapouite/tap" },
            { "chest", "lorc/locked-chest" },
            { "treasuremap", "lorc/locked-chest" },
            { "spawner", "lorc/skull-crossed-bones" },
            { "place:Crypt", "delapouite/crypt-entrance" },
            { "place:SunkenCrypt", "delapouite/crypt-entrance" },
            { "place:MorkBorg", "delapouite/crypt-entrance" },
            { "place:TrollCave", "delapouite/cave-entrance" },
            { "place:BearCave", "delapouite/cave-entrance" },
            { "place:MountainCave", "delapouite/mountain-cave" },
            { "place:Hildir_cave", "delapouite/mountain-cave" },
            { "place:Mistlands_DvergrTownEntrance", "delapouite/gold-mine" },
            { "place:MorgenHole", "delapouite/underground-cave" },
            { "place:Hildir_crypt", "lorc/tombstone" },
            { "place:Hildir_plainsfortress", "lorc/stone-tower" },
            { "place:CharredFortress", "lorc/locked-fortress" },
            { "place:PlaceofMystery", "delapouite/crystal-shrine" },
            { "place:Eikthyrnir", "caro-asercion/deer-head" },
            { "place:GDKing", "lorc/evil-tree" },
            { "place:Bonemass", "lorc/goo-skull" },
            { "place:Dragonqueen", "lorc/dragon-head" },
            { "place:GoblinKing", "lorc/crowned-skull" },
            { "place:Mistlands_DvergrBossEntrance", "carl-olsen/spider-face" },
            { "place:FaderLocation", "delapouite/spiked-dragon-head" },
            { "place:Vendor_BlackForest", "delapouite/coins" },
            { "place:Hildir_camp", "delapouite/shopping-bag" },
            { "place:BogWitch_Camp", "cathelineau/witch-face" },
            { "place:GoblinCamp", "delapouite/goblin-camp" },
            { "place:WoodVillage", "delapouite/village" },
            { "place:WoodFarm", "delapouite/house" },
            { "place:TarPit", "lorc/boiling-bubbles" },
            { "place:DrakeNest", "delapouite/nest-eggs" },
            { "place:InfestedTree", "delapouite/tree-roots" },
            { "place:Mistlands_Giant", "delapouite/t-rex-skull" },
            { "place:Runestone", "lorc/rune-stone" },
            { "place:Mistlands_Harbour", "delapouite/harbor-dock" },
            { "place:Mistlands_Lighthouse", "delapouite/lighthouse" },
            { "place:Dolmen", "delapouite/dolmen" },
            { "place:Waymarker", "delapouite/obelisk" },
        };

        /// <summary>
        /// Matched against the id when nothing names it, so a ruin made of Dvergr stone still
        /// looks like a Dvergr settlement. Earlier lines win, so be specific.
        /// </summary>
        private static readonly string[,] ByWord =
        {
            { "Dvergr", "kier-heyl/dwarf-helmet" }, { "Mistlands_", "kier-heyl/dwarf-helmet" },
            { "Tower", "lorc/stone-tower" }, { "Fortress", "lorc/locked-fortress" }, { "Ruin", "delapouite/ancient-ruins" },
            { "Cave", "delapouite/cave-entrance" }, { "Crypt", "delapouite/crypt-entrance" }, { "Hole", "delapouite/underground-cave" },
            { "Ship", "delapouite/ship-wreck" }, { "Well", "delapouite/well" }, { "Grave", "lorc/tombstone" },
            { "Camp", "delapouite/forest-camp" }, { "Village", "delapouite/village" },
            { "House", "delapouite/hut" }, { "Hut", "delapouite/hut" }, { "Cabin", "delapouite/hut" },
            { "Stone", "delapouite/dolmen" }, { "Henge", "delapouite/dolmen" }, { "Statue", "delapouite/obelisk" },
            { "Nest", "delapouite/nest-eggs" }, { "Seed", "delapouite/plant-seed" },
            { "Berr", "delapouite/berries-bowl" }, { "Mushroom", "lorc/mushroom" }, { "Gemstone", "lorc/gems" },
            { "Dyrnwyn", "lorc/shattered-sword" }, { "Ore", "faithtoken/ore" }, { "Rock", "lorc/rock" },
        };

        /// <summary>
        /// The icon a thing uses: the one listed for its id, else the catalog's (Catalog.WhiteIconOf),
        /// else the first word found in its id, else the one for its kind.
        /// </summary>
        internal static string NameFor(Thing thing)
        {
            // A null thing has no icon. For relies on this and passes the null name on to Get,
            // which returns no sprite.
            if (thing == null) return null;
            string named;
            // The table ignores case, so an id such as "place:trollcave" still matches the
            // "place:TrollCave" entry and gets the cave entrance.
            if (ById.TryGetValue(thing.Id, out named)) return named;
            // An exact id entry wins over the catalog, so ById can override what the catalog says.
            named = Catalog.WhiteIconOf(thing);
            if (named != null) return named;

            // A case-insensitive substring search in table order, with the first hit winning. For
            // example, "place:Mistlands_DvergrRuin", if neither table above names it, matches
            // "Dvergr" on the first row. It gets the dwarf helmet even though "Ruin" also appears
            // in it.
            for (int i = 0; i < ByWord.GetLength(0); i++)
                if (thing.Id.IndexOf(ByWord[i, 0], StringComparison.OrdinalIgnoreCase) >= 0) return ByWord[i, 1];
            // Only reached when no word matched, so the kind's icon is the last resort.
            return ForKind(thing.Kind);
        }

        /// <summary>
        /// Names of every icon that actually loaded, in sheet order, for callers that offer a
        /// choice of icons.
        /// </summary>
        internal static IList<string> All
        {
            // Triggers the load first, because SheetOrder is only filled by Load. What comes back
            // is the list itself, not a copy.
            get { if (_sprites == null) Load(); return SheetOrder; }
        }

        /// <summary>
        /// Chains the name lookup and the sprite lookup. Any step that gives null, such as a null
        /// thing or a kind with no icon, ends as a null sprite.
        /// </summary>
        internal static Sprite For(Thing thing) { return Get(NameFor(thing)); }

        internal static Sprite Get(string name)
        {
            // Checked before loading, so asking for no icon never forces the sheet to load.
            if (string.IsNullOrEmpty(name)) return null;
            if (_sprites == null) Load();
            Sprite sprite;
            // A name that the index did not list, or that fell beyond the sheet, gives null, not
            // an error.
            return _sprites.TryGetValue(name, out sprite) ? sprite : null;
        }

        /// <summary>
        /// The names of the loaded icons, in the order the sheet holds them.
        /// </summary>
        private static readonly List<string> SheetOrder = new List<string>();

        /// <summary>
        /// Further icon names that no thing is given by default.
        /// </summary>
        private static readonly string[] Extras =
        {
            "caro-asercion/boar", "lorc/wolf-head", "skoll/troll", "delapouite/rock-golem",
            "delapouite/golem-head", "skoll/skeleton", "lorc/ghost", "delapouite/goblin-head",
            "delapouite/ogre", "lorc/snake", "lorc/bat-wing", "lorc/wasp-sting", "delapouite/lynx-head",
            "lorc/hound", "lorc/crown", "delapouite/star-flag", "delapouite/flag-objective",
            "delapouite/viking-longhouse", "lorc/campfire", "lorc/battle-axe", "lorc/anvil",
            "delapouite/bow-arrow", "delapouite/thor-hammer", "lorc/checked-shield",
            "lorc/standing-potion", "delapouite/key-lock", "delapouite/camping-tent",
            "lorc/crossed-swords", "lorc/treasure-map", "lorc/archery-target", "lorc/anchor",
        };

        /// <summary>
        /// Found by reflection once, when the class is first used, so the code does not need a
        /// compile-time reference to the image-conversion module. It stays null if that type or
        /// method cannot be found, and Load then gives up.
        /// </summary>
        private static readonly MethodInfo LoadImage =
            Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });

        private static void Load()
        {
            // Assigned first, so that every early return and the catch below leave an empty table
            // rather than null. This stops later calls from retrying.
            _sprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Assembly assembly = typeof(WhiteIcons).Assembly;
                byte[] png;
                // The whole resource is copied into memory because the image loader takes a byte
                // array.
                using (Stream stream = assembly.GetManifestResourceStream("AutoMapPins.WhiteIcons.png"))
                using (MemoryStream buffer = new MemoryStream())
                {
                    // A missing sheet resource simply leaves no icons. It returns without logging,
                    // since no exception is thrown.
                    if (stream == null) return;
                    stream.CopyTo(buffer);
                    png = buffer.ToArray();
                }
                string[] names;
                using (Stream index = assembly.GetManifestResourceStream("AutoMapPins.WhiteIcons.txt"))
                {
                    // A missing name index also leaves no icons, even when the sheet itself
                    // loaded.
                    if (index == null) return;
                    // Splitting on both '\r' and '\n' and dropping empty entries makes CRLF and LF
                    // files read the same, and skips blank lines. Lines are not trimmed, so a
                    // trailing space stays part of a name.
                    using (StreamReader reader = new StreamReader(index)) names = reader.ReadToEnd().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                }

                // The 2x2 size is only a placeholder, because loading the PNG resizes the texture
                // to the image's own size.
                Texture2D sheet = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // Gives up if the loader is missing, returns something that is not a bool, or
                // reports false.
                if (LoadImage == null || !(LoadImage.Invoke(null, new object[] { sheet, png }) is bool ok) || !ok) return;

                // Row 0 of the sheet is its top row, while textures count from the bottom.
                int columns = sheet.width / Cell;
                // One cell per index name, stopping early if the sheet runs out of rows.
                for (int i = 0; i < names.Length; i++)
                {
                    // The column comes from i modulo the column count. For example, on a
                    // 512-pixel-wide sheet there are 8 columns, so i = 9 gives x = 1 * 64 = 64.
                    int x = i % columns * Cell;
                    // Flips the row because texture y counts from the bottom. On a 512-pixel-high
                    // sheet, i = 9 is in row 1, so y = 512 - 2 * 64 = 384, and i = 0 gives 448.
                    int y = sheet.height - (i / columns + 1) * Cell;
                    // Names past the last full row get no sprite and are not added to SheetOrder.
                    if (y < 0) break;
                    // Each icon gets its own texture, with mipmaps and trilinear filtering so it
                    // stays smooth when the map is zoomed out.
                    Texture2D cell = new Texture2D(Cell, Cell, TextureFormat.RGBA32, true);
                    cell.name = names[i];
                    cell.filterMode = FilterMode.Trilinear;
                    cell.SetPixels(sheet.GetPixels(x, y, Cell, Cell));
                    // Builds the mipmaps and then drops the CPU copy of the pixels, so the cell
                    // cannot be read or edited after this.
                    cell.Apply(true, true);
                    // Pivot at the centre and 100 pixels per unit, so the pin sits centred on its
                    // position.
                    Sprite sprite = Sprite.Create(cell, new Rect(0, 0, Cell, Cell), new Vector2(0.5f, 0.5f), 100f);
                    sprite.name = names[i];
                    // If the index repeats a name, the later cell replaces the earlier one here,
                    // but SheetOrder lists the name twice.
                    _sprites[names[i]] = sprite;
                    SheetOrder.Add(names[i]);
                }
                // The sheet is no longer needed once every cell has copied its pixels out of it.
                UnityEngine.Object.Destroy(sheet);
            }
            catch (Exception error)
            {
                // Sprites cut before the exception stay loaded. Log may be null, in which case the
                // warning is skipped.
                Plugin.Log?.LogWarning("Could not load the white icons: " + error.Message);
            }
        }
    }

    /// <summary>What sort of thing a pin is for.</summary>
    internal enum Kind { Plant, Deposit, Beehive, Chest, Spawner, Place, Portal, Built }
}
