// Stand-in for Unity's UnityEngine.Resources and ResourceRequest (UnityEngine.CoreModule). A ScriptableObject asset is the JSON file
// <RootPath>/Resources/<path>.json holding its serialized fields (JsonUtility format; an optional top-level "$type" names a subclass).
// Art (sprites, textures, audio, materials...) is not shipped: loading it gives a blank placeholder named after the path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static class Resources
    {
        static string s_Root;
        static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>();

        // The folder that holds Resources/. Default: the first folder, going up from the current directory and then from the program's folder, that has one.
        public static string RootPath
        {
            get => s_Root ??= FindRoot(Directory.GetCurrentDirectory()) ?? FindRoot(AppContext.BaseDirectory) ?? Directory.GetCurrentDirectory();
            set { s_Root = value; ClearCache(); }
        }
        static string FindRoot(string start)
        {
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "Resources"))) return d.FullName;
            return null;
        }
        // Art stays one object for the whole process, as a Unity asset does (the game's static caches and the scenes share it); prefabs go with the scenes.
        internal static void ClearCache()
        {
            foreach (var k in s_Cache.Where(e => !e.Key.StartsWith("art:") || e.Value is GameObject).Select(e => e.Key).ToList()) s_Cache.Remove(k);
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            var type = systemTypeInstance ?? typeof(Object);
            path = Normalize(path);
            if (path == null) return null;
            var file = FindFile(path);
            if (file != null && file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && (typeof(ScriptableObject).IsAssignableFrom(type) || type == typeof(Object)))
                return LoadAsset(file, path, type);
            if (typeof(ScriptableObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) || type == typeof(Object)) return null;
            return Placeholder(path, type);
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        // Every asset of the type in the folder and its subfolders (JSON assets only: no art is shipped, so none of it is found).
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var type = systemTypeInstance ?? typeof(Object);
            var l = new List<Object>();
            path = Normalize(path) ?? "";
            if (!typeof(ScriptableObject).IsAssignableFrom(type) && type != typeof(Object)) return (Object[])Array.CreateInstance(type, 0);
            var dir = FindDir(path);
            if (dir == null) return (Object[])Array.CreateInstance(type, 0);
            var baseDir = Path.Combine(RootPath, "Resources");
            foreach (var f in Directory.EnumerateFiles(dir, "*.json", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var rel = Path.GetRelativePath(baseDir, f).Replace('\\', '/');
                rel = rel.Substring(0, rel.Length - 5);
                var o = LoadAsset(f, rel, type);
                if (o != null) l.Add(o);
            }
            var a = Array.CreateInstance(type, l.Count);
            for (int i = 0; i < l.Count; i++) a.SetValue(l[i], i);
            return (Object[])a;
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var r = new ResourceRequest { asset = Load(path, type) };
            r.Complete();
            return r;
        }
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)Placeholder(Normalize(path) ?? "", typeof(T));
        // Every live object of the type: prefab assets, inactive objects and loaded ScriptableObjects included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => PlayerLoopStandIn.FindAllIncludingAssets(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => PlayerLoopStandIn.FindAllIncludingAssets(type).ToArray();

        static string Normalize(string path)
        {
            if (path == null) return null;
            path = path.Replace('\\', '/').Trim().Trim('/');
            return path;
        }
        // Case-insensitive lookup of <root>/Resources/<path>.<any extension>; .json first.
        static string FindFile(string path)
        {
            int cut = path.LastIndexOf('/');
            var dir = FindDir(cut < 0 ? "" : path.Substring(0, cut));
            if (dir == null) return null;
            var name = cut < 0 ? path : path.Substring(cut + 1);
            string found = null;
            foreach (var f in Directory.EnumerateFiles(dir))
            {
                var fn = Path.GetFileName(f);
                int dot = fn.LastIndexOf('.');
                if (dot <= 0 || !string.Equals(fn.Substring(0, dot), name, StringComparison.OrdinalIgnoreCase)) continue;
                if (fn.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return f;
                found ??= f;
            }
            return found;
        }
        static string FindDir(string rel)
        {
            var d = Path.Combine(RootPath, "Resources");
            if (!Directory.Exists(d)) return null;
            foreach (var part in rel.Split('/'))
            {
                if (part.Length == 0) continue;
                var exact = Path.Combine(d, part);
                if (Directory.Exists(exact)) { d = exact; continue; }
                d = Directory.EnumerateDirectories(d).FirstOrDefault(x => string.Equals(Path.GetFileName(x), part, StringComparison.OrdinalIgnoreCase));
                if (d == null) return null;
            }
            return d;
        }

        // One instance per file, as Unity returns the same asset each time. The file's "$type" (a type name) picks a subclass of the asked type.
        static Object LoadAsset(string file, string path, Type type)
        {
            string key = "asset:" + Path.GetFullPath(file);
            if (s_Cache.TryGetValue(key, out var cached) && cached != null) return type.IsInstanceOfType(cached) ? cached : null;
            string json;
            Type actual = typeof(ScriptableObject).IsAssignableFrom(type) ? type : null;
            try
            {
                json = File.ReadAllText(file);
                using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("$type", out var tn) && tn.ValueKind == JsonValueKind.String)
                    actual = FindType(tn.GetString());
            }
            catch (Exception e) { Debug.LogError("Resources: cannot read '" + file + "': " + e.Message); return null; }
            if (actual == null || !type.IsAssignableFrom(actual) || !typeof(ScriptableObject).IsAssignableFrom(actual) || actual.IsAbstract) return null;
            var name = Path.GetFileNameWithoutExtension(file);
            var so = PlayerLoopStandIn.CreateScriptableObject(actual, s =>
            {
                s.m_Name = name;
                s_Cache[key] = s;   // before reading, so assets that refer to each other get this instance
                try { JsonUtility.FromJsonOverwrite(json, s); } catch (Exception e) { Debug.LogError("Resources: bad JSON in '" + file + "': " + e.Message); }
            });
            return so;
        }
        static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>();
        static Type FindType(string name)
        {
            if (!s_Types.TryGetValue(name, out var t)) s_Types[name] = t = SearchType(name);
            return t;
        }
        static Type SearchType(string name)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = a.GetType(name, false);
                if (t != null) return t;
            }
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] ts;
                try { ts = a.GetTypes(); } catch (ReflectionTypeLoadException e) { ts = e.Types.Where(x => x != null).ToArray(); }
                foreach (var t in ts) if (t.Name == name && typeof(ScriptableObject).IsAssignableFrom(t)) return t;
            }
            return null;
        }

        // A blank object of the asked type named after the path, one per path and type: a 4x4 sprite/texture, else the type's simplest
        // constructor that works (ints 4, the rest default).
        static Object Placeholder(string path, Type type)
        {
            if (type.IsAbstract || type.IsInterface) return null;
            string key = "art:" + type.FullName + ":" + path.ToLowerInvariant();
            if (s_Cache.TryGetValue(key, out var cached) && cached != null) return cached;
            string name = path.Substring(path.LastIndexOf('/') + 1);
            Object o;
            if (type == typeof(GameObject)) o = PlayerLoopStandIn.CreatePrefab(name);
            else if (type == typeof(Sprite)) o = Sprite.Create(new Texture2D(4, 4) { name = name }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            else o = Construct(type);
            o.name = name;
            s_Cache[key] = o;
            return o;
        }
        static Object Construct(Type type)
        {
            foreach (var c in type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(c => c.GetParameters().Length))
            {
                var args = c.GetParameters().Select(p => p.ParameterType == typeof(int) ? 4 : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
                try { return (Object)c.Invoke(args); } catch (TargetInvocationException) { }
            }
            var o = (Object)RuntimeHelpers.GetUninitializedObject(type);
            o.m_InstanceID = Object.NewInstanceId();
            return o;
        }
    }
}
