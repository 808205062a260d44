// A stand-in for the game's mod loading, settings, settings window and translation: only the
// members the mod calls, and the host's start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public class ModContentPack { public readonly string RootDir; public ModContentPack(string rootDir) => RootDir = rootDir; }

    public abstract class ModSettings { public virtual void ExposeData() { } }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }
        public Mod(ModContentPack content) => Content = content;

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                if (File.Exists(SettingsFile)) Scribe_Values.Expose(modSettings, XElement.Load(SettingsFile), false);
            }
            return (T)modSettings;
        }

        private string SettingsFile => Path.Combine(Host.ConfigFolder, $"Mod_{Path.GetFileName(Content.RootDir)}_{modSettings.GetType().Name}.xml");
        public virtual void WriteSettings()
        {
            Directory.CreateDirectory(Host.ConfigFolder);
            Scribe_Values.Expose(modSettings, new XElement("SettingsBlock"), true).Save(SettingsFile);
        }
        public virtual void DoSettingsWindowContents(Rect inRect) { }
        public virtual string SettingsCategory() => "";
    }

    public static class Scribe_Values
    {
        private static XElement node;
        private static bool saving;

        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            // Saving always writes the value here, while the game's Look skips a value equal to
            // its default unless forceSave is set.
            if (saving) node.Add(new XElement(label, value));
            else value = node.Element(label) is XElement e ? (T)Convert.ChangeType(e.Value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        }

        internal static XElement Expose(ModSettings settings, XElement root, bool save)
        {
            (node, saving) = (root, save);
            settings.ExposeData();
            return root;
        }
    }

    public static class LoadedModManager
    {
        internal static readonly List<Mod> mods = new List<Mod>();
        public static T GetMod<T>() where T : Mod => mods.OfType<T>().First();
    }

    // No GUI: each row is written to standard output. Drags and Clicks are the user's slider moves
    // and button clicks, set beforehand by the driving code.
    public class Listing_Standard
    {
        public static readonly Queue<float> Drags = new Queue<float>();
        public static readonly HashSet<string> Clicks = new HashSet<string>();
        public void Begin(Rect rect) { }
        public void GapLine() { }
        public void End() { }
        public void Label(string label) => Console.WriteLine(label);

        public float Slider(float value, float min, float max)
        {
            if (Drags.Count > 0) value = Mathf.Clamp(Drags.Dequeue(), min, max);
            Console.WriteLine($"  [slider {min}..{max}: {value}]");
            return value;
        }

        public bool ButtonText(string label)
        {
            bool pressed = Clicks.Remove(label);
            Console.WriteLine($"  [button {label}{(pressed ? ": pressed" : "")}]");
            return pressed;
        }
    }

    public static class Translator
    {
        internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();
        public static string Translate(this string key) => keyed.TryGetValue(key, out var text) ? text : key;
    }

    // The host's start, in the game's order: mods constructed, defs loaded, static constructors run.
    public static class Host
    {
        public static string ConfigFolder;

        public static void Start(string modFolder, string configFolder, Assembly modAssembly)
        {
            ConfigFolder = configFolder;
            modFolder = Path.GetFullPath(modFolder).TrimEnd(Path.DirectorySeparatorChar);
            foreach (var type in modAssembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Mod))))
                LoadedModManager.mods.Add((Mod)Activator.CreateInstance(type, new ModContentPack(modFolder)));
            DefLoader.assemblies = new[] { typeof(Def).Assembly, modAssembly };
            DefLoader.Load(XmlFiles(modFolder, "Defs").Select(XDocument.Load).Prepend(XDocument.Load(typeof(Host).Assembly.GetManifestResourceStream("Core.xml"))));
            foreach (var e in XmlFiles(modFolder, "Languages/English/Keyed").SelectMany(f => XDocument.Load(f).Root.Elements()))
                Translator.keyed[e.Name.LocalName] = e.Value;
            foreach (var type in modAssembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        private static string[] XmlFiles(string modFolder, string folder) => Directory.GetFiles(Path.Combine(modFolder, folder), "*.xml", SearchOption.AllDirectories);
    }
}
