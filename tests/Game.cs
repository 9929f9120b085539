/*
 * Builds each test's world in a fixed order. It points the loader's paths at a temporary folder,
 * clears the config file, puts the mod's statics back and notes the log's length. It then resets
 * the world, loads the plug-in, starts the world and runs one short step. Helpers place a tree
 * before the local player, give items, click and read back log lines and messages. Parallel tests
 * are turned off for the assembly because every world shares these statics and files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TreeRibbons;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TreeRibbons.Tests
{
    // A fresh world with the plug-in loaded as the loader loads it; unloading takes its patches
    // off. The mod's statics are process-wide, so each world puts them back as they first were.
    internal sealed class Game : IDisposable
    {
        /// <summary>
        /// A folder per test process, so separate runs of the suite never share a config or log
        /// file.
        /// </summary>
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "treeribbons-tests-" + Environment.ProcessId);
        internal static string ConfigPath => Path.Combine(Paths.ConfigPath, TreeRibbonsPlugin.Guid + ".cfg");
        private static string LogPath => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
        private static Dictionary<FieldInfo, object> s_first;
        private readonly long m_logFrom;
        internal readonly TreeRibbonsPlugin Plugin;

        internal Game(bool dedicated = false, string config = null, params string[] without)
        {
            Paths.GameRootPath = Folder;
            Directory.CreateDirectory(Paths.ConfigPath);
            // The config is deleted so each world writes fresh defaults, unless a config text is
            // given to load instead.
            File.Delete(ConfigPath);
            if (config != null) File.WriteAllText(ConfigPath, config);
            ResetStatics();
            // Only what the log gains after this length belongs to this world; a missing log
            // counts from 0.
            m_logFrom = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
            World.Reset();
            Plugin = Chainloader.Load<TreeRibbonsPlugin>(console: false);
            World.Start(dedicated, without);
            Frames.Step(0.02f);
        }

        internal static Player Me => Player.m_localPlayer;

        // What the log file gained since this world started.
        internal string LogFile
        {
            get
            {
                // The log is opened with ReadWrite sharing since the logger may still hold it open
                // for writing.
                using (var f = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    f.Seek(m_logFrom, SeekOrigin.Begin);
                    return new StreamReader(f).ReadToEnd();
                }
            }
        }

        internal static string Messages => string.Join("\n", MessageHud.Messages);

        // A tree placed in front of the player, who stands two metres off and looks at its trunk.
        internal static TreeRibbon Tree(string prefab = "Beech1", float height = 1.2f)
        {
            GameObject go = World.Spawn(prefab, 0f, 0f);
            Me.transform.position = new Vector3(0f, 0f, -2f);
            Me.LookAt(new Vector3(0f, height, 0f));
            return go.GetComponent<TreeRibbon>();
        }

        internal static ItemDrop.ItemData Give(string item, int n)
        {
            Me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), n);
            // Returns the first stack of that item, which may hold more than was just given.
            return Me.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == item);
        }

        internal static void Click(bool left = true) => Me.SetControls(left, false, !left, false, false, false);

        internal static int Ribbons() => Me.GetInventory().CountItems("Tree ribbon");

        public void Dispose() => Chainloader.Unload(Plugin);

        private static void ResetStatics()
        {
            var types = typeof(TreeRibbonsPlugin).Assembly.GetTypes();
            const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            // On the first world every static constructor is run and every writable static field's
            // value is noted. Later worlds write those values back.
            if (s_first == null)
            {
                s_first = new Dictionary<FieldInfo, object>();
                foreach (Type t in types)
                {
                    System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                    foreach (FieldInfo f in t.GetFields(all))
                        if (!f.IsInitOnly && !f.IsLiteral && !t.IsGenericTypeDefinition) s_first[f] = f.GetValue(null);
                }
            }
            foreach (KeyValuePair<FieldInfo, object> pair in s_first) pair.Key.SetValue(null, pair.Value);
            // Then every collection held in a static field, readonly ones included, is cleared in
            // place, while arrays and strings are left alone. The noted values are the same
            // collection objects, and a readonly field can't be reassigned.
            foreach (Type t in types)
                foreach (FieldInfo f in t.GetFields(all))
                    if (!f.IsLiteral && !t.IsGenericTypeDefinition && f.GetValue(null) is IEnumerable c && !(c is Array) && !(c is string))
                        c.GetType().GetMethod("Clear")?.Invoke(c, null);
        }
    }
}
