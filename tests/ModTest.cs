using System;
using System.IO;
using Example;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Core;
using MelonLoader;
using UnityEngine;
using Xunit;

// The mod and its Harmony patches are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HeadBreakerMod.Tests
{
    /// <summary>
    /// Loads the mod once for the whole run, as the loader does, and gives each test the default
    /// settings back through the preferences file and the mod's log.
    /// </summary>
    public abstract class ModTest : IDisposable
    {
        protected static readonly string CfgPath = Path.Combine("UserData", "MelonPreferences.cfg");
        protected static readonly MelonMod Mod;
        protected static readonly string LoadLog;
        private static readonly string defaultCfg;

        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();

        static ModTest()
        {
            if (File.Exists(CfgPath)) File.Delete(CfgPath);
            StringWriter loadLog = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(loadLog);
            Mod = Loader.LoadMod(Path.Combine(AppContext.BaseDirectory, "HeadBreakerMod.dll"));
            Console.SetOut(console);
            LoadLog = loadLog.ToString();
            defaultCfg = File.ReadAllText(CfgPath);
        }

        protected ModTest()
        {
            File.WriteAllText(CfgPath, defaultCfg);
            MelonPreferences.Load();
            Console.SetOut(log);
        }

        public void Dispose()
        {
            Console.SetOut(console);
        }

        protected string Log => log.ToString();

        /// <summary>
        /// Changes settings and saves them, which has the mod take them up.
        /// </summary>
        protected static void Set(Action change)
        {
            change();
            MelonPreferences.Save();
        }

        /// <summary>
        /// Heavy hits roll no chance, so only their count or the trauma can break a head.
        /// </summary>
        protected static void NoHeavyChance()
        {
            Cfg.HeavyWeaponChance1st.Value = 0.0f;
            Cfg.HeavyWeaponChance2nd.Value = 0.0f;
            Cfg.HeavyWeaponBaseChance.Value = 0.0f;
            Cfg.HeavyWeaponChanceAddPerHit.Value = 0.0f;
        }

        /// <summary>
        /// A level past its first enemy scan and the enemy's spawn grace.
        /// </summary>
        protected static Level Ready(string sceneName = "ExampleLevel")
        {
            Level level = new Level(Mod, sceneName);
            level.Step(35);
            return level;
        }

        protected static GameObject Item(Level level, string name, Vector3 position)
        {
            GameObject item = level.Create(name, position);
            item.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.1f);
            item.AddComponent<Rigidbody>();
            item.AddComponent<HVRGrabbable>();
            return item;
        }

        /// <summary>
        /// An item in the right hand, which is given a step to take it.
        /// </summary>
        protected static Collider Held(Level level, string name, Vector3 position)
        {
            GameObject item = Item(level, name, position);
            level.RightHand.GrabbedTarget = item.GetComponent<HVRGrabbable>();
            level.Step();
            return item.GetComponent<Collider>();
        }

        /// <summary>
        /// The right hand holds an item by its root, 0.6 m from the head, and swings it at 6 m/s,
        /// so that the item's part knocks the head to 3 m/s.
        /// </summary>
        protected static void SwingPart(Level level, string rootName, string partName)
        {
            Vector3 head = level.FirstEnemy.Head.transform.position;
            GameObject root = Item(level, rootName, head + new Vector3(-0.6f, 0.0f, 0.0f));
            GameObject part = level.Create(partName, head + new Vector3(-0.15f, 0.0f, 0.0f), root.transform);
            part.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.1f);
            level.RightHand.transform.position = root.transform.position;
            level.RightHand.GrabbedTarget = root.GetComponent<HVRGrabbable>();
            level.Step();

            level.RightHandRb.velocity = new Vector3(6.0f, 0.0f, 0.0f);
            level.FirstEnemy.HeadRb.velocity = new Vector3(3.0f, 0.0f, 0.0f);
            level.Step();
        }

        /// <summary>
        /// After waiting, the bodies (the head first) fly at speed toward the wall for two steps,
        /// and the wall stops them with the head's centre 0.1 m from its face.
        /// </summary>
        protected static void Smash(Level level, float speed, int wait, params Rigidbody[] bodies)
        {
            level.Step(wait);
            Vector3 shift = new Vector3(0.9f - 2.0f * speed * Time.fixedDeltaTime - bodies[0].transform.position.x, 0.0f, 0.0f);
            foreach (Rigidbody body in bodies)
                body.transform.position += shift;
            level.Step();
            Vector3 velocity = new Vector3(speed, 0.0f, 0.0f);
            level.Move(velocity, bodies);
            level.Move(velocity, bodies);
            level.Move(Vector3.zero, bodies);
        }

        /// <summary>
        /// The game reporting a hit on the head: other moving at speed along +x into it.
        /// </summary>
        protected static void Hit(Enemy enemy, Collider other, float speed, StickHealth.DamageType type = StickHealth.DamageType.Blunt, float damage = 0.0f)
        {
            Hit(enemy, other, speed, type, damage, enemy.Head.GetComponent<ColliderBridge>(), enemy.Head.transform.position);
        }

        protected static void Hit(Enemy enemy, Collider other, float speed, StickHealth.DamageType type, float damage, ColliderBridge bridge, Vector3 contactPoint)
        {
            ContactPoint contact = new ContactPoint(contactPoint, new Vector3(-1.0f, 0.0f, 0.0f));
            enemy.Health.HitDetected(damage, new Collision(other, new Vector3(speed, 0.0f, 0.0f), contact), bridge, type, contact);
        }

        /// <summary>
        /// The player's head closes on the first enemy's head at 3 m/s from 0.35 m to 0.17 m.
        /// </summary>
        protected static void Headbutt(Level level)
        {
            level.PlayerHead.position = level.FirstEnemy.Head.transform.position + new Vector3(-0.35f, 0.0f, 0.0f);
            level.Step();
            for (int i = 0; i < 3; i++)
            {
                level.PlayerHead.position += new Vector3(0.06f, 0.0f, 0.0f);
                level.Step();
            }
        }

        /// <summary>
        /// The game reporting a kick on this part, landing at position.
        /// </summary>
        protected static void Kick(GameObject part, Vector3 position)
        {
            part.GetComponent<ColliderBridge>().KickedByPlayer(5.0f, position, new Vector3(1.0f, 0.0f, 0.0f));
        }

        protected static void Kick(GameObject part) => Kick(part, part.transform.position);

        protected static Core.EnemyHeadTrack Track(Enemy enemy) => Core.Instance.GetOrCreateTrack(enemy.Health);
    }
}
