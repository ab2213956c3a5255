// The start: does the host's part. Loads the mod, takes menu choices from the arguments, fires one
// shot at a small scene and prints what came of it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using MelonLoader;
using ModThatIsNotMod.BoneMenu;
using StressLevelZero.AI;
using StressLevelZero.Combat;
using StressLevelZero.Pool;
using StressLevelZero.Props;
using StressLevelZero.Props.Weapons;
using UnityEngine;

var mod = MelonHandler.Load(typeof(ExplosiveBullets.ExplosiveBullets).Assembly);
// Single throws unless the loaded mod registered exactly one category with this name.
var menu = MenuManager.categories.Single(c => c.displayText == "Explosive Bullets");
var gunName = "Pistol";
foreach (var arg in args)
{
    // An argument with '=' sets the element named before it: as a bool when the text parses as
    // one, else as an invariant-culture float, e.g. "Explosion Radius=5". Any other argument names
    // the gun.
    var choice = arg.Split('=', 2);
    if (choice.Length == 1) gunName = arg;
    else menu.elements.Single(e => e.displayText == choice[0])
        .SetValue(bool.TryParse(choice[1], out var on) ? on : float.Parse(choice[1], CultureInfo.InvariantCulture));
}
foreach (var e in menu.elements) Console.WriteLine($"{e.displayText}: {e.value}");

// Each body gets a Rigidbody and a Collider at (x, 0, z); the NPCs below use layer 12.
GameObject Body(string name, float x, float z, int layer = 0)
{
    var body = new GameObject(name) { layer = layer };
    body.transform.position = new Vector3(x, 0, z);
    body.AddComponent<Rigidbody>();
    body.AddComponent<Collider>();
    return body;
}
// The gun stands at the origin facing +z; the shot hits the prop's face 4.8 m ahead.
var gun = new GameObject(gunName).AddComponent<Gun>();
var hit = new Vector3(0, 0, 4.8f);
var prop = Body("Prop", 0, 5);
prop.AddComponent<Prop_DamageReceiver>();
Body("Crate", -1, 5).AddComponent<ObjectDestructable>();
Body("NPC", 1, 5, 12).AddComponent<AIBrain>();
// The wall on layer 13 stands at z 5.9, between the hit at 4.8 and the NPC at 6.6, right on the
// line the stub raycast tests.
var wall = new GameObject("Wall") { layer = 13 };
wall.transform.position = new Vector3(0, 0, 5.9f);
wall.AddComponent<Collider>();
Body("NPC behind the wall", 0, 6.6f, 12).AddComponent<AIBrain>();

gun.Fire();
// Stands in for the physics hit: calls the new projectile's collision listeners directly, with the
// prop's collider, the hit point and a normal facing back to the gun.
ProjectilePool._instance.lastSpawn.onCollision.Invoke(prop.GetComponent<Collider>(), hit, -Vector3.forward);
var sounds = UnityEngine.Object.FindObjectsOfType<AudioSource>().Count(a => a.isPlaying);
float flash = 0;
// 120 frames of 1/60 s make 2 s of game time. The brightest light is recorded each frame, since
// lights can disappear before the loop ends.
for (var frame = 0; frame < 120; frame++)
{
    Time.Frame(1 / 60f);
    foreach (var light in UnityEngine.Object.FindObjectsOfType<Light>()) flash = Math.Max(flash, light.intensity);
}

foreach (var brain in UnityEngine.Object.FindObjectsOfType<AIBrain>()) Console.WriteLine($"{brain.name}: health {brain.health:0.00}");
foreach (var body in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
    Console.WriteLine($"{body.name}: damage {body.GetComponent<DamageReceiver>()?.damage ?? 0:0.00}, speed {body.velocity.magnitude:0.00} m/s");
Console.WriteLine($"flash: highest light intensity {flash:0.00}, explosion gone: {UnityEngine.Object.FindObjectsOfType<Light>().Length == 0}");
Console.WriteLine($"explosion sounds played: {sounds}");
mod.OnApplicationQuit();
Console.WriteLine($"preferences saved to {Path.GetFullPath("UserData/MelonPreferences.cfg")}");
