// Stand-in for FishNet's FishNet.Serializing.GenericWriter<T>/GenericReader<T> and the serializer lookup that its code generator does at build time.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using FishNet.CodeGenerating;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Serializing
{
    public static class GenericWriter<T>
    {
        public static Action<Writer, T> Write { get; private set; }
        public static void SetWrite(Action<Writer, T> value) { Write = value; Serializers.Cache<T>.Write = null; }
    }

    public static class GenericReader<T>
    {
        public static Func<Reader, T> Read { get; private set; }
        public static void SetRead(Func<Reader, T> value) { Read = value; Serializers.Cache<T>.Write = null; Serializers.Cache<T>.Read = null; }
    }

    // Finds the serializer of a type, in this order: GenericWriter/GenericReader; built-ins (numbers, string,
    // byte[], DateTime, Vector2/3, enums as their underlying type, arrays, List, Dictionary, network objects);
    // the game's static Write*(Writer, T)/Read*(Reader) methods (as FishNet's code generator finds them).
    // The game ships only generated readers (src's GeneratedReaders___Internal), so a type that has a reader
    // but no writer gets a writer that follows the reader: its fields in the order the reader's IL stores them,
    // behind a null flag when the reader starts with `if (reader.ReadBoolean()) return null;`.
    // Otherwise: public fields and auto-properties, base type first, behind a null flag for classes.
    internal static class Serializers
    {
        internal static class Cache<T>
        {
            internal static Action<Writer, T> Write;
            internal static Func<Reader, T> Read;
        }

        /// <summary>
        /// Resolved by reflection on first use and then cached per type. FishNet's code generator
        /// picks each serializer at build time instead.
        /// </summary>
        internal static Action<Writer, T> WriterOf<T>() => GenericWriter<T>.Write ?? Cache<T>.Write ?? (Cache<T>.Write = ResolveWriter<T>());
        internal static Func<Reader, T> ReaderOf<T>() => GenericReader<T>.Read ?? Cache<T>.Read ?? (Cache<T>.Read = ResolveReader<T>());

        private static readonly MethodInfo WriteBoxedMethod = typeof(Serializers).GetMethod(nameof(WriteBoxed), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo ReadBoxedMethod = typeof(Serializers).GetMethod(nameof(ReadBoxed), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly ConcurrentDictionary<Type, Action<Writer, object>> BoxedWriters = new ConcurrentDictionary<Type, Action<Writer, object>>();
        private static readonly ConcurrentDictionary<Type, Func<Reader, object>> BoxedReaders = new ConcurrentDictionary<Type, Func<Reader, object>>();
        private static void WriteBoxed<X>(Writer w, object o) => w.Write((X)o);
        private static object ReadBoxed<X>(Reader r) => r.Read<X>();
        private static Action<Writer, object> BoxedWriter(Type t) => BoxedWriters.GetOrAdd(t, x => (Action<Writer, object>)WriteBoxedMethod.MakeGenericMethod(x).CreateDelegate(typeof(Action<Writer, object>)));
        private static Func<Reader, object> BoxedReader(Type t) => BoxedReaders.GetOrAdd(t, x => (Func<Reader, object>)ReadBoxedMethod.MakeGenericMethod(x).CreateDelegate(typeof(Func<Reader, object>)));

        /// <summary>
        /// Covers fewer types than FishNet's own Writer and Reader. Quaternion, Color, Vector4 and
        /// the like have no entry here, so they fall through to the later lookup steps.
        /// </summary>
        private static readonly Dictionary<Type, (Delegate write, Delegate read)> BuiltIns = new Dictionary<Type, (Delegate, Delegate)>
        {
            [typeof(bool)] = ((Action<Writer, bool>)((w, v) => w.WriteBoolean(v)), (Func<Reader, bool>)(r => r.ReadBoolean())),
            [typeof(byte)] = ((Action<Writer, byte>)((w, v) => w.WriteUInt8Unpacked(v)), (Func<Reader, byte>)(r => r.ReadUInt8Unpacked())),
            [typeof(sbyte)] = ((Action<Writer, sbyte>)((w, v) => w.WriteInt8Unpacked(v)), (Func<Reader, sbyte>)(r => r.ReadInt8Unpacked())),
            [typeof(short)] = ((Action<Writer, short>)((w, v) => w.WriteInt16(v)), (Func<Reader, short>)(r => r.ReadInt16())),
            [typeof(ushort)] = ((Action<Writer, ushort>)((w, v) => w.WriteUInt16(v)), (Func<Reader, ushort>)(r => r.ReadUInt16())),
            [typeof(int)] = ((Action<Writer, int>)((w, v) => w.WriteInt32(v)), (Func<Reader, int>)(r => r.ReadInt32())),
            [typeof(uint)] = ((Action<Writer, uint>)((w, v) => w.WriteUInt32(v)), (Func<Reader, uint>)(r => r.ReadUInt32())),
            [typeof(long)] = ((Action<Writer, long>)((w, v) => w.WriteInt64(v)), (Func<Reader, long>)(r => r.ReadInt64())),
            [typeof(ulong)] = ((Action<Writer, ulong>)((w, v) => w.WriteUInt64(v)), (Func<Reader, ulong>)(r => r.ReadUInt64())),
            [typeof(float)] = ((Action<Writer, float>)((w, v) => w.WriteSingle(v)), (Func<Reader, float>)(r => r.ReadSingle())),
            [typeof(double)] = ((Action<Writer, double>)((w, v) => w.WriteDouble(v)), (Func<Reader, double>)(r => r.ReadDouble())),
            [typeof(char)] = ((Action<Writer, char>)((w, v) => w.WriteChar(v)), (Func<Reader, char>)(r => r.ReadChar())),
            [typeof(string)] = ((Action<Writer, string>)((w, v) => w.WriteString(v)), (Func<Reader, string>)(r => r.ReadStringAllocated())),
            [typeof(byte[])] = ((Action<Writer, byte[]>)((w, v) => w.WriteUInt8ArrayAndSize(v)), (Func<Reader, byte[]>)(r => r.ReadUInt8ArrayAndSizeAllocated())),
            [typeof(DateTime)] = ((Action<Writer, DateTime>)((w, v) => w.WriteDateTime(v)), (Func<Reader, DateTime>)(r => r.ReadDateTime())),
            [typeof(Vector2)] = ((Action<Writer, Vector2>)((w, v) => w.WriteVector2(v)), (Func<Reader, Vector2>)(r => r.ReadVector2())),
            [typeof(Vector3)] = ((Action<Writer, Vector3>)((w, v) => w.WriteVector3(v)), (Func<Reader, Vector3>)(r => r.ReadVector3())),
        };

        // Built-ins and collections; null when T is a custom type.
        private static Delegate BuiltIn(Type t, bool write)
        {
            if (BuiltIns.TryGetValue(t, out var pair)) return write ? pair.write : pair.read;
            string name = null;
            Type[] args = null;
            if (t.IsArray && t.GetArrayRank() == 1) { name = write ? nameof(Writer.WriteArray) : nameof(Reader.ReadArrayAllocated); args = new[] { t.GetElementType() }; }
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) { name = write ? nameof(Writer.WriteList) : nameof(Reader.ReadList); args = t.GetGenericArguments(); }
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) { name = write ? nameof(Writer.WriteDictionary) : nameof(Reader.ReadDictionary); args = t.GetGenericArguments(); }
            if (name != null)
            {
                MethodInfo m = (write ? typeof(Writer) : typeof(Reader)).GetMethod(name).MakeGenericMethod(args);
                return m.CreateDelegate(write ? typeof(Action<,>).MakeGenericType(typeof(Writer), t) : typeof(Func<,>).MakeGenericType(typeof(Reader), t));
            }
            return NetworkTypes(t, write);
        }

        private static Delegate NetworkTypes(Type t, bool write)
        {
            if (typeof(NetworkObject).IsAssignableFrom(t))
                return write ? (Delegate)new Action<Writer, NetworkObject>((w, v) => w.WriteNetworkObject(v)) : new Func<Reader, NetworkObject>(r => r.ReadNetworkObject());
            if (typeof(NetworkBehaviour).IsAssignableFrom(t))
                return write ? (Delegate)new Action<Writer, NetworkBehaviour>((w, v) => w.WriteNetworkBehaviour(v)) : new Func<Reader, NetworkBehaviour>(r => r.ReadNetworkBehaviour());
            if (typeof(NetworkConnection).IsAssignableFrom(t))
                return write ? (Delegate)new Action<Writer, NetworkConnection>((w, v) => w.WriteNetworkConnection(v)) : new Func<Reader, NetworkConnection>(r => r.ReadNetworkConnection());
            return null;
        }

        internal static Action<Writer, T> ResolveWriter<T>()
        {
            Type t = typeof(T);
            if (BuiltIn(t, true) is Action<Writer, T> builtIn) return builtIn;
            if (t.IsEnum)
            {
                Action<Writer, object> under = BoxedWriter(Enum.GetUnderlyingType(t));
                Type u = Enum.GetUnderlyingType(t);
                return (w, v) => under(w, Convert.ChangeType(v, u));
            }
            Discover();
            if (GenericWriter<T>.Write != null) return GenericWriter<T>.Write;
            Func<Reader, T> reader = GenericReader<T>.Read;
            if (reader != null && FollowReader(reader.Method, t, out List<MemberInfo> order, out bool nullFlag))
                return MemberWriter<T>(order, nullFlag);
            return MemberWriter<T>(DefaultMembers(t), !t.IsValueType);
        }

        internal static Func<Reader, T> ResolveReader<T>()
        {
            Type t = typeof(T);
            Delegate builtIn = BuiltIn(t, false);
            if (builtIn is Func<Reader, T> exact) return exact;
            if (builtIn is Func<Reader, object> subclass) return r => (T)subclass(r);
            if (t.IsEnum)
            {
                Func<Reader, object> under = BoxedReader(Enum.GetUnderlyingType(t));
                return r => (T)Enum.ToObject(t, under(r));
            }
            Discover();
            if (GenericReader<T>.Read != null) return GenericReader<T>.Read;
            return MemberReader<T>(DefaultMembers(t), !t.IsValueType);
        }

        // ---- the game's own serializers ----
        private static readonly HashSet<Assembly> Scanned = new HashSet<Assembly>();
        private static readonly MethodInfo SetWriteMethod = typeof(Serializers).GetMethod(nameof(SetWriteIfMissing), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo SetReadMethod = typeof(Serializers).GetMethod(nameof(SetReadIfMissing), BindingFlags.NonPublic | BindingFlags.Static);
        private static void SetWriteIfMissing<X>(MethodInfo m) { if (GenericWriter<X>.Write == null) GenericWriter<X>.SetWrite((Action<Writer, X>)m.CreateDelegate(typeof(Action<Writer, X>))); }
        private static void SetReadIfMissing<X>(MethodInfo m) { if (GenericReader<X>.Read == null) GenericReader<X>.SetRead((Func<Reader, X>)m.CreateDelegate(typeof(Func<Reader, X>))); }

        internal static void Discover()
        {
            lock (Scanned)
            {
                string self = typeof(Writer).Assembly.GetName().Name;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.IsDynamic || a == typeof(Writer).Assembly || Scanned.Contains(a)) continue;
                    if (!a.GetReferencedAssemblies().Any(n => n.Name == self)) continue;
                    Scanned.Add(a);
                    Type[] types;
                    try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                    // src's generated readers, registered as FishNet's [RuntimeInitializeOnLoadMethod] would at start.
                    foreach (Type type in types.Where(x => x.Namespace == "FishNet.Serializing.Generated" && x.Name.StartsWith("GeneratedReaders___")))
                        type.GetMethod("InitializeOnce", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(null, null);
                    foreach (Type type in types)
                    {
                        if (type.IsGenericTypeDefinition) continue;
                        foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (m.IsGenericMethodDefinition || !(m.Name.StartsWith("Write") || m.Name.StartsWith("Read"))) continue;
                            ParameterInfo[] ps = m.GetParameters();
                            try
                            {
                                // Any static method of this shape counts, whether or not it is an
                                // extension method. FishNet's code generator looks for static
                                // extension methods on Writer and Reader.
                                if (m.Name.StartsWith("Write") && ps.Length == 2 && ps[0].ParameterType == typeof(Writer) && m.ReturnType == typeof(void))
                                    SetWriteMethod.MakeGenericMethod(ps[1].ParameterType).Invoke(null, new object[] { m });
                                else if (m.Name.StartsWith("Read") && ps.Length == 1 && ps[0].ParameterType == typeof(Reader) && m.ReturnType != typeof(void))
                                    SetReadMethod.MakeGenericMethod(m.ReturnType).Invoke(null, new object[] { m });
                            }
                            catch (ArgumentException) { }
                        }
                    }
                }
            }
        }

        // ---- member-wise serializers ----
        private static List<MemberInfo> DefaultMembers(Type t)
        {
            List<Type> chain = new List<Type>();
            for (Type x = t; x != null && x != typeof(object) && x != typeof(ValueType) && x != typeof(UnityEngine.Object); x = x.BaseType) chain.Insert(0, x);
            List<MemberInfo> members = new List<MemberInfo>();
            foreach (Type x in chain)
            {
                const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                IEnumerable<MemberInfo> fields = x.GetFields(flags).Where(f => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false));
                IEnumerable<MemberInfo> props = x.GetProperties(flags).Where(p => p.GetIndexParameters().Length == 0 && p.GetMethod?.IsPublic == true && p.SetMethod?.IsPublic == true
                    && x.GetField($"<{p.Name}>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance) != null);
                members.AddRange(fields.Concat(props).Where(m => !m.IsDefined(typeof(ExcludeSerializationAttribute))).OrderBy(m => m.MetadataToken));
            }
            return members;
        }

        private static Type MemberType(MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;

        private static Action<Writer, T> MemberWriter<T>(List<MemberInfo> members, bool nullFlag)
        {
            var parts = members.Select(m => (get: m is FieldInfo f ? (Func<object, object>)f.GetValue : ((PropertyInfo)m).GetValue, write: BoxedWriter(MemberType(m)))).ToArray();
            return (w, v) =>
            {
                object boxed = v;
                if (nullFlag)
                {
                    w.WriteBoolean(boxed == null);
                    if (boxed == null) return;
                }
                foreach (var p in parts) p.write(w, p.get(boxed));
            };
        }

        private static Func<Reader, T> MemberReader<T>(List<MemberInfo> members, bool nullFlag)
        {
            Type t = typeof(T);
            // FishNet reports such a type when it generates code. Here the reader is still
            // returned and throws only when it is called.
            if (t.IsAbstract || t.IsInterface) return r => throw new NotSupportedException($"FishNet stand-in: no reader for {t.FullName}; register one with GenericReader<{t.Name}>.SetRead.");
            var parts = members.Select(m => (set: m is FieldInfo f ? (Action<object, object>)f.SetValue : ((PropertyInfo)m).SetValue, read: BoxedReader(MemberType(m)))).ToArray();
            bool hasCtor = t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
            return r =>
            {
                if (nullFlag && r.ReadBoolean()) return default;
                object boxed = hasCtor ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
                foreach (var p in parts) p.set(boxed, p.read(r));
                return (T)boxed;
            };
        }

        // ---- following a generated reader's IL ----
        // The fields/auto-properties of t that the reader stores, in IL order, and whether it starts with a null flag.
        private static bool FollowReader(MethodInfo method, Type t, out List<MemberInfo> order, out bool nullFlag, int depth = 0)
        {
            order = new List<MemberInfo>();
            nullFlag = false;
            bool firstRead = true, pendingFlag = false;
            MethodInfo forward = null;
            foreach ((OpCode op, int operand) in IlScanner.Instructions(method))
            {
                if (pendingFlag && !(op.Name.StartsWith("stloc") || op.Name.StartsWith("ldloc") || op == OpCodes.Nop))
                {
                    nullFlag = op.FlowControl == FlowControl.Cond_Branch && !t.IsValueType;
                    pendingFlag = false;
                }
                if (op == OpCodes.Stfld)
                {
                    FieldInfo f = IlScanner.ResolveField(method, operand);
                    if (f != null && f.DeclaringType.IsAssignableFrom(t) && !order.Contains(f)) order.Add(f);
                }
                else if (op == OpCodes.Call || op == OpCodes.Callvirt)
                {
                    MethodBase m = IlScanner.ResolveMethod(method, operand);
                    if (m == null) continue;
                    if (m is MethodInfo mi && mi.IsStatic && mi.ReturnType == t && mi.GetParameters().Length == 1 && typeof(Reader).IsAssignableFrom(mi.GetParameters()[0].ParameterType)) forward = mi;
                    if (firstRead && typeof(Reader).IsAssignableFrom(m.DeclaringType)) { firstRead = false; pendingFlag = m.Name == nameof(Reader.ReadBoolean); }
                    else if (m.Name.StartsWith("set_") && m.DeclaringType.IsAssignableFrom(t))
                    {
                        PropertyInfo p = m.DeclaringType.GetProperty(m.Name.Substring(4), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (p != null && !order.Contains(p)) order.Add(p);
                    }
                }
            }
            // A reader that only hands over to another one, e.g. `r => ReadItem(r)`: follow that one.
            if (order.Count == 0 && forward != null && depth < 4) return FollowReader(forward, t, out order, out nullFlag, depth + 1);
            return order.Count > 0;
        }
    }
}
