// Stand-in for the game's own types: the ragdoll health and its collider bridges
// (Il2CppActiveRagdoll), and the fracture and weapon components (Il2Cpp). The methods the mod
// patches are never inlined, so every call reaches the patch. Their bodies keep the game's plain
// bookkeeping, so a run shows what happened.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppActiveRagdoll
{
    public class StickHealth : MonoBehaviour
    {
        public enum DamageType
        {
            Blunt,
            Hand,
            Slash,
            Sharp,
            Stab,
            Cut,
            Pierce,
            Bullet,
            Dismember,
            Fire
        }

        public List<GameObject> bodyParts = new List<GameObject>();
        public float health = 100.0f;
        public float lastDismemberDamage;
        public string lastDismemberRegion;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HitDetected(float damage, Collision collision, ColliderBridge bridge, DamageType type, ContactPoint contact)
        {
            health -= damage;
        }

        public void DismemberDetected(float damage, DamageType type, string region, ColliderBridge bridge)
        {
            health -= damage;
            lastDismemberDamage = damage;
            lastDismemberRegion = region;
        }
    }

    public class ColliderBridge : MonoBehaviour
    {
        public string damageRegion;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ColBridgeSlashed(float damage, Vector3 point, Vector3 direction, Vector3 normal, GameObject weapon, StickHealth.DamageType type)
        {
            StickHealth health = GetComponentInParent<StickHealth>();
            if (health != null) health.health -= damage;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KickedByPlayer(float force, Vector3 position, Vector3 forward)
        {
            StickHealth health = GetComponentInParent<StickHealth>();
            if (health != null) health.health -= force;
        }
    }
}

namespace Il2Cpp
{
    public class SliceOnInputCustom : MonoBehaviour
    {
        public bool fractured;

        public void ForceFracture()
        {
            fractured = true;
        }
    }

    public class BluntForceManager : MonoBehaviour
    {
    }

    public class ChainsawManager : MonoBehaviour
    {
    }

    public class SharpWeaponManager : MonoBehaviour
    {
    }
}
