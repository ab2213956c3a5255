/*
 * Runs the mod inside the stub host and checks what it does. A static constructor deletes saved
 * preferences and loads the mod once, so every test shares that mod, the BoneMenu and one scene.
 * Tests change settings only through the menu elements. They shoot by creating a Gun and calling
 * Fire, so the fire hooks run around the pooled spawn, and fake an impact by invoking the
 * projectile's collision listeners. An explosion shows up as a rise in the count of active Light
 * objects. Since state carries over, each test first sets the menu values it relies on, and the
 * two blast scenes sit near x 100 and x -100.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using MelonLoader;
using ModThatIsNotMod;
using ModThatIsNotMod.BoneMenu;
using StressLevelZero.AI;
using StressLevelZero.Combat;
using StressLevelZero.Pool;
using StressLevelZero.Props;
using StressLevelZero.Props.Weapons;
using UnityEngine;
using Xunit;
using Mod = ExplosiveBullets.ExplosiveBullets;

namespace GunTweaker
{
    /// <summary>
    /// A same-named class in another namespace. made counts only the calls whose body ran, and
    /// NoInlining keeps the method a real call that Harmony can patch.
    /// </summary>
    public static class ExplosiveBullets
    {
        public static int made;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void MakeExplosive() => made++;
    }
}

public class Tests
{
    const string Prefs = "UserData/MelonPreferences.cfg";
    static readonly MelonMod mod;

    /// <summary>
    /// Deleting the file first means no earlier run's saved values are read back; being static, the
    /// load happens once for all tests.
    /// </summary>
    static Tests()
    {
        if (File.Exists(Prefs)) File.Delete(Prefs);
        mod = MelonHandler.Load(typeof(Mod).Assembly);
    }

    static MenuCategory Menu => MenuManager.categories.Single(c => c.displayText == "Explosive Bullets");
    /// <summary>
    /// Goes through SetValue so that the element's float clamping and the mod's callback both run;
    /// Single throws for an unknown name.
    /// </summary>
    static void Set(string element, object value) => Menu.elements.Single(e => e.displayText == element).SetValue(value);
    static void Run(float seconds)
    {
        // Steps whole 1/60 s frames while the summed time is below seconds, so Run(3) is about 180
        // frames.
        for (float t = 0; t < seconds; t += 1 / 60f) Time.Frame(1 / 60f);
    }

    // A gun at the origin facing +z fires once; the projectile it spawned.
    static Projectile Shoot(string gun)
    {
        new GameObject(gun).AddComponent<Gun>().Fire();
        return ProjectilePool._instance.lastSpawn;
    }

    static int Flashes() => Object.FindObjectsOfType<Light>().Length;
    /// <summary>
    /// True when the impact added at least one active Light.
    /// </summary>
    static bool Explodes(Projectile projectile)
    {
        var before = Flashes();
        projectile.onCollision.Invoke(null, Vector3.zero, Vector3.zero);
        return Flashes() > before;
    }

    /// <summary>
    /// Unlike the example's Body, this one places bodies in the x-y plane and defaults to layer 12.
    /// </summary>
    static GameObject Body(string name, float x, float y, int layer = 12)
    {
        var body = new GameObject(name) { layer = layer };
        body.transform.position = new Vector3(x, y, 0);
        body.AddComponent<Rigidbody>();
        body.AddComponent<Collider>();
        return body;
    }

    [Fact]
    public void LoadPatchesStartsAndLoadsAssets()
    {
        var spawn = typeof(PoolSpawner).GetMethod("SpawnProjectile");
        Assert.Contains(Harmony.GetPatchInfo(spawn).Postfixes, p => p.PatchMethod.DeclaringType == typeof(Mod.ProjectilePatch));
        Assert.Equal(new[] { "Enabled", "Explosion Force Multiplier", "Explosion Radius", "Omnis Fire Explosive Bullets" }, Menu.elements.Select(e => e.displayText));
        Assert.Equal(new object[] { Mod.enabled, Mod.mult, Mod.radius, Mod.omni }, Menu.elements.Select(e => e.value));
        Assert.True(File.Exists(Prefs));
        Assert.NotNull(Mod.Explosion.GetComponent<Light>());
        Assert.NotNull(Mod.Explosion.GetComponent<ParticleSystem>());
        Assert.Equal(3, Mod.ExplosionSounds.Count(c => c.length > 0));
    }

    [Fact]
    public void MenuElementsChangeTheModsValues()
    {
        Set("Enabled", false);
        Set("Explosion Force Multiplier", 3f);
        Set("Explosion Radius", 5f);
        Set("Omnis Fire Explosive Bullets", true);
        Assert.Equal((false, 3f, 5f, true), (Mod.enabled, Mod.mult, Mod.radius, Mod.omni));
    }

    [Fact]
    public void ShotsArmTheirProjectileOnceWhileEnabled()
    {
        Set("Enabled", true);
        Set("Omnis Fire Explosive Bullets", false);
        // With omni off, only the shot from the gun named Pistol explodes.
        Assert.True(Explodes(Shoot("Pistol")));
        Assert.False(Explodes(Shoot("Gun")));
        // Deactivating returns this projectile to the pool, so the next shot reuses it, and the
        // Gun shot must not inherit the pistol's arming.
        Shoot("Pistol").gameObject.SetActive(false);
        Assert.False(Explodes(Shoot("Gun")));
        Set("Omnis Fire Explosive Bullets", true);
        Assert.True(Explodes(Shoot("Gun")));
        // Spawning without Fire skips both fire hooks, so this projectile must stay unarmed even
        // though the weapon name is Pistol.
        PoolSpawner.SpawnProjectile(Vector3.zero, Quaternion.identity, null, "Pistol", null);
        Assert.False(Explodes(ProjectilePool._instance.lastSpawn));
        Set("Enabled", false);
        Assert.False(Explodes(Shoot("Pistol")));
        Set("Enabled", true);
        var twice = Shoot("Pistol");
        // Arming twice must still explode once: the second invoke adds no light.
        Mod.MakeExplosive(twice);
        Assert.True(Explodes(twice));
        Assert.False(Explodes(twice));
    }

    [Fact]
    public void ExplosionPushesAndDamagesWhatItReaches()
    {
        Set("Enabled", true);
        Set("Explosion Force Multiplier", 2f);
        Set("Explosion Radius", 4f);
        // Hit at (100, 0, 0) with radius 4: Near is 0.4 m off in x, NpcHead 0.4 m up, Leg 0.4 m
        // the other way under Crab's brain, Prop sits at the hit and Crate 2 m below. Bottle is
        // 1.5 m off on layer 13, and Hidden is 3 m up behind the wall at 1.5.
        var near = Body("Near", 100.4f, 0).AddComponent<AIBrain>();
        var head = Body("NpcHead", 100, 0.4f).AddComponent<AIBrain>();
        var dead = Body("Dead", 101, 0).AddComponent<AIBrain>();
        dead.health = 0;
        var crab = new GameObject("Crab");
        var crabBrain = crab.AddComponent<AIBrain>();
        var visual = crab.AddComponent<VisualDamageReceiver>();
        Body("Leg", 99.6f, 0, 0).transform.parent = crab.transform;
        var prop = Body("Prop", 100, 0, 0).AddComponent<Prop_DamageReceiver>();
        var crate = Body("Crate", 100, -2, 0).AddComponent<ObjectDestructable>();
        var bottle = Body("Bottle", 98.5f, 0, 13);
        bottle.transform.localScale = Vector3.one * 0.1f;
        var pushedProp = bottle.AddComponent<Prop_DamageReceiver>();
        var wall = new GameObject("Wall") { layer = 13 };
        wall.transform.position = new Vector3(100, 1.5f, 0);
        wall.AddComponent<Collider>();
        var hidden = Body("Hidden", 100, 3).AddComponent<AIBrain>();

        Shoot("Pistol").onCollision.Invoke(null, new Vector3(100, 0, 0), Vector3.zero);
        // Loss(0.4) = Lerp(9, 0.4, 0.1) = 8.14, so Near should end at 1.86 health.
        float Loss(float distance) => Mathf.Lerp(9, 0.4f, distance / 4);
        Assert.Equal(10 - Loss(0.4f), near.health, 4);
        // 0.9 is the stub's falloff 1 - 0.4/4 at mass 1, so the expected speed is 4.25 * 3 * 0.9 =
        // 11.475 m/s.
        Assert.Equal(4.25f * 3 * 0.9f, near.GetComponent<Rigidbody>().velocity.x, 4);
        // The head takes double loss, 16.28, leaving -6.28.
        Assert.Equal(10 - 2 * Loss(0.4f), head.health, 4);
        // A brain already at zero must not be hurt further.
        Assert.Equal(0, dead.health);
        Assert.Equal(10 - Loss(0.4f), crabBrain.health, 4);
        // 8.14 / 17.5 is about 0.465, expected on both the behaviour and the visual receiver.
        Assert.Equal(Loss(0.4f) / 17.5f, crabBrain.behaviour.damage, 4);
        Assert.Equal(Loss(0.4f) / 17.5f, visual.damage, 4);
        Assert.Equal(20, prop.damage, 4);
        // The crate is 2 m away, half the radius: Lerp(20, 0.4, 0.5) = 10.2.
        Assert.Equal(Mathf.Lerp(20, 0.4f, 0.5f), crate.damage, 4);
        Assert.True(bottle.GetComponent<Rigidbody>().velocity.magnitude > 0);
        // The small bottle on the wall's layer is pushed but takes no damage.
        Assert.Equal(0, pushedProp.damage);
        // The wall sits at y 1.5 on the line from the hit to Hidden, and its unit scale gives it a
        // 0.5 m stub raycast radius.
        Assert.Equal(10, hidden.health);
    }

    [Fact]
    public void FlashFadesOutAndSoundsAreCapped()
    {
        Set("Enabled", true);
        Set("Explosion Radius", 3f);
        // Three seconds pass first, so the Single lookups below must find only this shot's Light
        // and AudioSource.
        Run(3);
        var head = Player.GetPlayerHead().transform.position = new Vector3(-100, 10, 0);
        var hit = new Vector3(-100, 0, 0);
        // Time scale is halved for the impact, and the sound's pitch is expected to follow it at
        // 0.5.
        Time.timeScale = 0.5f;
        Shoot("Pistol").onCollision.Invoke(null, hit, Vector3.zero);
        Time.timeScale = 1;
        var flash = Object.FindObjectsOfType<Light>().Single();
        Assert.Equal(Vector3.one * 3, flash.transform.localScale);
        var sound = Object.FindObjectsOfType<AudioSource>().Single();
        Assert.Equal(52.5f / 0.6f, sound.volume, 4);
        Assert.Equal(0.5f, sound.pitch);
        // Lerp(hit, head, 0.4) is (-100, 4, 0), 40% of the way from the hit to the head 10 m
        // above.
        Assert.Equal(Vector3.Lerp(hit, head, 0.4f), sound.transform.position);

        float peak = 0;
        // 54 frames make 0.9 s: by then the light must have peaked above 6.5 and be dimming but
        // still present, and 0.2 s later it must be gone.
        for (var frame = 0; frame < 54; frame++, Time.Frame(1 / 60f)) peak = System.Math.Max(peak, flash.intensity);
        Assert.True(peak > 6.5f && flash.intensity < peak);
        Assert.Equal(1, Flashes());
        Run(0.2f);
        Assert.Equal(0, Flashes());

        Run(3);
        // Twenty-six shots at one spot must leave 25 AudioSources; after 2.3 s more, a new shot's
        // source must be the only one.
        for (var shot = 0; shot < 26; shot++) Shoot("Pistol").onCollision.Invoke(null, hit, Vector3.zero);
        Assert.Equal(25, Object.FindObjectsOfType<AudioSource>().Length);
        Run(2.3f);
        Shoot("Pistol").onCollision.Invoke(null, hit, Vector3.zero);
        Assert.Single(Object.FindObjectsOfType<AudioSource>());
    }

    [Fact]
    public void QuitSavesTheMenuValues()
    {
        Set("Enabled", false);
        Set("Explosion Force Multiplier", 1.5f);
        Set("Explosion Radius", 2.5f);
        Set("Omnis Fire Explosive Bullets", true);
        mod.OnApplicationQuit();
        // Except returns the expected lines missing from the file, so all four must be there. The
        // Omnis element is saved under the key Omni.
        Assert.Empty(new[] { "Enabled = False", "Explosion Force Multiplier = 1.5", "Explosion Radius = 2.5", "Omni = True" }.Except(File.ReadAllLines(Prefs)));
    }

    [Fact]
    public void GunTweakerIsSkippedWhileEnabled()
    {
        Set("Enabled", true);
        // While the mod is enabled the GunTweaker body must not run; once disabled it runs,
        // raising made to 1.
        GunTweaker.ExplosiveBullets.MakeExplosive();
        Assert.Equal(0, GunTweaker.ExplosiveBullets.made);
        Set("Enabled", false);
        GunTweaker.ExplosiveBullets.MakeExplosive();
        Assert.Equal(1, GunTweaker.ExplosiveBullets.made);
    }
}
