/*
 * Turns fired bullets into explosive rounds. A Harmony postfix on the projectile spawner arms each
 * projectile spawned while the fire hooks have explosiveCheck raised. Arming adds a collision
 * listener, stored in actions under the projectile's instance ID. The first collision removes that
 * listener, spawns the explosion prefab with a flashing light and a capped pool of sounds, then
 * pushes and damages rigidbodies within radius. Settings live in static fields that the menu edits
 * directly; they are loaded from preferences at start and written back on quit.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnhollowerRuntimeLib;
using ModThatIsNotMod;
using ModThatIsNotMod.BoneMenu;
using StressLevelZero.Pool;
using StressLevelZero.Props;
using StressLevelZero.Props.Weapons;
using StressLevelZero.Combat;
using StressLevelZero.AI;
using PuppetMasta;

namespace ExplosiveBullets
{
    public class ExplosiveBullets : MelonMod
    {
        [HarmonyPatch(typeof(PoolSpawner), "SpawnProjectile")]
        public static class ProjectilePatch
        {
            /// <summary>
            /// Runs after every spawn and reads the new projectile from the pool's lastSpawn. It is
            /// armed only while a firing window opened by OnPreFire is active and the mod is
            /// enabled, so projectiles spawned outside gun fire are left alone.
            /// </summary>
            public static void Postfix(Vector3 position, Quaternion direction, BulletObject bulletObject, string weaponName, TriggerRefProxy proxy)
            {
                if (ExplosiveBullets.explosiveCheck && ExplosiveBullets.enabled)
                    ExplosiveBullets.MakeExplosive(ProjectilePool._instance.lastSpawn);
                // An unarmed reuse of a pooled projectile drops its old listener.
                else if (ExplosiveBullets.actions.Remove(ProjectilePool._instance.lastSpawn.GetInstanceID(), out var action))
                    ProjectilePool._instance.lastSpawn.onCollision.RemoveListener(action);
            }
        }

        public override void OnApplicationStart()
        {
            try
            {
                // If a type with this name is loaded, its MakeExplosive gets GTPatch as a prefix.
                // A missing type or method is swallowed by the empty catch, so startup continues.
                var gunType = AccessTools.TypeByName("GunTweaker.ExplosiveBullets");
                if (gunType != null)
                {
                    var original = AccessTools.Method(gunType, "MakeExplosive", null, null);
                    HarmonyInstance.Patch(original, prefix: MelonUtils.ToNewHarmonyMethod(typeof(ExplosiveBullets).GetMethod("GTPatch")));
                }
            } catch {}
            // Entries are created before they are read, so GetValues always finds them, and the
            // menu below is built from the loaded values.
            Preferences.CreatePrefs();
            Preferences.GetValues();
            
            Hooking.OnPreFireGun += OnPreFire;
            Hooking.OnPostFireGun += OnPostFire;

            // Each menu element writes straight into the static fields, so a change applies to the
            // next shot but reaches the preferences file only through SavePrefs on quit. Float
            // elements step by 0.1 between -1000 and 1000.
            var menu = MenuManager.CreateCategory("Explosive Bullets", Color.red);
            
            menu.CreateBoolElement("Enabled", Color.white, enabled, (value) => enabled = value);
            menu.CreateFloatElement("Explosion Force Multiplier", Color.white, mult, (value) => mult = value, 0.1f, -1000, 1000, true);
            menu.CreateFloatElement("Explosion Radius", Color.white, radius, (value) => radius = value, 0.1f, -1000, 1000, true);
            menu.CreateBoolElement("Omnis Fire Explosive Bullets", Color.white, omni, (value) => omni = value);
            Assets();
        }

        /// <summary>
        /// These settings are shared by the fire hooks, OnCollision and Flash. radius sets the
        /// overlap sphere, prefab scale, light range and damage falloff distance; mult scales both
        /// force and damage.
        /// </summary>
        public static bool enabled = true;
        public static float radius = 2f;
        public static float mult = 1f;
        public static bool omni = false;
        /// <summary>
        /// Not stored in preferences; PlayClip scales it by time scale.
        /// </summary>
        public static float volume = 52.5f;

        /// <summary>
        /// As a Harmony prefix, returning false skips the patched method, so that method runs only
        /// while this mod is disabled.
        /// </summary>
        public static bool GTPatch() => !enabled;

        /// <summary>
        /// Raised between OnPreFire and OnPostFire so the spawn postfix can tell a fired bullet
        /// from other spawns.
        /// </summary>
        public static bool explosiveCheck = false;

        public static void OnPreFire(Gun gun)
        {
            // Guns whose name is exactly "gun", ignoring case, are skipped unless omni is set.
            // OnPostFire uses the same test so it clears the flag this one raised.
            if (gun.name.ToLower() != "gun" || omni) explosiveCheck = true;
        }

        public static void OnPostFire(Gun gun)
        {
            if (gun.name.ToLower() != "gun" || omni ) explosiveCheck = false;
        }

        public static GameObject Explosion;
        public static AudioClip[] ExplosionSounds;

        /// <summary>
        /// Copies the embedded resource into memory, loads it as an asset bundle and takes out the
        /// prefab and three clips. DontUnloadUnusedAsset keeps them alive through Unity's
        /// unused-asset sweeps even though no scene object references them.
        /// </summary>
        public void Assets()
        {
            MemoryStream ms;
            using (Stream stream = Assembly.GetManifestResourceStream("ExplosiveBullets.Resources.expl"))
            {
                ms = new MemoryStream((int)stream.Length);
                stream.CopyTo(ms);
            }

            var bundle = AssetBundle.LoadFromMemory(ms.ToArray());

            Explosion = bundle.LoadAsset("Assets/Explosion/ExplosionPrefab.prefab").Cast<GameObject>();
            Explosion.hideFlags = HideFlags.DontUnloadUnusedAsset;
            
            var clip = bundle.LoadAsset("Assets/Explosion/f1-grenade-explosion-001.wav").Cast<AudioClip>();
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var clip2 = bundle.LoadAsset("Assets/Explosion/f1-grenade-explosion-002.wav").Cast<AudioClip>();
            clip2.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var clip3 = bundle.LoadAsset("Assets/Explosion/beancan-grenade-explosion-002.wav").Cast<AudioClip>();
            clip3.hideFlags = HideFlags.DontUnloadUnusedAsset;
            
            ExplosionSounds = new[] { clip, clip2, clip3 };
        }

        public override void OnApplicationQuit()
        {
            SavePrefs();
        }
        
        /// <summary>
        /// Count of explosion sounds still playing, shared by PlayClip and ReleaseSource.
        /// </summary>
        public static int sources = 0;

        public static void PlayClip(Vector3 position)
        {
            // Caps concurrent explosion sounds at 25; the count is released by ReleaseSource once the
            // clip length has elapsed.
            if (sources >= 25) return;
            sources++;
            // The upper bound of the int overload is exclusive, so any of the three clips can be
            // picked.
            int index = UnityEngine.Random.Range(0, ExplosionSounds.Length);
            var clip = ExplosionSounds[index];
            // Moves the sound 40% of the way toward the player's head; an explosion 10 m away
            // plays from 6 m away on the same line.
            position = Vector3.Lerp(position, Player.GetPlayerHead().transform.position, 0.4f);
            var ExplosionObj = new GameObject("Expl");
            ExplosionObj.transform.position = position;
            var source = ExplosionObj.AddComponent<AudioSource>();
            source.spatialBlend = 1f;
            source.outputAudioMixerGroup = Audio.sfxMixer;
            source.clip = clip;
            // Pitch follows time scale, and volume rises as time slows: at time scale 1 it is
            // divided by 1, at 0 by 0.2, which makes it five times louder.
            source.pitch *= Time.timeScale;
            source.volume = volume / Mathf.Lerp(0.2f, 1f, Time.timeScale);
            source.Play();
            // Destroy and ReleaseSource both wait the clip length, so the object disappears when
            // its slot is freed.
            UnityEngine.Object.Destroy(ExplosionObj, source.clip.length);
            MelonCoroutines.Start(ReleaseSource(source.clip.length));
        }
        
        static IEnumerator ReleaseSource(float t)
        {
            yield return new WaitForSeconds(t);
            sources--;
        }

        /// <summary>
        /// Maps an instance ID to the listener attached to that projectile. Keeping the delegate
        /// lets it be removed again, which pooled reuse requires.
        /// </summary>
        public static Dictionary<int, Action<Collider, Vector3, Vector3>> actions = new Dictionary<int, Action<Collider, Vector3, Vector3>>();

        /// <summary>
        /// The closure captures the projectile so OnCollision knows which one hit. If the ID is
        /// already present, the existing listener stays and the new delegate is dropped, so a
        /// projectile never gets two.
        /// </summary>
        public static void MakeExplosive(Projectile projectile)
        {
            Action<Collider, Vector3, Vector3> action = delegate (Collider collider, Vector3 world, Vector3 normal)
            {
                OnCollision(collider, world, normal, projectile);
            };
            var ID = projectile.GetInstanceID();
            if (!actions.ContainsKey(ID))
            {
                actions.Add(ID, action);
                projectile.onCollision.AddListener(action);
            }
            
        }
        /// <summary>
        /// Detonates once per arming: the listener and entry are removed first, so any later
        /// collision of the same object returns early until it is armed again.
        /// </summary>
        public static void OnCollision(Collider collider, Vector3 world, Vector3 normal, Projectile projectile)
        {
            var ID = projectile.GetInstanceID();
            if (actions.ContainsKey(ID))
            {
                projectile.onCollision.RemoveListener(actions[ID]);
                actions.Remove(ID);
            }
            else return;
            

            if (Explosion != null)
            {
                var explosion = GameObject.Instantiate(Explosion, world, UnityEngine.Random.rotation);
                // Prefab scale grows linearly with radius; for example, radius 2 doubles it.
                explosion.transform.localScale *= radius;
                var light = explosion.GetComponent<Light>();
                // The light starts dark, and Flash animates it.
                light.range = 0f;
                light.intensity = 0f;
                var particle = explosion.GetComponent<ParticleSystem>();
                explosion.SetActive(true);

                PlayClip(world);
                MelonCoroutines.Start(Flash(explosion, particle, light, radius));
            }

            // A rigidbody with several colliders appears here several times; the HashSet lets each
            // body be handled once.
            var allcol = Physics.OverlapSphere(world, radius);
            var bodies = new HashSet<Rigidbody>();
            foreach (var col in allcol)
            {
                var rb = col.attachedRigidbody;
                if (rb == null || !bodies.Add(rb)) continue;
                // Skips a body when a layer 13 collider lies between it and the blast. The ray
                // starts 0.1 m back along the bullet's direction so it does not begin inside the
                // surface that was hit.
                if (Physics.Raycast(world + (-projectile._direction * 0.1f), rb.transform.position - world, Vector3.Distance(world, rb.transform.position), 1 << 13)) continue;

                // Force grows with mass up to 300. At mult 1, mass 50 gives (62.5 + 3) × 1.5 =
                // 98.25, and mass 300 or more gives 567. AddExplosionForce then reduces it with
                // distance out to radius.
                var forceM = ((1.25f * Mathf.Clamp(rb.mass, 0f, 300)) + 3f) * mult * 1.5f;
                rb.AddExplosionForce(forceM, world, radius, 0, ForceMode.Impulse);
                
                // Layer 13 bodies are pushed but never damaged.
                if (rb.gameObject.layer == 13) continue;
                if (rb.gameObject.layer == 12 || rb.transform.root.name.ToLower().Contains("crab"))
                {
                    var brain = rb.GetComponentInParent<AIBrain>();
                    if (brain != null && !brain.isDead)
                    {
                        // Damage falls from 4.5 × mult at the centre to 0.2 × mult at radius. With
                        // radius 2 and a body 1 m away, t is 0.5 and damage is 2.35, doubled to
                        // 4.7 for a head. Bodies beyond radius clamp to the minimum.
                        var damage = Mathf.Lerp(4.5f * mult, 0.2f * mult, Vector3.Distance(rb.gameObject.transform.position, world) / radius);
                        if (rb.name.ToLower().Contains("head")) damage *= 2;
                        if (rb.transform.root.name.ToLower().Contains("crab"))
                        {
                            try
                            {
                                // This branch also sends the hit through behaviour and visual
                                // damage, scaled by 1/17.5. Failures there are swallowed, so
                                // DealDamage below still runs.
                                var att = new Attack() { damage = damage / 17.5f };
                                brain.behaviour.OnMuscleHit(new MuscleHit() { attack = att });
                                rb.GetComponentInParent<VisualDamageReceiver>().ReceiveAttack(att);
                            }
                            catch { }
                        }
                        brain.DealDamage(damage);
                    }
                }
                else if (rb.gameObject.GetComponent<Prop_DamageReceiver>() != null)
                {
                    try
                    {
                        Prop_DamageReceiver receiver = rb.gameObject.GetComponent<Prop_DamageReceiver>();
                        // Props use a steeper curve, falling from 10 × mult to 0.2 × mult.
                        var damage = Mathf.Lerp(10f * mult, 0.2f * mult, Vector3.Distance(rb.gameObject.transform.position, world) / radius);
                        receiver.ReceiveAttack(new Attack() { damage = damage });
                    }
                    catch { }
                }
                else if (rb.gameObject.GetComponent<ObjectDestructable>() != null)
                {
                    try
                    {
                        var recv = rb.gameObject.GetComponent<ObjectDestructable>();
                        var damage = Mathf.Lerp(10f * mult, 0.2f * mult, Vector3.Distance(rb.gameObject.transform.position, world) / radius);
                        recv.ReceiveAttack(new Attack() { damage = damage });
                    }
                    catch { }
                }
            }
        }
        
        /// <summary>
        /// Each frame the light rises, then falls. While rising, elapsed gains deltaTime/1.2, and
        /// intensity reaches 6.5 at elapsed ≈ 0.095, about 0.11 s. While falling, elapsed loses
        /// deltaTime/2.5, so intensity eases to 0.7 and range to 0 over about 0.24 s; Lerp's
        /// clamping then holds them there. The object is destroyed once the particle system stops,
        /// pauses or is gone.
        /// </summary>
        static IEnumerator Flash(GameObject obj, ParticleSystem particle, Light light, float radius)
        {
            bool increase = true;
            float elapsed = 0f;
            while (true)
            {
                yield return null;
                if (light != null)
                {
                    //Incrementation
                    if (increase && light.intensity < 6.5f)
                    {
                        elapsed += Time.deltaTime / 1.2f;
                        light.intensity = Mathf.Lerp(4.5f, 6.6f, elapsed / 0.1f);
                        light.range = Mathf.Lerp(radius / 4f, radius, elapsed / 0.1f);
                    }
                    //Decrementation
                    else
                    {
                        increase = false;
                        elapsed -= Time.deltaTime / 2.5f;
                        light.intensity = Mathf.Lerp(0.7f, 6.6f, elapsed / 0.1f);
                        light.range = Mathf.Lerp(0f, radius, elapsed / 0.1f);
                    }
                }
                if (particle == null || (!particle.isPlaying || particle.isPaused))
                {
                    UnityEngine.Object.Destroy(obj);
                    yield break;
                }
            }
        }

        /// <summary>
        /// Keys must match those in Preferences; volume is not saved.
        /// </summary>
        public void SavePrefs()
        {
            MelonPreferences.SetEntryValue("ExplosiveBullets", "Enabled", enabled);
            MelonPreferences.SetEntryValue("ExplosiveBullets", "Explosion Force Multiplier", mult);
            MelonPreferences.SetEntryValue("ExplosiveBullets", "Explosion Radius", radius);
            MelonPreferences.SetEntryValue("ExplosiveBullets", "Omni", omni);
            MelonPreferences.Save();
        }
    }

    public static class Preferences
    {
        public static void CreatePrefs()
        {
            MelonPreferences.CreateCategory("ExplosiveBullets", "Explosive Bullets");
            MelonPreferences.CreateEntry<bool>("ExplosiveBullets", "Enabled", true, "Enabled");
            MelonPreferences.CreateEntry<float>("ExplosiveBullets", "Explosion Radius", 2f, "Explosion Radius");
            MelonPreferences.CreateEntry<float>("ExplosiveBullets", "Explosion Force Multiplier", 1f, "Explosion Force Multiplier");
            // Keys here must match the strings used in GetValues and SavePrefs exactly.
            MelonPreferences.CreateEntry<bool>("ExplosiveBullets", "Omni", false, "Omniprojectors also fire explosive bullets");
            MelonPreferences.Save();
        }

        public static void GetValues()
        {
            // Reads the values back into the shared statics; it is called once at start, after
            // CreatePrefs.
            ExplosiveBullets.enabled = MelonPreferences.GetEntryValue<bool>("ExplosiveBullets", "Enabled");
            ExplosiveBullets.mult = MelonPreferences.GetEntryValue<float>("ExplosiveBullets", "Explosion Force Multiplier");
            ExplosiveBullets.radius = MelonPreferences.GetEntryValue<float>("ExplosiveBullets", "Explosion Radius");
            ExplosiveBullets.omni = MelonPreferences.GetEntryValue<bool>("ExplosiveBullets", "Omni");
        }
    }
}
