// Stand-in for the game's own classes (StressLevelZero.*, PuppetMasta) and the ModThatIsNotMod helper mod:
// guns that fire pooled projectiles between the fire hooks, NPC brains and damage receivers, and BoneMenu.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using StressLevelZero.Combat;
using StressLevelZero.Pool;
using StressLevelZero.Props.Weapons;

namespace StressLevelZero.Combat
{
    public class Attack { public float damage; }
    public class TriggerRefProxy { }

    public class Projectile : MonoBehaviour
    {
        public Vector3 _direction;
        public readonly Listeners onCollision = new();

        public class Listeners
        {
            readonly List<Action<Collider, Vector3, Vector3>> actions = new();
            public void AddListener(Action<Collider, Vector3, Vector3> action) => actions.Add(action);
            public void RemoveListener(Action<Collider, Vector3, Vector3> action) => actions.Remove(action);
            public void Invoke(Collider collider, Vector3 point, Vector3 normal)
            {
                foreach (var action in actions.ToArray()) action(collider, point, normal);
            }
        }
    }

    /// <summary>Adds each attack's damage to its total.</summary>
    public class DamageReceiver : MonoBehaviour
    {
        public float damage;
        public void ReceiveAttack(Attack attack) => damage += attack.damage;
    }
}

namespace StressLevelZero.Props
{
    public class Prop_DamageReceiver : DamageReceiver { }
    public class ObjectDestructable : DamageReceiver { }
}

namespace StressLevelZero.AI
{
    public class VisualDamageReceiver : DamageReceiver { }

    public class AIBrain : MonoBehaviour
    {
        public float health = 10;
        public PuppetMasta.BehaviourBase behaviour = new();
        public bool isDead => health <= 0;
        public void DealDamage(float damage) => health -= damage;
    }
}

namespace PuppetMasta
{
    public class MuscleHit { public Attack attack; }

    public class BehaviourBase
    {
        public float damage;
        public void OnMuscleHit(MuscleHit hit) => damage += hit.attack.damage;
    }
}

namespace StressLevelZero.Props.Weapons
{
    public class BulletObject { }

    public class Gun : MonoBehaviour
    {
        /// <summary>One shot: the pre-fire hook, a pooled projectile spawn, the post-fire hook.</summary>
        public void Fire()
        {
            ModThatIsNotMod.Hooking.OnPreFireGun?.Invoke(this);
            PoolSpawner.SpawnProjectile(transform.position, transform.rotation, null, name, null);
            ModThatIsNotMod.Hooking.OnPostFireGun?.Invoke(this);
        }
    }
}

namespace StressLevelZero.Pool
{
    public class ProjectilePool
    {
        public static ProjectilePool _instance = new();
        public Projectile lastSpawn;
    }

    public static class PoolSpawner
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnProjectile(Vector3 position, Quaternion direction, BulletObject bulletObject, string weaponName, TriggerRefProxy proxy)
        {
            // Reuses a despawned projectile.
            var projectile = GameObject.scene.Find(g => g.name == "Projectile" && !g.activeSelf)?.GetComponent<Projectile>() ?? new GameObject("Projectile").AddComponent<Projectile>();
            projectile.gameObject.SetActive(true);
            projectile.transform.position = position;
            projectile._direction = direction * Vector3.forward;
            ProjectilePool._instance.lastSpawn = projectile;
        }
    }
}

namespace ModThatIsNotMod
{
    public static class Hooking
    {
        public static Action<Gun> OnPreFireGun, OnPostFireGun;
    }

    public static class Player
    {
        static GameObject head;
        public static GameObject GetPlayerHead() => head ??= new GameObject("Head");
    }

    public static class Audio
    {
        public static AudioMixerGroup sfxMixer = new();
    }
}

namespace ModThatIsNotMod.BoneMenu
{
    public static class MenuManager
    {
        public static readonly List<MenuCategory> categories = new();

        public static MenuCategory CreateCategory(string name, Color color)
        {
            var category = new MenuCategory { displayText = name };
            categories.Add(category);
            return category;
        }
    }

    public class MenuCategory
    {
        public string displayText;
        public readonly List<MenuElement> elements = new();

        public void CreateBoolElement(string name, Color color, bool startValue, Action<bool> action) =>
            elements.Add(new MenuElement { displayText = name, value = startValue, set = v => action((bool)v), convert = v => Convert.ToBoolean(v) });

        public void CreateFloatElement(string name, Color color, float startValue, Action<float> action, float increment, float min, float max, bool autoSave) =>
            elements.Add(new MenuElement { displayText = name, value = startValue, set = v => action((float)v),
                convert = v => Math.Clamp(Convert.ToSingle(v, CultureInfo.InvariantCulture), min, max) });
    }

    public class MenuElement
    {
        public string displayText;
        public object value;
        internal Action<object> set;
        internal Func<object, object> convert;

        /// <summary>Keeps the new value, floats held to the element's bounds, and hands it to the mod.</summary>
        public void SetValue(object newValue)
        {
            value = convert(newValue);
            set(value);
        }
    }
}
