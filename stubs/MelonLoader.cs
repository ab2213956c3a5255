// Stand-in for the MelonLoader mod loader, which runs inside the game: finds a mod by its MelonInfo,
// patches and starts it, keeps its preferences in UserData/MelonPreferences.cfg and runs its coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType;
        public string Name;
        /// <summary>
        /// Version, author and download link are dropped here, while MelonLoader's attribute keeps
        /// them as properties.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
        }
    }

    public abstract class MelonMod
    {
        public Assembly Assembly { get; internal set; }
        public Harmony HarmonyInstance { get; internal set; }
        public virtual void OnApplicationStart() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonHandler
    {
        /// <summary>Does the loader's part: creates the mod named by the assembly's MelonInfo, patches and starts it.</summary>
        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Assembly = assembly;
            mod.HarmonyInstance = new Harmony(info.Name);
            mod.HarmonyInstance.PatchAll(assembly);
            mod.OnApplicationStart();
            return mod;
        }
    }

    public static class MelonUtils
    {
        public static HarmonyMethod ToNewHarmonyMethod(MethodInfo method) => new HarmonyMethod(method);
    }

    public static class MelonCoroutines
    {
        public static void Start(IEnumerator routine) => UnityEngine.Time.Start(routine);
    }

    /// <summary>
    /// MelonLoader keeps this file as TOML. This stub reads and writes bare "key = value" lines
    /// under [category] headers, with no quoting, and reads the file only once.
    /// </summary>
    public static class MelonPreferences
    {
        static readonly string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");
        static readonly Dictionary<string, Dictionary<string, object>> categories = new();
        static Dictionary<string, string> saved;

        public static void CreateCategory(string identifier, string displayName) => categories.TryAdd(identifier, new());

        /// <summary>The entry takes its saved value where the file holds one, else its default.</summary>
        public static void CreateEntry<T>(string category, string identifier, T defaultValue, string displayName)
        {
            if (saved == null)
            {
                saved = new();
                string section = null;
                foreach (var line in File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0])
                    if (line.StartsWith("[")) section = line.Trim('[', ']');
                    else if (line.Split(" = ", 2) is [var key, var value]) saved[section + "\n" + key] = value;
            }
            categories[category][identifier] = saved.TryGetValue(category + "\n" + identifier, out var text)
                ? Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        }

        public static T GetEntryValue<T>(string category, string identifier) => (T)categories[category][identifier];
        public static void SetEntryValue<T>(string category, string identifier, T value) => categories[category][identifier] = value;

        public static void Save()
        {
            Directory.CreateDirectory("UserData");
            File.WriteAllLines(FilePath, categories.SelectMany(c =>
                c.Value.Select(e => $"{e.Key} = {Convert.ToString(e.Value, CultureInfo.InvariantCulture)}").Prepend($"[{c.Key}]")));
        }
    }
}
