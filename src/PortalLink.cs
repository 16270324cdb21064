using HarmonyLib;
using UnityEngine;

namespace AutoMapPins
{
    // A portal tag set with Portal List: the colour picked there (or none) and whether the portal is private (someone else made it). Soft, by type and field name: Portal List off, it is all null and off.
    internal static class PortalLink
    {
        private const string ColorKey = "fentetor_portal_color";
        private const string SharedKey = "fentetor_portal_shared";

        /// <summary>
        /// Looked up once, and a throw is not retried because _tried is already set. _installed can
        /// then be true while _colors is null, which ColorOf treats as no colour.
        /// </summary>
        private static bool _tried;
        private static bool _installed;
        private static Color[] _colors;

        private static bool Installed()
        {
            if (_tried) return _installed;
            _tried = true;
            try
            {
                _installed = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("fentetor.valheim.portallist");
                if (!_installed) return false;
                // Indices past this list keep the portal's own colour.
                System.Type plugin = AccessTools.TypeByName("PortalList.Plugin");
                // Null when the type or field is missing, or when the field holds something other
                // than Color[].
                _colors = plugin != null ? AccessTools.Field(plugin, "Colors")?.GetValue(null) as Color[] : null;
            }
            catch (System.Exception ex) { Plugin.Log?.LogWarning("Could not read Portal List's colours: " + ex.Message); }
            return _installed;
        }

        // Portal List's values on the portal, onto the record when they changed. True: the draw needs a look.
        internal static bool Update(Record record)
        {
            ZDO zdo = record.Members.Count > 0 && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(record.Members[0]) : null;
            if (zdo == null) return false;
            int prefab = zdo.GetPrefab();
            bool installed = Installed();
            // -1 without Portal List, unlike 0, so adding or removing it counts as a change below.
            int color = installed ? zdo.GetInt(ColorKey, 0) : -1;
            long creator = zdo.GetLong(ZDOVars.s_creator, 0);
            // Without a local player this is 0, and then no portal counts as private.
            long local = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            // Private: someone else made it and it is not shared.
            bool isPrivate = installed && creator != 0 && local != 0 && creator != local && zdo.GetInt(SharedKey, 0) == 0;
            // Returns true only on a change, so an unchanged portal causes no redraw.
            if (prefab == record.PortalPrefab && color == record.PortalColorIndex && isPrivate == record.PortalPrivate) return false;
            record.PortalPrefab = prefab;
            record.PortalColorIndex = color;
            record.PortalPrivate = isPrivate;
            return true;
        }

        // The picked colour, null: none picked, Portal List off, or an index past its list.
        internal static Color? ColorOf(Record record)
        {
            int index = record.PortalColorIndex;
            // Index 0 (none picked) and -1 (no Portal List) both give null.
            if (index <= 0 || !Installed() || _colors == null || index >= _colors.Length) return null;
            return _colors[index];
        }

        // The portal's own icon: the icon of its piece.
        internal static Sprite OwnIcon(Record record)
        {
            // PortalPrefab is 0 until Update has read the portal's ZDO, and then there is no icon.
            GameObject prefab = record.PortalPrefab != 0 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(record.PortalPrefab) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            return piece != null ? piece.m_icon : null;
        }
    }
}
