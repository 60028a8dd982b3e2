// Stands in for NGO's RPC code generation: rewrites a compiled assembly so that every method carrying
// Unity.Netcode.RpcAttribute starts with
//     if (!NetworkManager.BeginRpc(this, "MethodName", new object[] { arg0, arg1, ... })) return;
// which records the call and skips the body on peers the RPC is not sent to (see stubs/Engine/Netcode.cs).
// Usage: Weaver <assembly.dll> <reference folder> [<reference folder> ...]
// Running it twice is harmless: a marker type tells a woven assembly apart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace Weaver
{
    public static class Program
    {
        private const string RpcAttributeName = "Unity.Netcode.RpcAttribute";
        private const string NetworkBehaviourName = "Unity.Netcode.NetworkBehaviour";
        private const string NetworkManagerName = "Unity.Netcode.NetworkManager";
        private const string HookName = "BeginRpc";
        private const string MarkerName = "<RpcWoven>";

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Weaver <assembly.dll> <reference folder> [<reference folder> ...]");
                return 2;
            }
            try
            {
                return Weave(Path.GetFullPath(args[0]), args.Skip(1).ToArray());
            }
            catch (WeaveException e)
            {
                // MSBuild shows "error" lines in this form as build errors.
                Console.Error.WriteLine(args[0] + ": error RPCWEAVE: " + e.Message);
                return 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(args[0] + ": error RPCWEAVE: " + e);
                return 1;
            }
        }

        private static int Weave(string assemblyPath, string[] referenceFolders)
        {
            string pdbPath = Path.ChangeExtension(assemblyPath, ".pdb");
            bool hasPdb = File.Exists(pdbPath);
            // Written to memory first: the files are replaced only once weaving has fully succeeded.
            var newAssembly = new MemoryStream();
            var newPdb = new MemoryStream();
            int woven;

            using (var resolver = new DefaultAssemblyResolver())
            {
                resolver.AddSearchDirectory(Path.GetDirectoryName(assemblyPath));
                foreach (string folder in referenceFolders)
                {
                    if (Directory.Exists(folder))
                    {
                        resolver.AddSearchDirectory(Path.GetFullPath(folder));
                    }
                }
                var readerParameters = new ReaderParameters
                {
                    AssemblyResolver = resolver,
                    ReadSymbols = hasPdb,
                    // Read it all now so the files are not held open when they are replaced.
                    InMemory = true
                };
                using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(assemblyPath, readerParameters))
                {
                    ModuleDefinition module = assembly.MainModule;
                    if (module.Types.Any(t => t.Name == MarkerName))
                    {
                        Console.WriteLine("Weaver: " + Path.GetFileName(assemblyPath) + " is already woven");
                        return 0;
                    }
                    List<MethodDefinition> rpcs = module.GetTypes()
                        .SelectMany(t => t.Methods)
                        .Where(m => m.CustomAttributes.Any(a => a.AttributeType.FullName == RpcAttributeName))
                        .ToList();
                    if (rpcs.Count == 0)
                    {
                        Console.WriteLine("Weaver: no [Rpc] methods in " + Path.GetFileName(assemblyPath));
                        return 0;
                    }
                    MethodReference hook = ImportHook(module, rpcs[0]);
                    foreach (MethodDefinition method in rpcs)
                    {
                        AddPrologue(module, method, hook);
                    }
                    module.Types.Add(new TypeDefinition("", MarkerName,
                        TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed,
                        module.TypeSystem.Object));
                    var writerParameters = new WriterParameters { WriteSymbols = hasPdb };
                    if (hasPdb)
                    {
                        // Portable, as the compiler wrote it; via a stream so the dll names X.pdb, not a temp file.
                        writerParameters.SymbolWriterProvider = new PortablePdbWriterProvider();
                        writerParameters.SymbolStream = newPdb;
                    }
                    assembly.Write(newAssembly, writerParameters);
                    woven = rpcs.Count;
                }
            }

            File.WriteAllBytes(assemblyPath, newAssembly.ToArray());
            if (hasPdb)
            {
                File.WriteAllBytes(pdbPath, newPdb.ToArray());
            }
            Console.WriteLine("Weaver: wove " + woven + " [Rpc] method(s) in " + Path.GetFileName(assemblyPath));
            return 0;
        }

        // NetworkManager.BeginRpc lives beside RpcAttribute, so it is found through the attribute's assembly.
        private static MethodReference ImportHook(ModuleDefinition module, MethodDefinition anyRpc)
        {
            CustomAttribute attribute = anyRpc.CustomAttributes.First(a => a.AttributeType.FullName == RpcAttributeName);
            TypeDefinition attributeType = TryResolve(attribute.AttributeType);
            if (attributeType == null)
            {
                throw new WeaveException("cannot find the assembly of " + RpcAttributeName + "; pass its folder");
            }
            TypeDefinition manager = attributeType.Module.GetType(NetworkManagerName);
            MethodDefinition hook = manager?.Methods.FirstOrDefault(m => m.Name == HookName && m.IsStatic
                && m.Parameters.Count == 3 && m.ReturnType.FullName == "System.Boolean");
            if (hook == null)
            {
                throw new WeaveException("no static bool " + NetworkManagerName + "." + HookName + "(...) in "
                    + attributeType.Module.Name);
            }
            return module.ImportReference(hook);
        }

        private static void AddPrologue(ModuleDefinition module, MethodDefinition method, MethodReference hook)
        {
            string name = method.DeclaringType.FullName + "." + method.Name;
            // Netcode for GameObjects' own checks reject an RPC method whose name does not end in
            // Rpc; these checks accept any name.
            if (method.IsStatic || !method.HasBody)
            {
                throw new WeaveException(name + ": an [Rpc] method must be an instance method with a body");
            }
            if (method.ReturnType.FullName != "System.Void")
            {
                throw new WeaveException(name + ": an [Rpc] method must return void");
            }
            if (method.Parameters.Any(p => p.ParameterType.IsByReference))
            {
                throw new WeaveException(name + ": an [Rpc] method cannot take ref or out parameters");
            }
            if (!DerivesFromNetworkBehaviour(method.DeclaringType))
            {
                throw new WeaveException(name + ": an [Rpc] method must be declared in a NetworkBehaviour");
            }

            MethodBody body = method.Body;
            // Long branch forms while editing; OptimizeMacros shortens what fits afterwards.
            body.SimplifyMacros();
            Instruction first = body.Instructions[0];
            ILProcessor il = body.GetILProcessor();
            // Arguments reach the hook boxed in an object array, while Netcode for GameObjects'
            // own RPC code generation writes each argument into a FastBufferWriter and reports an
            // error for a parameter type it cannot serialize; no parameter type is checked here.
            var prologue = new List<Instruction>
            {
                il.Create(OpCodes.Ldarg_0),
                il.Create(OpCodes.Ldstr, method.Name),
                il.Create(OpCodes.Ldc_I4, method.Parameters.Count),
                il.Create(OpCodes.Newarr, module.TypeSystem.Object)
            };
            for (int i = 0; i < method.Parameters.Count; i++)
            {
                ParameterDefinition parameter = method.Parameters[i];
                prologue.Add(il.Create(OpCodes.Dup));
                prologue.Add(il.Create(OpCodes.Ldc_I4, i));
                prologue.Add(il.Create(OpCodes.Ldarg, parameter));
                if (parameter.ParameterType.IsValueType || parameter.ParameterType.IsGenericParameter)
                {
                    prologue.Add(il.Create(OpCodes.Box, parameter.ParameterType));
                }
                prologue.Add(il.Create(OpCodes.Stelem_Ref));
            }
            prologue.Add(il.Create(OpCodes.Call, hook));
            prologue.Add(il.Create(OpCodes.Brtrue, first));
            prologue.Add(il.Create(OpCodes.Ret));
            // Branches in the body that target its first instruction keep doing so: they skip the prologue.
            foreach (Instruction instruction in prologue)
            {
                il.InsertBefore(first, instruction);
            }
            body.OptimizeMacros();
        }

        private static bool DerivesFromNetworkBehaviour(TypeDefinition type)
        {
            TypeReference current = type.BaseType;
            while (current != null)
            {
                if (current.FullName == NetworkBehaviourName)
                {
                    return true;
                }
                TypeDefinition resolved = TryResolve(current);
                if (resolved == null)
                {
                    // A base we cannot see (a reference folder missing): trust the compiler's user.
                    Console.WriteLine("Weaver: warning: cannot resolve " + current.FullName + "; assuming a NetworkBehaviour");
                    return true;
                }
                current = resolved.BaseType;
            }
            return false;
        }

        private static TypeDefinition TryResolve(TypeReference type)
        {
            try
            {
                return type.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }
    }

    public class WeaveException : Exception
    {
        public WeaveException(string message)
            : base(message)
        {
        }
    }
}
