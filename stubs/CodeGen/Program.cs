// Stand-in for FishNet's code generator (FishNet.CodeGenerating): gives each [ServerRpc] method its caller's connection.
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

        MethodReference caller = null;
        int count = 0;
        foreach (var type in module.GetTypes().ToList())
            foreach (var method in type.Methods)
            {
                var attr = method.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == ServerRpc);
                if (attr == null || !method.HasBody || method.IsStatic || method.Parameters.Count == 0) continue;
                var conn = method.Parameters[method.Parameters.Count - 1];
                if (conn.ParameterType.FullName != Connection) continue;
                if (!IsNetworkBehaviour(type)) { Console.Error.WriteLine($"CodeGen: warning: {method.FullName} is not on a NetworkBehaviour; skipped"); continue; }
                if (caller == null)
                {
                    var def = conn.ParameterType.Resolve()?.Module.GetType(Behaviour)?.Methods.FirstOrDefault(m => m.Name == "ServerRpcCaller" && m.IsStatic && m.Parameters.Count == 2);
                    if (def == null) { Console.Error.WriteLine($"CodeGen: warning: {Behaviour}.ServerRpcCaller(NetworkBehaviour, bool) not found; {path} left as it is"); return 0; }
                    caller = module.ImportReference(def);
                }
                bool requireOwnership = true;
                foreach (var named in attr.Properties.Concat(attr.Fields))
                    if (named.Name == "RequireOwnership") requireOwnership = (bool)named.Argument.Value;
                Inject(method, conn, caller, requireOwnership);
                count++;
            }

        module.Types.Add(new TypeDefinition("", Marker, TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
        asm.Write(path, new WriterParameters { WriteSymbols = symbols });
        Console.WriteLine($"CodeGen: {Path.GetFileName(path)}: caller connection given to {count} [ServerRpc] method(s)");
        return 0;
    }

    static bool IsNetworkBehaviour(TypeDefinition type)
    {
        for (var t = type.BaseType; t != null; t = t.Resolve()?.BaseType)
            if (t.FullName == Behaviour) return true;
        return false;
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
