// Stand-ins for other mods the plug-in looks for (not served): Tidy Pins and Portal List, only what the plug-in reads of them.
// The host adds them to a GameObject (which lists them in Chainloader.PluginInfos) only where it needs them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace TidyPins
{
    [BepInPlugin("com.example.tidypins", "Tidy Pins", "1.0.0")]
    public class TidyPinsPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> IconScale, MinimapIconScale, CheckedAlpha;
        public static ConfigEntry<bool> HoverNames;
        private Harmony _harmony;

        private void Awake()
        {
            IconScale = Config.Bind("Pins", "Icon scale", 1.2f, new ConfigDescription("Size of the pins on the large map.", new AcceptableValueRange<float>(0.3f, 3f)));
            MinimapIconScale = Config.Bind("Pins", "Minimap icon scale", 1f, new ConfigDescription("Size of the pins on the minimap.", new AcceptableValueRange<float>(0.3f, 3f)));
            CheckedAlpha = Config.Bind("Pins", "Checked alpha", 0.5f, new ConfigDescription("Opacity of crossed-off pins.", new AcceptableValueRange<float>(0f, 1f)));
            HoverNames = Config.Bind("Pins", "Hover names", true, "Names only of the pin under the pointer on the large map.");
            _harmony = new Harmony("com.example.tidypins");
            _harmony.Patch(AccessTools.Method(typeof(Minimap), nameof(Minimap.UpdatePins)), postfix: new HarmonyMethod(typeof(PinsPatch), nameof(PinsPatch.AfterUpdatePins)));
        }

        private void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);
    }

    public static class PinsPatch
    {
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        public static void AfterUpdatePins(Minimap __instance) => Apply(__instance);

        // Pin size by map (the game's own doubling of some pins is in their sizeDelta), crossed-off pins faded, and with HoverNames only the name of the pin under the pointer.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Apply(Minimap map)
        {
            if (map == null || TidyPinsPlugin.IconScale == null) return;
            bool large = map.m_mode == Minimap.MapMode.Large;
            float scale = large ? TidyPinsPlugin.IconScale.Value : TidyPinsPlugin.MinimapIconScale.Value;
            foreach (Minimap.PinData pin in Pins(map))
            {
                if (pin.m_uiElement == null) continue;
                pin.m_uiElement.localScale = new Vector3(scale, scale, 1f);
                if (pin.m_checked && pin.m_iconElement != null)
                {
                    Color c = pin.m_iconElement.color;
                    pin.m_iconElement.color = new Color(c.r, c.g, c.b, TidyPinsPlugin.CheckedAlpha.Value);
                }
                GameObject name = pin.m_NamePinData?.PinNameGameObject;
                if (!large || !TidyPinsPlugin.HoverNames.Value || name == null) continue;
                CanvasGroup group = name.GetComponent<CanvasGroup>() ?? name.AddComponent<CanvasGroup>();
                group.alpha = RectTransformUtility.RectangleContainsScreenPoint(pin.m_uiElement, ZInput.pointerPosition, null) ? 1f : 0f;
            }
        }
    }
}

namespace PortalList
{
    [BepInPlugin("fentetor.valheim.portallist", "Portal List", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        // The colours a portal can be given; index 0 is "none picked".
        public static Color[] Colors =
        {
            Color.white,
            new Color(0.9f, 0.25f, 0.2f), new Color(1f, 0.6f, 0.15f), new Color(1f, 0.9f, 0.25f),
            new Color(0.35f, 0.85f, 0.3f), new Color(0.25f, 0.8f, 0.9f), new Color(0.3f, 0.45f, 1f), new Color(0.75f, 0.4f, 1f),
        };
    }
}
