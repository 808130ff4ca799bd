// Stand-in for Photon Fusion's IL weaver: run over a compiled assembly, it gives every [Networked]
// property without storage of its own (a getter only, such as "NetworkDictionary<int, int> X =>
// default;") storage kept per behaviour, and puts a gate at the top of every [Rpc] method that
// decides whether the body runs on this player (Fusion.NetworkBehaviourUtils). An assembly is
// woven once; a woven one is left alone.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

static class Program
{
    const string Marker = "<FusionStandInWoven>";

    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Weaver ASSEMBLY [REFERENCE_FOLDER ...]");
            return 2;
        }
        string path = args[0];
        string pdb = Path.ChangeExtension(path, ".pdb");
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        foreach (string folder in args.Skip(1).Where(Directory.Exists)) resolver.AddSearchDirectory(folder);
        bool symbols = File.Exists(pdb);
        var reading = new ReaderParameters { AssemblyResolver = resolver, ReadSymbols = symbols };
        if (symbols) reading.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb));
        using (ModuleDefinition module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path)), reading))
        {
            if (module.Types.Any(t => t.Name == Marker))
            {
                Console.WriteLine("Weaver: " + Path.GetFileName(path) + " is woven already");
                return 0;
            }
            AssemblyNameReference fusion = module.AssemblyReferences.FirstOrDefault(a => a.Name == "Fusion");
            int properties = 0, rpcs = 0;
            if (fusion != null)
            {
                var weaver = new Weaving(module, fusion);
                foreach (TypeDefinition type in module.GetTypes().ToArray())
                {
                    foreach (PropertyDefinition property in type.Properties)
                    {
                        if (weaver.WeaveProperty(property)) properties++;
                    }
                    foreach (MethodDefinition method in type.Methods)
                    {
                        if (weaver.WeaveRpc(method)) rpcs++;
                    }
                }
            }
            module.Types.Add(new TypeDefinition("", Marker, TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
            module.Write(path, new WriterParameters { WriteSymbols = symbols });
            Console.WriteLine("Weaver: " + Path.GetFileName(path) + ": " + properties + " [Networked] properties given storage, " + rpcs + " [Rpc] methods gated");
        }
        return 0;
    }
}

sealed class Weaving
{
    readonly ModuleDefinition module;
    readonly TypeReference behaviourType;
    readonly TypeReference infoType;
    readonly MethodReference gate;
    readonly MethodReference infoFor;
    readonly MethodReference storage;

    public Weaving(ModuleDefinition module, AssemblyNameReference fusion)
    {
        this.module = module;
        behaviourType = new TypeReference("Fusion", "NetworkBehaviour", module, fusion, false);
        infoType = new TypeReference("Fusion", "RpcInfo", module, fusion, true);
        var utils = new TypeReference("Fusion", "NetworkBehaviourUtils", module, fusion, false);

        gate = new MethodReference("RpcGate", module.TypeSystem.Boolean, utils) { HasThis = false };
        gate.Parameters.Add(new ParameterDefinition(behaviourType));
        gate.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
        gate.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));

        infoFor = new MethodReference("RpcInfoFor", infoType, utils) { HasThis = false };
        infoFor.Parameters.Add(new ParameterDefinition(behaviourType));

        storage = new MethodReference("GetStorage", module.TypeSystem.Void, utils) { HasThis = false };
        var t = new GenericParameter("T", storage);
        storage.GenericParameters.Add(t);
        storage.ReturnType = t;
        storage.Parameters.Add(new ParameterDefinition(behaviourType));
        storage.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
    }

    static bool Has(ICustomAttributeProvider member, string attribute) =>
        member.HasCustomAttributes && member.CustomAttributes.Any(a => a.AttributeType.FullName == attribute);

    /// <summary>A [Networked] instance property with a getter only (not a ref): its getter returns the stand-in's storage.</summary>
    public bool WeaveProperty(PropertyDefinition property)
    {
        MethodDefinition getter = property.GetMethod;
        // Only getter-only [Networked] properties are rewritten here. A property with a setter
        // keeps its compiled body and backing field. Fusion's weaver, by contrast, also rewrites
        // get/set [Networked] properties to use the network state buffer.
        if (!Has(property, "Fusion.NetworkedAttribute") || getter == null || property.SetMethod != null) return false;
        if (getter.IsStatic || !getter.HasBody || property.PropertyType.IsByReference || property.HasParameters) return false;
        var call = new GenericInstanceMethod(storage);
        call.GenericArguments.Add(property.PropertyType);
        MethodBody body = getter.Body;
        body.Instructions.Clear();
        body.Variables.Clear();
        body.ExceptionHandlers.Clear();
        ILProcessor il = body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldstr, property.Name);
        il.Emit(OpCodes.Call, call);
        il.Emit(OpCodes.Ret);
        return true;
    }

    /// <summary>
    /// An [Rpc] instance method returning void: first the gate with the behaviour, the method's
    /// name and the boxed arguments; when it says no, return; an RpcInfo parameter then gets the
    /// call's RpcInfo.
    /// </summary>
    public bool WeaveRpc(MethodDefinition method)
    {
        // Static [Rpc] methods are left ungated here. Fusion also accepts static RPCs that take a
        // NetworkRunner as their first parameter.
        if (!Has(method, "Fusion.RpcAttribute") || method.IsStatic || !method.HasBody) return false;
        if (method.ReturnType.MetadataType != MetadataType.Void)
        {
            Console.Error.WriteLine("Weaver: warning: [Rpc] " + method.FullName + " does not return void; not gated");
            return false;
        }
        MethodBody body = method.Body;
        body.SimplifyMacros();
        ILProcessor il = body.GetILProcessor();
        Instruction first = body.Instructions[0];
        var code = new System.Collections.Generic.List<Instruction>
        {
            il.Create(OpCodes.Ldarg_0),
            il.Create(OpCodes.Ldstr, method.Name),
            il.Create(OpCodes.Ldc_I4, method.Parameters.Count),
            il.Create(OpCodes.Newarr, module.TypeSystem.Object),
        };
        foreach (ParameterDefinition p in method.Parameters)
        {
            code.Add(il.Create(OpCodes.Dup));
            code.Add(il.Create(OpCodes.Ldc_I4, p.Index));
            code.Add(il.Create(OpCodes.Ldarg, p));
            TypeReference type = p.ParameterType;
            if (type.IsByReference) throw new InvalidOperationException("[Rpc] " + method.FullName + ": ref parameters are not supported");
            if (type.IsValueType || type.IsGenericParameter) code.Add(il.Create(OpCodes.Box, type));
            code.Add(il.Create(OpCodes.Stelem_Ref));
        }
        code.Add(il.Create(OpCodes.Call, gate));
        code.Add(il.Create(OpCodes.Brtrue, first));
        code.Add(il.Create(OpCodes.Ret));
        ParameterDefinition info = method.Parameters.LastOrDefault(p => p.ParameterType.FullName == "Fusion.RpcInfo");
        if (info != null)
        {
            var store = new System.Collections.Generic.List<Instruction>
            {
                il.Create(OpCodes.Ldarg_0),
                il.Create(OpCodes.Call, infoFor),
                il.Create(OpCodes.Starg, info),
            };
            Instruction body0 = store[0];
            code[code.Count - 2] = il.Create(OpCodes.Brtrue, body0);
            code.AddRange(store);
        }
        foreach (Instruction i in code) il.InsertBefore(first, i);
        body.OptimizeMacros();
        return true;
    }
}
