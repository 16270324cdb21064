// Stand-in for FentetorCore (the author's framework, not served): a small working replacement written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FentetorCore
{
    public static class Plugin
    {
        public const string Guid = "fentetor.valheim.core";
    }

    // One module of a FentetorPlugin. What the call passes as null, true and false (arguments 5 to 8) is not
    // known from it; they are kept as given and do nothing here.
    public sealed class ModuleInfo
    {
        public Type Module { get; }
        public string Title { get; }
        public string OtherGuid { get; }
        public string Description { get; }
        public object Extra1 { get; }
        public bool Flag1 { get; }
        public bool Flag2 { get; }
        public object Extra2 { get; }

        public ModuleInfo(Type module, string title, string otherGuid, string description, object extra1, bool flag1, bool flag2, object extra2)
        {
            Module = module;
            Title = title;
            OtherGuid = otherGuid;
            Description = description;
            Extra1 = extra1;
            Flag1 = flag1;
            Flag2 = flag2;
            Extra2 = extra2;
        }
    }

    // The settings a module binds go to its plug-in's ConfigFile.
    public sealed class ModuleConfig
    {
        public ConfigFile File { get; }
        public ModuleConfig(ConfigFile file) { File = file; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description) =>
            File.Bind(section, key, defaultValue, description);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            File.Bind(section, key, defaultValue, description);
    }

    // What a module gets from its plug-in.
    internal sealed class ModuleServices
    {
        internal ModuleConfig Config;
        internal ManualLogSource Logger;
        internal Harmony Harmony;
        internal string SeenFile; // the FirstTime keys already asked, one a line
        internal HashSet<string> Seen;
    }

    // The plug-in: its Awake adds each module to the plug-in's GameObject; its OnDestroy takes the modules' patches off.
    public abstract class FentetorPlugin : BaseUnityPlugin
    {
        // Set while a module is added: AddComponent runs the module's Awake at once, which must find its services.
        internal static ModuleServices Loading;
        private readonly List<Harmony> _harmonies = new List<Harmony>();

        protected virtual ModuleInfo[] Modules => Array.Empty<ModuleInfo>();

        protected virtual void Awake()
        {
            string guid = Info.Metadata.GUID;
            foreach (ModuleInfo module in Modules)
            {
                var services = new ModuleServices
                {
                    Config = new ModuleConfig(Config),
                    Logger = new ManualLogSource(module.Title ?? module.Module.Name),
                    Harmony = new Harmony(guid + "." + module.Module.Name),
                    SeenFile = Path.Combine(Paths.ConfigPath, guid + "." + module.Module.Name + ".firsttime.txt"),
                };
                _harmonies.Add(services.Harmony);
                Loading = services;
                try { gameObject.AddComponent(module.Module); }
                finally { Loading = null; }
            }
        }

        protected virtual void OnDestroy()
        {
            foreach (Harmony harmony in _harmonies) harmony.UnpatchAll(harmony.Id);
            _harmonies.Clear();
        }
    }

    public abstract class FentetorModule : MonoBehaviour
    {
        private ModuleServices _services = FentetorPlugin.Loading;

        private ModuleServices Services => _services ??= FentetorPlugin.Loading
            ?? throw new InvalidOperationException(GetType().Name + " is a module: its FentetorPlugin adds it (ModuleInfo).");

        protected ManualLogSource Logger => Services.Logger;
        protected ModuleConfig Config => Services.Config;
        protected Harmony ModuleHarmony => Services.Harmony;

        protected void PatchModule(Type type) => ModuleHarmony.CreateClassProcessor(type).Patch();

        // True the first time this module asks for the key, false ever after (kept in a file under Paths.ConfigPath).
        protected bool FirstTime(string key)
        {
            ModuleServices s = Services;
            s.Seen ??= File.Exists(s.SeenFile) ? new HashSet<string>(File.ReadAllLines(s.SeenFile).Where(l => l.Length > 0)) : new HashSet<string>();
            if (!s.Seen.Add(key)) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(s.SeenFile));
            File.AppendAllText(s.SeenFile, key + "\n");
            return true;
        }
    }
}
