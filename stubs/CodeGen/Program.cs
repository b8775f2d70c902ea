// Stand-in for FishNet's code generator (FishNet.CodeGenerating): turns each [ServerRpc], [TargetRpc] and [ObserversRpc] method into a send
// (NetworkBehaviour.RpcSent queues the call, its body runs when the network delivers it) and gives each [ServerRpc] its caller's connection.
// Usage: dotnet CodeGen.dll <assembly> [search folder...]. Rewrites the assembly in place (and its pdb when there); a second run does nothing.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

static class Program
{
    const string Marker = "<FishNetCodeGen>Processed";
    const string ServerRpc = "FishNet.Object.ServerRpcAttribute";
    const string TargetRpc = "FishNet.Object.TargetRpcAttribute";
    const string ObserversRpc = "FishNet.Object.ObserversRpcAttribute";
    const string Connection = "FishNet.Connection.NetworkConnection";
    const string Behaviour = "FishNet.Object.NetworkBehaviour";

    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: CodeGen <assembly> [search folder...]"); return 2; }
        string path = Path.GetFullPath(args[0]), pdb = Path.ChangeExtension(path, ".pdb");
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(path));
        foreach (var dir in args.Skip(1).SelectMany(a => a.Split(';')).Where(Directory.Exists).Distinct()) resolver.AddSearchDirectory(dir);
        bool symbols = File.Exists(pdb);
        var rp = new ReaderParameters { AssemblyResolver = resolver, ReadSymbols = symbols };
        if (symbols) rp.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb));
        using var asm = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(path)), rp);
        var module = asm.MainModule;
        if (module.GetType(Marker) != null) { Console.WriteLine($"CodeGen: {Path.GetFileName(path)} already processed"); return 0; }

        MethodReference caller = null, sent = null;
        int count = 0, rpcs = 0;
        foreach (var type in module.GetTypes().ToList())
            foreach (var method in type.Methods)
            {
                var attr = method.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName is ServerRpc or TargetRpc or ObserversRpc);
                if (attr == null || !method.HasBody || method.IsStatic) continue;
                if (!IsNetworkBehaviour(type)) { Console.Error.WriteLine($"CodeGen: warning: {method.FullName} is not on a NetworkBehaviour; skipped"); continue; }
                var behaviour = FindBehaviour(type);
                // FishNet's code generator rejects an RPC that returns a value with an error. Here
                // a non-void, generic or by-reference RPC only gets a warning, and its body runs
                // locally as a plain call.
                if (method.ReturnType.FullName != "System.Void" || method.HasGenericParameters || type.HasGenericParameters || method.Parameters.Any(p => p.ParameterType.IsByReference))
                    Console.Error.WriteLine($"CodeGen: warning: {method.FullName} cannot be sent (not void, generic or by reference); its body runs in the call");
                else
                {
                    sent ??= module.ImportReference(behaviour.Methods.First(m => m.Name == "RpcSent" && m.IsStatic));
                    InjectSend(method, sent, attr.AttributeType.FullName == TargetRpc);
                    rpcs++;
                }
                if (attr.AttributeType.FullName != ServerRpc || method.Parameters.Count == 0) continue;
                var conn = method.Parameters[method.Parameters.Count - 1];
                if (conn.ParameterType.FullName != Connection) continue;
                caller ??= module.ImportReference(behaviour.Methods.First(m => m.Name == "ServerRpcCaller" && m.IsStatic && m.Parameters.Count == 2));
                bool requireOwnership = true;
                foreach (var named in attr.Properties.Concat(attr.Fields))
                    if (named.Name == "RequireOwnership") requireOwnership = (bool)named.Argument.Value;
                Inject(method, conn, caller, requireOwnership);
                count++;
            }

        module.Types.Add(new TypeDefinition("", Marker, TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
        asm.Write(path, new WriterParameters { WriteSymbols = symbols });
        Console.WriteLine($"CodeGen: {Path.GetFileName(path)}: {rpcs} RPC method(s) sent, caller connection given to {count} [ServerRpc] method(s)");
        return 0;
    }

    static bool IsNetworkBehaviour(TypeDefinition type) => FindBehaviour(type) != null;

    static TypeDefinition FindBehaviour(TypeDefinition type)
    {
        for (var t = type.BaseType; t != null; t = t.Resolve()?.BaseType)
            if (t.FullName == Behaviour) return t.Resolve();
        return null;
    }

    static bool IsValue(TypeReference t) => t.IsGenericParameter || (!t.IsArray && (t.IsValueType || t.Resolve()?.IsValueType == true));

    // if (NetworkBehaviour.RpcSent(this, methodof(M), new object[] { args }, target)) return;   (target: a TargetRpc's first parameter)
    static void InjectSend(MethodDefinition method, MethodReference sent, bool targetRpc)
    {
        var module = method.Module;
        var body = method.Body;
        body.SimplifyMacros();
        var il = body.GetILProcessor();
        var first = body.Instructions[0];
        var getMethod = module.ImportReference(typeof(System.Reflection.MethodBase).GetMethod("GetMethodFromHandle", new[] { typeof(RuntimeMethodHandle), typeof(RuntimeTypeHandle) }));
        void Add(Instruction i) => il.InsertBefore(first, i);
        Add(il.Create(OpCodes.Ldarg_0));
        Add(il.Create(OpCodes.Ldtoken, method));
        Add(il.Create(OpCodes.Ldtoken, method.DeclaringType));
        Add(il.Create(OpCodes.Call, getMethod));
        Add(il.Create(OpCodes.Ldc_I4, method.Parameters.Count));
        // Arguments travel as a boxed object array and are never serialized. FishNet instead
        // writes each one with a generated serializer.
        Add(il.Create(OpCodes.Newarr, module.TypeSystem.Object));
        for (int i = 0; i < method.Parameters.Count; i++)
        {
            var p = method.Parameters[i];
            Add(il.Create(OpCodes.Dup));
            Add(il.Create(OpCodes.Ldc_I4, i));
            Add(il.Create(OpCodes.Ldarg, p));
            if (IsValue(p.ParameterType)) Add(il.Create(OpCodes.Box, p.ParameterType));
            Add(il.Create(OpCodes.Stelem_Ref));
        }
        // A TargetRpc whose first parameter is not a NetworkConnection gets a null target here.
        // FishNet's code generator requires that connection as the first parameter.
        if (targetRpc && method.Parameters.Count > 0 && method.Parameters[0].ParameterType.FullName == Connection) Add(il.Create(OpCodes.Ldarg, method.Parameters[0]));
        else Add(il.Create(OpCodes.Ldnull));
        Add(il.Create(OpCodes.Call, sent));
        Add(il.Create(OpCodes.Brfalse, first));
        Add(il.Create(OpCodes.Ret));
        body.OptimizeMacros();
    }

    // if (conn == null) conn = NetworkBehaviour.ServerRpcCaller(this, requireOwnership);
    static void Inject(MethodDefinition method, ParameterDefinition conn, MethodReference caller, bool requireOwnership)
    {
        var body = method.Body;
        body.SimplifyMacros();
        var il = body.GetILProcessor();
        var first = body.Instructions[0];
        il.InsertBefore(first, il.Create(OpCodes.Ldarg, conn));
        il.InsertBefore(first, il.Create(OpCodes.Brtrue, first));
        il.InsertBefore(first, il.Create(OpCodes.Ldarg_0));
        il.InsertBefore(first, il.Create(requireOwnership ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0));
        il.InsertBefore(first, il.Create(OpCodes.Call, caller));
        il.InsertBefore(first, il.Create(OpCodes.Starg, conn));
        body.OptimizeMacros();
    }
}
