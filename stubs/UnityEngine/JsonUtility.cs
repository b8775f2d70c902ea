// Stand-in for Unity's UnityEngine.JsonUtility (JSONSerializeModule): Unity's serializer rules (public and [SerializeField] fields of [Serializable]
// types, arrays and List<T>, nested serializable classes/structs, no dictionaries or properties), written with System.Text.Json.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using UnityEngine.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var t = obj.GetType();
            if (t.IsPrimitive || t.IsEnum || obj is string || obj is IEnumerable || (obj is Object && !(obj is MonoBehaviour) && !(obj is ScriptableObject))) return "{}";
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, SkipValidation = true }))
                WriteObject(w, obj, 0);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsAbstract || type.IsInterface) throw new ArgumentException("JSON must represent an object type.");
            using var doc = Parse(json);
            var obj = UnitySerialization.NewInstance(type);
            ReadInto(obj, doc.RootElement, 0);
            return obj;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            using var doc = Parse(json);
            ReadInto(objectToOverwrite, doc.RootElement, 0);
        }

        static JsonDocument Parse(string json)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            if (doc.RootElement.ValueKind != JsonValueKind.Object) { doc.Dispose(); throw new ArgumentException("JSON must represent an object type."); }
            return doc;
        }

        // ---- writing ----
        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            if (depth <= 10)
                foreach (var f in UnitySerialization.Fields(obj.GetType()))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1);
                }
            w.WriteEndObject();
        }
        static void WriteValue(Utf8JsonWriter w, object v, Type t, int depth)
        {
            if (typeof(Object).IsAssignableFrom(t))
            {
                w.WriteStartObject(); w.WriteNumber("instanceID", v is Object o && o != null ? o.GetInstanceID() : 0); w.WriteEndObject();
                return;
            }
            if (t == typeof(string)) { w.WriteStringValue((string)v ?? ""); return; }
            if (t == typeof(bool)) { w.WriteBooleanValue((bool)v); return; }
            if (t == typeof(float)) { w.WriteRawValue(Num((float)v)); return; }
            if (t == typeof(double)) { w.WriteRawValue(Num((double)v)); return; }
            if (t == typeof(char)) { w.WriteNumberValue((char)v); return; }
            if (t.IsEnum) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (t == typeof(ulong)) { w.WriteNumberValue((ulong)v); return; }
            if (t.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            var et = UnitySerialization.ElementType(t);
            if (et != null)
            {
                w.WriteStartArray();
                if (v != null) foreach (var e in (IEnumerable)v) WriteValue(w, e, et, depth);
                w.WriteEndArray();
                return;
            }
            WriteObject(w, v ?? UnitySerialization.NewInstance(t), depth);
        }
        static string Num(double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d)) return "0";
            return d.ToString("R", CultureInfo.InvariantCulture);
        }
        static string Num(float f)
        {
            if (float.IsNaN(f) || float.IsInfinity(f)) return "0";
            return f.ToString("R", CultureInfo.InvariantCulture);
        }

        // ---- reading ----
        static void ReadInto(object target, JsonElement obj, int depth)
        {
            if (obj.ValueKind != JsonValueKind.Object || depth > 10) return;
            foreach (var f in UnitySerialization.Fields(target.GetType()))
            {
                if (!TryGetProperty(obj, f, out var e)) continue;
                if (TryRead(e, f.FieldType, f.GetValue(target), depth, out var v))
                    try { f.SetValue(target, v); } catch (ArgumentException) { }
            }
        }
        static bool TryGetProperty(JsonElement obj, FieldInfo f, out JsonElement e)
        {
            if (obj.TryGetProperty(f.Name, out e)) return true;
            foreach (var a in f.GetCustomAttributes<FormerlySerializedAsAttribute>(false))
                if (obj.TryGetProperty(a.oldName, out e)) return true;
            return false;
        }

        // Lenient about kinds (a number in a string, an enum by name); a value that does not fit is skipped, as Unity skips it.
        static bool TryRead(JsonElement e, Type t, object existing, int depth, out object value)
        {
            value = null;
            var k = e.ValueKind;
            try
            {
                if (typeof(Object).IsAssignableFrom(t))
                {
                    if (k == JsonValueKind.Null) return true;
                    // A string is passed to Resources.Load as an asset path, but Unity's
                    // JsonUtility has no lookup of references by path.
                    if (k == JsonValueKind.String) { value = Resources.Load(e.GetString(), t); return true; }
                    if (k == JsonValueKind.Object && e.TryGetProperty("instanceID", out var id) && id.TryGetInt32(out int iid))
                    {
                        var o = iid == 0 ? null : PlayerLoopStandIn.FindByInstanceId(iid);
                        value = o != null && t.IsInstanceOfType(o) ? o : null;
                        return true;
                    }
                    return false;
                }
                if (t == typeof(string))
                {
                    value = k switch { JsonValueKind.String => e.GetString(), JsonValueKind.Null => null, JsonValueKind.Number => e.GetRawText(), JsonValueKind.True => "true", JsonValueKind.False => "false", _ => throw new FormatException() };
                    return true;
                }
                if (t == typeof(bool))
                {
                    value = k switch { JsonValueKind.True => true, JsonValueKind.False => false, JsonValueKind.Number => e.GetDouble() != 0, JsonValueKind.String => bool.Parse(e.GetString()), _ => throw new FormatException() };
                    return true;
                }
                if (t.IsEnum)
                {
                    if (k == JsonValueKind.Number) { value = Enum.ToObject(t, e.TryGetInt64(out long l) ? l : (long)e.GetDouble()); return true; }
                    if (k == JsonValueKind.String) { value = Enum.Parse(t, e.GetString(), true); return true; }
                    return false;
                }
                if (t == typeof(char))
                {
                    if (k == JsonValueKind.Number) { value = (char)e.GetInt32(); return true; }
                    if (k == JsonValueKind.String) { var s = e.GetString(); value = s.Length > 0 ? s[0] : '\0'; return true; }
                    return false;
                }
                if (t.IsPrimitive)
                {
                    string raw = k == JsonValueKind.Number ? e.GetRawText() : k == JsonValueKind.String ? e.GetString() : null;
                    if (raw == null) return false;
                    if (t == typeof(float) || t == typeof(double))
                    {
                        double d = double.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture);
                        value = t == typeof(float) ? (object)(float)d : d;
                        return true;
                    }
                    if (decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var dec)) { value = Convert.ChangeType(decimal.Truncate(dec), t, CultureInfo.InvariantCulture); return true; }
                    value = Convert.ChangeType((long)double.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture), t, CultureInfo.InvariantCulture);
                    return true;
                }
                var et = UnitySerialization.ElementType(t);
                if (et != null)
                {
                    if (k == JsonValueKind.Null) { value = t.IsArray ? Array.CreateInstance(et, 0) : Activator.CreateInstance(t); return true; }
                    if (k != JsonValueKind.Array) return false;
                    var list = (IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(et));
                    foreach (var item in e.EnumerateArray())
                        list.Add(TryRead(item, et, null, depth + 1, out var iv) ? iv : DefaultOf(et));
                    if (t.IsArray) { var a = Array.CreateInstance(et, list.Count); list.CopyTo(a, 0); value = a; }
                    else value = list;
                    return true;
                }
                if (k == JsonValueKind.Null) { value = t.IsValueType ? Activator.CreateInstance(t) : UnitySerialization.NewInstance(t); return true; }
                if (k != JsonValueKind.Object) return false;
                var inst = existing ?? UnitySerialization.NewInstance(t);
                ReadInto(inst, e, depth + 1);
                value = inst;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidOperationException || ex is ArgumentException || ex is InvalidCastException)
            {
                return false;
            }
        }
        static object DefaultOf(Type t) => t.IsValueType ? Activator.CreateInstance(t) : t == typeof(string) ? "" : null;
    }
}
