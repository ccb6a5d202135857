// Stand-in for the game's loading layer (Verse): defs read from the mods' Defs/*.xml, Keyed strings,
// textures from Textures/, Mod classes, [StaticConstructorOnStartup] and LongEventHandler.
// StandIn records what the game would show (draws, GUI, sounds, messages, flecks, log).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using UnityEngine;

namespace Verse
{
    /// <summary>What the stand-in host records instead of showing it.</summary>
    public static class StandIn
    {
        public class DrawCall
        {
            public Mesh mesh;
            public Matrix4x4 matrix;
            public Material material;
            public MaterialPropertyBlock properties;
            public override string ToString() => $"DrawMesh {material} {matrix}";
        }

        public static readonly List<DrawCall> Draws = new List<DrawCall>();
        public static readonly List<string> Gui = new List<string>();
        public static readonly List<string> Sounds = new List<string>();
        public static readonly List<string> Messages = new List<string>();
        public static readonly List<string> Flecks = new List<string>();
        public static readonly List<string> Effects = new List<string>();
        public static readonly List<string> LogLines = new List<string>();

        /// <summary>Player input for the next GUI pass: buttons pressed, checkboxes toggled and sliders set, by label.</summary>
        public static readonly HashSet<string> PressButtons = new HashSet<string>();
        public static readonly HashSet<string> ToggleCheckboxes = new HashSet<string>();
        public static readonly Dictionary<string, float> SetSliders = new Dictionary<string, float>();
        public static Vector3 MouseMapPosition;

        public static void ClearRecords()
        {
            Draws.Clear(); Gui.Clear(); Sounds.Clear(); Messages.Clear(); Flecks.Clear(); Effects.Clear(); LogLines.Clear();
        }
    }

    public static class Log
    {
        public static void Message(string text) => StandIn.LogLines.Add("[message] " + text);
        public static void Warning(string text) => StandIn.LogLines.Add("[warning] " + text);
        public static void Error(string text) => StandIn.LogLines.Add("[error] " + text);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    public static class LongEventHandler
    {
        static readonly List<Action> queued = new List<Action>();
        public static void ExecuteWhenFinished(Action action) => queued.Add(action);

        internal static void ExecuteQueued()
        {
            var actions = queued.ToList();
            queued.Clear();
            foreach (var a in actions) a();
        }
    }

    public class ModContentPack
    {
        public string RootDir { get; }
        public Assembly assembly;
        public ModContentPack(string rootDir) { RootDir = rootDir; }
    }

    public abstract class Mod
    {
        public ModContentPack Content { get; }
        protected Mod(ModContentPack content) { Content = content; }
    }

    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        static readonly List<T> defs = new List<T>();
        public static IEnumerable<T> AllDefs => defs;
        public static void Add(T def) { defs.RemoveAll(d => d.defName == def.defName); defs.Add(def); }

        public static T GetNamedSilentFail(string defName) => defs.FirstOrDefault(d => d.defName == defName);

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null && errorOnFail) Log.Error($"Failed to find {typeof(T).Name} named {defName}.");
            return def;
        }
    }

    /// <summary>The game's text as a string; converts to and from string.</summary>
    public struct TaggedString
    {
        readonly string text;
        public TaggedString(string text) { this.text = text; }
        public static implicit operator string(TaggedString s) => s.text;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public override string ToString() => text;
    }

    public struct NamedArgument
    {
        public object arg;
        public static implicit operator NamedArgument(string s) => new NamedArgument { arg = s };
        public static implicit operator NamedArgument(int i) => new NamedArgument { arg = i };
        public static implicit operator NamedArgument(float f) => new NamedArgument { arg = f };
    }

    public static class Translator
    {
        internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        public static bool CanTranslate(this string key) => keyed.ContainsKey(key);

        /// <summary>A missing key comes back as the key itself, as the game shows it.</summary>
        public static TaggedString Translate(this string key, params NamedArgument[] args)
        {
            if (!keyed.TryGetValue(key, out string text)) return key;
            for (int i = 0; i < args.Length; i++)
                text = text.Replace("{" + i + "}", Convert.ToString(args[i].arg, CultureInfo.InvariantCulture));
            return text;
        }
    }

    public static class ContentFinder<T> where T : class
    {
        static readonly Dictionary<string, T> cache = new Dictionary<string, T>();

        /// <summary>Finds Textures/{path}.png in the loaded mods; null (and an error when asked) if none has it.</summary>
        public static T Get(string itemPath, bool reportFailure = true)
        {
            if (cache.TryGetValue(itemPath, out T found)) return found;
            foreach (string root in PlayDataLoader.ContentRoots)
            {
                string file = Path.Combine(root, "Textures", itemPath + ".png");
                // Only Texture2D is ever found here, and only the PNG's size is read, never its
                // pixels. Any other T comes back null with an error, though the game's
                // ContentFinder also serves other asset types such as AudioClip.
                if (File.Exists(file) && typeof(T) == typeof(Texture2D))
                {
                    byte[] head = File.ReadAllBytes(file);
                    // The PNG header's IHDR chunk holds width and height as big-endian ints at 16 and 20.
                    int w = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
                    int h = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
                    var tex = new Texture2D(w, h) { name = itemPath };
                    cache[itemPath] = tex as T;
                    return tex as T;
                }
            }
            if (reportFailure) Log.Error($"Could not load {typeof(T).Name} at {itemPath}");
            return null;
        }
    }

    /// <summary>Loads the core data and the mod folders as the game does at startup.</summary>
    public static class PlayDataLoader
    {
        internal static readonly List<string> ContentRoots = new List<string>();
        public static readonly List<Mod> Mods = new List<Mod>();
        static readonly List<Assembly> assemblies = new List<Assembly> { typeof(Def).Assembly };
        static readonly List<(object owner, FieldInfo field, string defName)> crossRefs = new List<(object, FieldInfo, string)>();

        public static IEnumerable<Assembly> Assemblies => assemblies;

        public static void LoadAllPlayData(string coreFolder, params string[] modFolders)
        {
            ContentRoots.Add(coreFolder);
            ContentRoots.AddRange(modFolders);
            var packs = new List<ModContentPack>();
            foreach (string folder in modFolders)
            {
                var pack = new ModContentPack(folder);
                string dll = Path.Combine(folder, "Assemblies");
                if (Directory.Exists(dll))
                    foreach (string file in Directory.GetFiles(dll, "*.dll"))
                    {
                        if (Path.GetFileName(file).StartsWith("0Harmony")) continue;
                        // A host that already holds the assembly (a program built with it) keeps that copy.
                        var an = AssemblyName.GetAssemblyName(file);
                        var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == an.Name)
                            ?? Assembly.LoadFrom(file);
                        if (!assemblies.Contains(asm)) assemblies.Add(asm);
                        // Each DLL overwrites pack.assembly, so with several DLLs only the last
                        // one's Mod subclasses are constructed. The game's ModContentPack keeps
                        // all of its assemblies.
                        pack.assembly = asm;
                    }
                packs.Add(pack);
            }

            foreach (string root in ContentRoots)
            {
                LoadDefs(Path.Combine(root, "Defs"));
                string keyedDir = Path.Combine(root, "Languages", "English", "Keyed");
                if (Directory.Exists(keyedDir))
                    foreach (string file in Directory.GetFiles(keyedDir, "*.xml", SearchOption.AllDirectories))
                    {
                        var doc = new XmlDocument();
                        doc.Load(file);
                        foreach (XmlNode n in doc.DocumentElement.ChildNodes)
                            if (n is XmlElement e) Translator.keyed[e.Name] = e.InnerText;
                    }
            }
            ResolveCrossRefs();
            // Here Mod subclasses are constructed after defs and DefOf fields are filled. The game
            // creates Mod classes before it reads any def XML.
            foreach (var t in AllTypes().Where(t => t.GetCustomAttributes(typeof(DefOf), false).Length > 0))
                BindDefOf(t);

            // The game constructs each mod's Mod subclass, then runs the static constructors.
            foreach (var pack in packs)
                if (pack.assembly != null)
                    foreach (var t in pack.assembly.GetTypes().Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
                        Mods.Add((Mod)Activator.CreateInstance(t, pack));
            foreach (var t in AllTypes().Where(t => t.GetCustomAttributes(typeof(StaticConstructorOnStartup), false).Length > 0))
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            LongEventHandler.ExecuteQueued();
        }

        public static IEnumerable<Type> AllTypes() => assemblies.SelectMany(a => a.GetTypes());

        static Type FindType(string name) =>
            AllTypes().FirstOrDefault(t => t.Name == name || t.FullName == name);

        static void LoadDefs(string dir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (string file in Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories))
            {
                var doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlNode n in doc.DocumentElement.ChildNodes)
                {
                    if (!(n is XmlElement e)) continue;
                    // The Abstract, Name and ParentName attributes are not read, so nothing is
                    // inherited and abstract defs load as ordinary defs. The game merges parent
                    // nodes first, and it also applies the Patches folders, which this stub
                    // ignores.
                    Type type = FindType(e.GetAttribute("Class") is string c && c.Length > 0 ? c : e.Name);
                    if (type == null) { Log.Error("No def type " + e.Name); continue; }
                    var def = (Def)ReadObject(type, e);
                    typeof(DefDatabase<>).MakeGenericType(DefBaseType(type)).GetMethod("Add").Invoke(null, new object[] { def });
                }
            }
        }

        static Type DefBaseType(Type t)
        {
            while (t.BaseType != typeof(Def)) t = t.BaseType;
            return t;
        }

        static object ReadObject(Type type, XmlElement e)
        {
            string cls = e.GetAttribute("Class");
            if (cls.Length > 0) type = FindType(cls) ?? type;
            object obj = Activator.CreateInstance(type);
            foreach (XmlNode n in e.ChildNodes)
            {
                if (!(n is XmlElement child)) continue;
                FieldInfo f = type.GetField(child.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f == null) { Log.Error($"{type.Name} has no field {child.Name}"); continue; }
                if (typeof(Def).IsAssignableFrom(f.FieldType))
                    crossRefs.Add((obj, f, child.InnerText.Trim()));
                else
                    f.SetValue(obj, ReadValue(f.FieldType, child, obj, f));
            }
            return obj;
        }

        static object ReadValue(Type t, XmlElement e, object owner, FieldInfo field)
        {
            if (t == typeof(List<StatModifier>))
                return e.ChildNodes.OfType<XmlElement>().Select(s =>
                {
                    var mod = new StatModifier { value = ParseValue<float>(s.InnerText) };
                    crossRefs.Add((mod, typeof(StatModifier).GetField("stat"), s.Name));
                    return mod;
                }).ToList();
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type item = t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(t);
                foreach (XmlElement li in e.ChildNodes.OfType<XmlElement>())
                {
                    if (typeof(Def).IsAssignableFrom(item))
                    {
                        list.Add(null);
                        crossRefs.Add((list, null, list.Count - 1 + ":" + li.InnerText.Trim()));
                    }
                    else list.Add(ReadValue(item, li, null, null));
                }
                return list;
            }
            if (t == typeof(Type)) return FindType(e.InnerText.Trim());
            if (t.IsClass && t != typeof(string)) return ReadObject(t, e);
            return ParseValue(t, e.InnerText.Trim());
        }

        static T ParseValue<T>(string s) => (T)ParseValue(typeof(T), s);

        public static object ParseValue(Type t, string s)
        {
            var inv = CultureInfo.InvariantCulture;
            if (t == typeof(string)) return s;
            if (t == typeof(int)) return int.Parse(s, inv);
            if (t == typeof(float)) return float.Parse(s, inv);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s);
            if (t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(IntVec3))
            {
                float[] v = s.Trim('(', ')').Split(',').Select(p => float.Parse(p.Trim(), inv)).ToArray();
                if (t == typeof(Vector2)) return new Vector2(v[0], v[1]);
                if (t == typeof(Vector3)) return new Vector3(v[0], v[1], v[2]);
                return new IntVec3((int)v[0], (int)v[1], (int)v[2]);
            }
            throw new ArgumentException($"Cannot read {t.Name} from '{s}'");
        }

        static void ResolveCrossRefs()
        {
            foreach (var (owner, field, name) in crossRefs)
            {
                if (owner is IList list)
                {
                    int colon = name.IndexOf(':');
                    Type item = list.GetType().GetGenericArguments()[0];
                    list[int.Parse(name.Substring(0, colon))] = Named(item, name.Substring(colon + 1));
                }
                else field.SetValue(owner, Named(field.FieldType, name));
            }
            crossRefs.Clear();
        }

        static object Named(Type defType, string name)
        {
            Type db = typeof(DefDatabase<>).MakeGenericType(DefBaseType(defType));
            return db.GetMethod("GetNamed").Invoke(null, new object[] { name, true });
        }

        static void BindDefOf(Type t)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Static))
                f.SetValue(null, Named(f.FieldType, f.Name));
        }
    }
}
