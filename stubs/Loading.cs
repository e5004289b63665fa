// Stand-in for the game: loads mod folders as the game does (About, Assemblies, Defs, keyed strings,
// textures), translates keys, and saves and loads values to and from an XML file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class ModMetaData
    {
        public string name;
        public string packageId;
        public string description;
        public List<string> supportedVersions = new List<string>();
    }

    public class ModContentPack
    {
        public string RootDir;
    }

    public static class LoadedModManager
    {
        public static List<ModContentPack> RunningMods = new List<ModContentPack>();
        private static readonly List<Action> crossRefs = new List<Action>();

        public static void LoadMods(params string[] rootDirs)
        {
            foreach (var rootDir in rootDirs)
            {
                var about = Path.Combine(rootDir, "About", "About.xml");
                var mod = new ModContentPack { RootDir = rootDir };
                Read(XElement.Load(about), typeof(ModMetaData), about, _ => { });
                RunningMods.Add(mod);
                LoadAssemblies(Path.Combine(rootDir, "Assemblies"));
                foreach (var file in XmlFiles(rootDir, "Defs"))
                    foreach (var element in XElement.Load(file).Elements())
                    {
                        var defType = TypeNamed(element.Name.LocalName, file);
                        Read(element, defType, file, def => GenDefDatabase.Add(defType, (Def)def));
                    }
                foreach (var file in XmlFiles(rootDir, "Languages/English/Keyed"))
                    foreach (var element in XElement.Load(file).Elements())
                        Translator.keyed[element.Name.LocalName] = element.Value;
            }
            crossRefs.ForEach(resolve => resolve());
            crossRefs.Clear();
            foreach (var def in GenDefDatabase.AllDefs)
                def.ResolveReferences();
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(DefOf))))
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                    field.SetValue(null, GenDefDatabase.GetDefSilentFail(field.FieldType, field.Name)
                        ?? throw new InvalidDataException($"{type.Name}.{field.Name}: no {field.FieldType.Name} named {field.Name}"));
        }

        private static IEnumerable<string> XmlFiles(string rootDir, string folder)
        {
            var dir = Path.Combine(rootDir, folder);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f) : Enumerable.Empty<string>();
        }

        private static void LoadAssemblies(string dir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.GetFiles(dir, "*.dll"))
            {
                var name = AssemblyName.GetAssemblyName(file).Name;
                if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name))
                    Assembly.LoadFrom(file);
            }
        }

        private static Type TypeNamed(string name, string file)
        {
            foreach (var fullName in new[] { name, "Verse." + name, "RimWorld." + name })
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    if (assembly.GetType(fullName) is Type type) return type;
            throw new InvalidDataException($"{file}: no class named {name}");
        }

        private static void Read(XElement element, Type type, string file, Action<object> set)
        {
            var className = (string)element.Attribute("Class");
            if (className != null) type = TypeNamed(className, file);
            string text = element.Value.Trim();
            if (typeof(Def).IsAssignableFrom(type) && !element.HasElements)
                crossRefs.Add(() => set(GenDefDatabase.GetDefSilentFail(type, text)
                    ?? throw new InvalidDataException($"{file}: no {type.Name} named {text}")));
            else if (type == typeof(Type))
                set(TypeNamed(text, file));
            else if (type == typeof(string))
                set(text);
            else if (type.IsPrimitive)
                set(Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
            else if (typeof(IList).IsAssignableFrom(type))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var li in element.Elements())
                    Read(li, type.GetGenericArguments()[0], file, item => list.Add(item));
                set(list);
            }
            else
            {
                var obj = Activator.CreateInstance(type);
                foreach (var child in element.Elements())
                {
                    var field = type.GetField(child.Name.LocalName)
                        ?? throw new InvalidDataException($"{file}: {type.Name} has no field {child.Name.LocalName}");
                    Read(child, field.FieldType, file, value => field.SetValue(obj, value));
                }
                set(obj);
            }
        }
    }

    public static class Translator
    {
        public static Dictionary<string, string> keyed = new Dictionary<string, string>();

        public static string Translate(this string key, params object[] args) =>
            keyed.TryGetValue(key, out var text) ? string.Format(text, args) : key;
    }

    public static class ContentFinder<T> where T : class
    {
        /// <summary>
        /// In this stub reportFailure is ignored and a missing texture gives null without a word,
        /// unlike the game, which logs an error when reportFailure is true.
        /// </summary>
        public static T Get(string itemPath, bool reportFailure = true)
        {
            foreach (var mod in LoadedModManager.RunningMods)
            {
                var file = Path.Combine(mod.RootDir, "Textures", itemPath + ".png");
                if (File.Exists(file))
                    return new Texture2D(File.ReadAllBytes(file)) as T;
            }
            return null;
        }
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        public static XElement curNode;

        public static void SaveToFile(string path, Action expose)
        {
            curNode = new XElement("savegame");
            Run(LoadSaveMode.Saving, expose);
            curNode.Save(path);
        }

        public static void LoadFromFile(string path, Action expose)
        {
            curNode = XElement.Load(path);
            Run(LoadSaveMode.LoadingVars, expose);
        }

        private static void Run(LoadSaveMode runMode, Action expose)
        {
            mode = runMode;
            try { expose(); }
            finally { mode = LoadSaveMode.Inactive; }
        }

        public static XElement AddNode(string name)
        {
            var node = new XElement(name);
            curNode.Add(node);
            return node;
        }

        public static void InNode(XElement node, Action expose)
        {
            var parent = curNode;
            curNode = node;
            try { expose(); }
            finally { curNode = parent; }
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving && !Equals(value, defaultValue))
                Scribe.curNode.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var element = Scribe.curNode.Element(label);
                value = element == null ? defaultValue : (T)Convert.ChangeType(element.Value, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }
}
