using System.IO;
using System.Linq;
using HarmonyLib;
using MelonLoader;
using ModThatIsNotMod.BoneMenu;
using StressLevelZero.Pool;
using UnityEngine;
using Xunit;
using Mod = ExplosiveBullets.ExplosiveBullets;

public class Tests
{
    const string Prefs = "UserData/MelonPreferences.cfg";
    static readonly MelonMod mod = Start();

    static MelonMod Start()
    {
        if (File.Exists(Prefs)) File.Delete(Prefs);
        return MelonHandler.Load(typeof(Mod).Assembly);
    }

    static MenuCategory Menu => MenuManager.categories.Single(c => c.displayText == "Explosive Bullets");

    [Fact]
    public void LoadPatchesStartsAndLoadsAssets()
    {
        Assert.IsType<Mod>(mod);
        var spawn = typeof(PoolSpawner).GetMethod("SpawnProjectile");
        Assert.Contains(Harmony.GetPatchInfo(spawn).Postfixes, p => p.PatchMethod.DeclaringType == typeof(Mod.ProjectilePatch));
        Assert.Equal(new[] { "Enabled", "Explosion Force Multiplier", "Explosion Radius", "Omnis Fire Explosive Bullets" }, Menu.elements.Select(e => e.displayText));
        Assert.Equal(new object[] { Mod.enabled, Mod.mult, Mod.radius, Mod.omni }, Menu.elements.Select(e => e.value));
        Assert.True(File.Exists(Prefs));
        Assert.NotNull(Mod.Explosion.GetComponent<Light>());
        Assert.NotNull(Mod.Explosion.GetComponent<ParticleSystem>());
        Assert.Equal(3, Mod.ExplosionSounds.Count(c => c != null && c.length > 0));
    }
}
