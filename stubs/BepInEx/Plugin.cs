// Stands in for the BepInEx mod loader: the plug-in attributes, the plug-in base class with
// its log source and config file, the game's folders, and a loader for the host that puts a
// plug-in on a game object (so the engine runs its Awake) and can unload it again.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string guid) { }
    }

    public static class Paths
    {
        // The game's folder; the working folder unless the host says otherwise.
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public BepInPlugin Info { get; }

        protected BaseUnityPlugin()
        {
            Info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static bool s_listening;
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        // The log's listeners come first, once, as the loader starts them before any plug-in.
        public static T Load<T>(bool console = true) where T : BaseUnityPlugin
        {
            if (!s_listening)
            {
                s_listening = true;
                if (console) Logging.Logger.Listeners.Add(new ConsoleLogListener());
                Logging.Logger.Listeners.Add(new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
            }
            var go = new GameObject(typeof(T).FullName);
            T plugin = go.AddComponent<T>();
            Plugins.Add(plugin);
            return plugin;
        }

        public static void Unload(BaseUnityPlugin plugin)
        {
            Plugins.Remove(plugin);
            UnityEngine.Object.Destroy(plugin.gameObject);
            Frames.EndFrame();
        }
    }
}
