// Stand-in helper (no FishNet counterpart): reads a method's IL the way FishNet's code generator reads the game's code at build time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace FishNet.Serializing
{
    internal static class IlScanner
    {
        private static readonly Dictionary<short, OpCode> ByValue = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (OpCode)f.GetValue(null)).GroupBy(o => o.Value).ToDictionary(g => g.Key, g => g.First());

        // Each instruction with its operand: a metadata token, a constant or a branch offset (0 when none).
        internal static List<(OpCode op, int operand)> Instructions(MethodBase method)
        {
            List<(OpCode, int)> list = new List<(OpCode, int)>();
            byte[] il = method.GetMethodBody()?.GetILAsByteArray();
            if (il == null) return list;
            for (int i = 0; i < il.Length;)
            {
                short value = il[i] == 0xFE ? (short)(0xFE00 | il[i + 1]) : il[i];
                if (!ByValue.TryGetValue(value, out OpCode op)) break;
                int at = i + op.Size, operand = 0, size;
                switch (op.OperandType)
                {
                    case OperandType.InlineNone: size = 0; break;
                    case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: size = 1; operand = (sbyte)il[at]; break;
                    case OperandType.InlineVar: size = 2; operand = BitConverter.ToInt16(il, at); break;
                    case OperandType.InlineI8: case OperandType.InlineR: size = 8; break;
                    case OperandType.InlineSwitch: size = 4 + 4 * BitConverter.ToInt32(il, at); break;
                    default: size = 4; operand = BitConverter.ToInt32(il, at); break;
                }
                list.Add((op, operand));
                i = at + size;
            }
            return list;
        }

        // The value of an ldc.i4 instruction, or null.
        internal static int? Constant(OpCode op, int operand)
        {
            if (op == OpCodes.Ldc_I4 || op == OpCodes.Ldc_I4_S) return operand;
            if (op.Value >= OpCodes.Ldc_I4_M1.Value && op.Value <= OpCodes.Ldc_I4_8.Value) return op.Value - OpCodes.Ldc_I4_0.Value;
            return null;
        }

        internal static MethodBase ResolveMethod(MethodBase context, int token)
        {
            try { return context.Module.ResolveMethod(token, GenericArgs(context.DeclaringType), context.IsGenericMethod ? context.GetGenericArguments() : null); }
            catch (Exception) { return null; }
        }

        internal static FieldInfo ResolveField(MethodBase context, int token)
        {
            try { return context.Module.ResolveField(token, GenericArgs(context.DeclaringType), context.IsGenericMethod ? context.GetGenericArguments() : null); }
            catch (Exception) { return null; }
        }

        private static Type[] GenericArgs(Type t) => t != null && t.IsGenericType ? t.GetGenericArguments() : null;
    }
}
