/*
 * Runs each test as an isolated game session. The constructor resets the frame clock, writes the
 * settings into a fresh temporary config folder, redirects Console into a buffer, spawns the
 * player and attaches the plug-in last, so the plug-in starts with that config and its output is
 * captured. The accessors search the player's hierarchy by name on every call, so they always
 * reflect the current scene. Play advances fixed 60 Hz frames, and Dispose resets the clock,
 * restores the console and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using SkywingCape;
using UnityEngine;
using Xunit;

// The plug-in keeps static state, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SkywingCape.Tests
{
    /// <summary>
    /// One game session as the host runs it: a fresh scene and config folder, the spawned local
    /// player, and the plug-in loaded on a manager object. The plug-in's log is captured.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        /// <summary>
        /// Collects everything written to Console during the session, including the plug-in log
        /// lines the tests search.
        /// </summary>
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Keeps the original writer so Dispose can restore it.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        public readonly string ConfigFile;
        public Player Player;
        public GameObject Manager;

        public Session(string settings = "")
        {
            Frames.Reset();
            // A new GUID folder per session keeps one test's config out of the next one.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "swc-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            ConfigFile = Path.Combine(Paths.ConfigPath, "SkywingCape.cfg");
            File.WriteAllText(ConfigFile, settings);
            // The redirect happens before the plug-in is added so its startup messages land in the
            // log too.
            Console.SetOut(log);
            Player = Player.Spawn();
            Manager = new GameObject("BepInEx_Manager");
            Manager.AddComponent<SkywingCapePlugin>();
        }

        public string Log { get { return log.ToString(); } }
        public Rigidbody Body { get { return Player.GetComponent<Rigidbody>(); } }
        public Transform Visual { get { return Player.transform.Find("Visual"); } }
        public Transform Cape { get { return Bone("SWC_ANIMATED_LOCAL_ONLY"); } }
        public Animator Animator { get { return Cape.GetComponent<Animator>(); } }
        public SkinnedMeshRenderer[] Feathers { get { return Cape.GetComponentsInChildren<SkinnedMeshRenderer>(true); } }
        public MeshRenderer[] Displays
        {
            // Inactive objects are included in the search, but only renderers that are enabled and
            // active in the hierarchy count as shown.
            get { return Cape.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name == "SWC_Pin25_Display" && r.enabled && r.gameObject.activeInHierarchy).ToArray(); }
        }
        /// <summary>The vanilla shoulder models' renderers.</summary>
        public Renderer[] Vanilla
        {
            // Only direct children of Visual count, and Body is excluded.
            get { return Player.GetComponentsInChildren<Renderer>(true).Where(r => r.transform.parent == Visual && r.name != "Body").ToArray(); }
        }

        public Transform Bone(string name)
        {
            // Returns the first match anywhere under the player, inactive objects included, or
            // null when nothing has that name.
            return Player.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        }

        public bool InState(string state)
        {
            // IsName needs the full path, so the layer name is prefixed.
            return Animator.GetCurrentAnimatorStateInfo(0).IsName("Base Layer." + state);
        }

        public void Equip(string item = "SkywingCape") { Player.GetComponent<VisEquipment>().SetShoulderItem(item); }

        /// <summary>
        /// Play(0f) still steps one frame, so the press is read.
        /// </summary>
        public void Jump() { ZInput.Press("Jump"); Play(0f); }

        public void Drop(float height) { Player.transform.position += Vector3.up * height; }

        public void Land() { Player.transform.position = Vector3.zero; Body.linearVelocity = Vector3.zero; }

        /// <summary>Changes a setting while the game runs, as a settings menu would.</summary>
        public void Set<T>(string section, string key, T value)
        {
            // Config is a non-public property of BaseUnityPlugin, so it is read by reflection;
            // Bind returns the entry already bound for that section and key, and setting Value
            // changes the live setting.
            object config = typeof(BaseUnityPlugin).GetProperty("Config", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(Manager.GetComponent<SkywingCapePlugin>());
            ((ConfigFile)config).Bind(section, key, value, "").Value = value;
        }

        public void Play(float seconds, Action eachFrame = null)
        {
            // Frames are seconds times 60, rounded, with at least one: 0.5 s gives 30 frames and 0
            // s gives 1.
            for (int i = 0; i < Math.Max(1, (int)Math.Round(seconds * 60f)); i++)
            {
                // The callback runs before every step, so an override such as a forced velocity
                // holds for every frame.
                eachFrame?.Invoke();
                UnityEngine.Frames.Step(1f / 60f);
            }
        }

        public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
        {
            // Compares the Euclidean distance between the two vectors, and it must be strictly
            // below the tolerance.
            Assert.True((expected - actual).magnitude < tolerance, "expected " + expected + ", got " + actual);
        }

        public void Dispose()
        {
            UnityEngine.Frames.Reset();
            Console.SetOut(console);
            // The config folder is deleted recursively along with everything the plug-in wrote
            // into it.
            Directory.Delete(Paths.ConfigPath, true);
        }
    }
}
