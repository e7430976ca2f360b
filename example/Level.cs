using System.Collections.Generic;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using MelonLoader;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Plays the game's part: one level built in code, loaded as the game loads a scene, and the
    /// physics steps that move it. The player stands at the origin facing +x, one enemy's head is
    /// at (0.5, 1.6, 0) and a wall's face is at x = 1.
    /// </summary>
    public sealed class Level
    {
        public const string RIG_NAME = "Hexa4Rig26.10.23";

        private static readonly List<GameObject> loadedRoots = new List<GameObject>();
        private readonly MelonMod mod;

        public readonly HVRHandGrabber LeftHand;
        public readonly HVRHandGrabber RightHand;
        public readonly Rigidbody LeftHandRb;
        public readonly Rigidbody RightHandRb;
        public readonly Transform PlayerHead;
        public readonly Enemy FirstEnemy;

        public Level(MelonMod mod, string sceneName = "ExampleLevel", bool startEnemy = true)
        {
            this.mod = mod;

            // Loading a scene destroys the objects of the one before.
            foreach (GameObject root in loadedRoots)
                Object.Destroy(root, 0.0f);
            loadedRoots.Clear();

            GameObject rig = Create(RIG_NAME, Vector3.zero);
            LeftHand = CreateHand("Physics LeftHand", new Vector3(0.38f, 1.6f, 0.0f), rig.transform, out LeftHandRb);
            RightHand = CreateHand("Physics RightHand", new Vector3(0.0f, 1.2f, -0.3f), rig.transform, out RightHandRb);
            GameObject camera = Create("Camera", new Vector3(-0.4f, 1.65f, 0.0f), rig.transform);
            camera.AddComponent<Camera>();
            camera.AddComponent<SphereCollider>().radius = 0.12f;
            PlayerHead = camera.transform;

            FirstEnemy = new Enemy(this, new Vector3(0.5f, 1.6f, 0.0f));

            GameObject wall = Create("Wall", new Vector3(1.1f, 1.5f, 0.0f));
            wall.AddComponent<BoxCollider>().size = new Vector3(0.2f, 3.0f, 4.0f);

            Create("SplashConfetti", new Vector3(0.0f, -5.0f, 0.0f)).AddComponent<ParticleSystem>();
            Create("FleshChunkEmitter", new Vector3(0.0f, -5.0f, 0.0f)).AddComponent<ParticleSystem>();

            mod.OnSceneWasLoaded(1, sceneName);
            if (startEnemy) FirstEnemy.Health.Start();
        }

        /// <summary>
        /// A new object, under parent or as one of the level's roots.
        /// </summary>
        public GameObject Create(string name, Vector3 position, Transform parent = null)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            if (parent != null) go.transform.SetParent(parent);
            else loadedRoots.Add(go);
            return go;
        }

        private HVRHandGrabber CreateHand(string name, Vector3 position, Transform rig, out Rigidbody rb)
        {
            GameObject hand = Create(name, position, rig);
            rb = hand.AddComponent<Rigidbody>();
            hand.AddComponent<SphereCollider>().radius = 0.05f;
            return hand.AddComponent<HVRHandGrabber>();
        }

        /// <summary>
        /// One physics step: time advances and the mod's OnFixedUpdate runs.
        /// </summary>
        public void Step(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Time.time += Time.fixedDeltaTime;
                Time.unscaledTime += Time.fixedDeltaTime;
                mod.OnFixedUpdate();
            }
        }

        /// <summary>
        /// Moves the bodies at this velocity through one physics step.
        /// </summary>
        public void Move(Vector3 velocity, params Rigidbody[] bodies)
        {
            foreach (Rigidbody body in bodies)
            {
                body.velocity = velocity;
                body.transform.position += velocity * Time.fixedDeltaTime;
            }
            Step();
        }
    }

    /// <summary>
    /// An enemy as the game builds it: a StickHealth on the root, and its head, jaw, neck and
    /// torso as body parts with bodies, colliders and bridges.
    /// </summary>
    public sealed class Enemy
    {
        public readonly StickHealth Health;
        public readonly GameObject Head;
        public readonly GameObject Jaw;
        public readonly GameObject Neck;
        public readonly Rigidbody HeadRb;
        public readonly HVRGrabbable HeadGrab;

        public Enemy(Level level, Vector3 headPos)
        {
            GameObject root = level.Create("Enemy", headPos - new Vector3(0.0f, 1.6f, 0.0f));
            Health = root.AddComponent<StickHealth>();

            Head = CreatePart(level, root, "Head", "head", headPos, 0.1f);
            HeadRb = Head.GetComponent<Rigidbody>();
            Head.AddComponent<SliceOnInputCustom>();
            HeadGrab = Head.AddComponent<HVRGrabbable>();

            Jaw = CreatePart(level, root, "Jaw", "head", headPos + new Vector3(0.03f, -0.1f, 0.0f), 0.05f);
            Jaw.AddComponent<SliceOnInputCustom>();
            Neck = CreatePart(level, root, "Neck", "neck", headPos + new Vector3(0.0f, -0.18f, 0.0f), 0.06f);
            CreatePart(level, root, "Torso", "torso", headPos + new Vector3(0.0f, -0.5f, 0.0f), 0.25f);
        }

        private GameObject CreatePart(Level level, GameObject root, string name, string region, Vector3 position, float radius)
        {
            GameObject part = level.Create(name, position, root.transform);
            part.AddComponent<Rigidbody>();
            part.AddComponent<SphereCollider>().radius = radius;
            part.AddComponent<ColliderBridge>().damageRegion = region;
            Health.bodyParts.Add(part);
            return part;
        }

        public SliceOnInputCustom HeadSlice => Head.GetComponent<SliceOnInputCustom>();
    }
}
