// Stands in for the weaver of AutoProperties.Fody (not served). Each auto-property of a class that
// derives from a class with [GetInterceptor]/[SetInterceptor] methods is rewritten to
//   get => GetValue<T>(typeof(T), ref <backing field>, "Name");
//   set { if (Equals(<backing field>, value)) return; var before = Name;
//         SetValue<T>(typeof(T), ref <backing field>, "Name", value); OnPropertyChanged("Name", before, Name); }
// The notification is raised here, where the class has an OnPropertyChanged(string, object, object).
// A setter written by hand that raises nothing itself (no call to OnPropertyChanged, to a method of
// the class or its bases that raises, or to the same property's base setter) gets one as well:
//   set { var before = Name; <its own body>; OnPropertyChanged("Name", before, Name); }
// The interceptor class's own properties, static, abstract, explicit-interface and indexer
// properties, and setters without a getter are left alone.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

public class ModuleWeaver : BaseModuleWeaver
{
    public override IEnumerable<string> GetAssembliesForScanning() => Enumerable.Empty<string>();

    public override void Execute()
    {
        foreach (var type in ModuleDefinition.GetTypes())
        {
            var getInterceptor = FindMethod(type, x => HasAttribute(x, "AutoProperties.GetInterceptorAttribute"));
            var setInterceptor = FindMethod(type, x => HasAttribute(x, "AutoProperties.SetInterceptorAttribute"));
            if (getInterceptor == null && setInterceptor == null)
                continue;
            var onPropertyChanged = FindMethod(type, x => x.Name == "OnPropertyChanged" && !x.IsStatic
                && string.Join(",", x.Parameters.Select(p => p.ParameterType.FullName)) == "System.String,System.Object,System.Object");
            var self = type.HasGenericParameters ? type.MakeGenericInstanceType(type.GenericParameters.ToArray()) : (TypeReference)type;
            foreach (var property in type.Properties)
            {
                var field = type.Fields.FirstOrDefault(x => x.Name == $"<{property.Name}>k__BackingField" && !x.IsStatic);
                var fieldReference = field == null ? null : new FieldReference(field.Name, field.FieldType, self);
                var getter = property.GetMethod == null ? null : new MethodReference(property.GetMethod.Name, property.PropertyType, self) { HasThis = true };
                if (fieldReference != null && getInterceptor != null && IsAutoAccessor(property.GetMethod))
                {
                    var il = Clear(property.GetMethod!);
                    CallInterceptor(il, getInterceptor, fieldReference, property, false);
                    il.Emit(OpCodes.Ret);
                }
                if (fieldReference != null && setInterceptor != null && IsAutoAccessor(property.SetMethod))
                {
                    var il = Clear(property.SetMethod!);
                    var ret = il.Create(OpCodes.Ret);
                    var before = new VariableDefinition(ModuleDefinition.TypeSystem.Object);
                    if (onPropertyChanged != null && getter != null)
                    {
                        il.Body.Variables.Add(before);
                        il.Body.InitLocals = true;
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Ldfld, fieldReference);
                        il.Emit(OpCodes.Box, property.PropertyType);
                        il.Emit(OpCodes.Ldarg_1);
                        il.Emit(OpCodes.Box, property.PropertyType);
                        il.Emit(OpCodes.Call, ModuleDefinition.ImportReference(ModuleDefinition.TypeSystem.Object.Resolve().Methods.First(x => x.Name == "Equals" && x.IsStatic)));
                        il.Emit(OpCodes.Brtrue, ret);
                        EmitGet(il, getter, property);
                        il.Emit(OpCodes.Stloc, before);
                    }
                    CallInterceptor(il, setInterceptor, fieldReference, property, true);
                    if (onPropertyChanged != null && getter != null)
                    {
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Ldstr, property.Name);
                        il.Emit(OpCodes.Ldloc, before);
                        EmitGet(il, getter, property);
                        il.Emit(OpCodes.Callvirt, ModuleDefinition.ImportReference(onPropertyChanged));
                    }
                    il.Append(ret);
                }
                if (onPropertyChanged != null && getter != null && type != (setInterceptor ?? getInterceptor)!.DeclaringType
                    && NeedsNotification(property, Hierarchy(type)))
                    Notify(property, getter, ModuleDefinition.ImportReference(onPropertyChanged));
            }
        }
    }

    static MethodDefinition? FindMethod(TypeDefinition? type, System.Func<MethodDefinition, bool> match) =>
        type == null ? null : type.Methods.FirstOrDefault(match) ?? FindMethod(type.BaseType?.Resolve(), match);

    static bool HasAttribute(ICustomAttributeProvider member, string name) => member.CustomAttributes.Any(x => x.AttributeType.FullName == name);

    static bool IsAutoAccessor(MethodDefinition? method) =>
        method is { HasBody: true } && HasAttribute(method, "System.Runtime.CompilerServices.CompilerGeneratedAttribute");

    static HashSet<string> Hierarchy(TypeDefinition? type)
    {
        var names = new HashSet<string>();
        for (; type != null; type = type.BaseType?.Resolve())
            names.Add(type.FullName);
        return names;
    }

    static bool NeedsNotification(PropertyDefinition property, HashSet<string> hierarchy) =>
        property.SetMethod is { HasBody: true, IsStatic: false } setter && !IsAutoAccessor(setter)
        && property.GetMethod is { IsStatic: false } && !property.HasParameters && !property.Name.Contains(".")
        && !property.PropertyType.IsByReference && !Raises(setter, setter.Name, hierarchy, new HashSet<MethodDefinition>());

    // Whether the method calls OnPropertyChanged, the same property's setter of a base class, or a
    // method of the class or its bases (not a property accessor) that does.
    static bool Raises(MethodDefinition method, string setterName, HashSet<string> hierarchy, HashSet<MethodDefinition> seen) =>
        seen.Add(method) && method.HasBody && method.Body.Instructions.Any(x => x.Operand is MethodReference called
            && (called.Name == "OnPropertyChanged" || hierarchy.Contains(called.DeclaringType.GetElementType().FullName)
                && (called.Name == setterName || called.Resolve() is { IsGetter: false, IsSetter: false } target
                    && Raises(target, setterName, hierarchy, seen))));

    void Notify(PropertyDefinition property, MethodReference getter, MethodReference onPropertyChanged)
    {
        var body = property.SetMethod!.Body;
        body.SimplifyMacros();
        var il = body.GetILProcessor();
        var before = new VariableDefinition(ModuleDefinition.TypeSystem.Object);
        body.Variables.Add(before);
        foreach (var ret in body.Instructions.Where(x => x.OpCode == OpCodes.Ret).ToList())
        {
            // The ret becomes the first instruction of the notification, so branches to it still land there.
            ret.OpCode = OpCodes.Ldarg_0;
            ret.Operand = null;
            var next = ret;
            foreach (var instruction in new[] { il.Create(OpCodes.Ldstr, property.Name), il.Create(OpCodes.Ldloc, before),
                il.Create(OpCodes.Ldarg_0), il.Create(OpCodes.Callvirt, getter), il.Create(OpCodes.Box, property.PropertyType),
                il.Create(OpCodes.Callvirt, onPropertyChanged), il.Create(OpCodes.Ret) })
            {
                il.InsertAfter(next, instruction);
                next = instruction;
            }
        }
        var first = body.Instructions[0];
        il.InsertBefore(first, il.Create(OpCodes.Ldarg_0));
        il.InsertBefore(first, il.Create(OpCodes.Callvirt, getter));
        il.InsertBefore(first, il.Create(OpCodes.Box, property.PropertyType));
        il.InsertBefore(first, il.Create(OpCodes.Stloc, before));
        body.OptimizeMacros();
    }

    static ILProcessor Clear(MethodDefinition method)
    {
        method.Body.Instructions.Clear();
        method.DebugInformation.SequencePoints.Clear();
        return method.Body.GetILProcessor();
    }

    static void EmitGet(ILProcessor il, MethodReference getter, PropertyDefinition property)
    {
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Callvirt, getter);
        il.Emit(OpCodes.Box, property.PropertyType);
    }

    void CallInterceptor(ILProcessor il, MethodDefinition interceptor, FieldReference field, PropertyDefinition property, bool isSetter)
    {
        var getTypeFromHandle = interceptor.Parameters[0].ParameterType.Resolve().Methods.First(x => x.Name == "GetTypeFromHandle");
        var call = new GenericInstanceMethod(ModuleDefinition.ImportReference(interceptor));
        call.GenericArguments.Add(property.PropertyType);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldtoken, property.PropertyType);
        il.Emit(OpCodes.Call, ModuleDefinition.ImportReference(getTypeFromHandle));
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldflda, field);
        il.Emit(OpCodes.Ldstr, property.Name);
        if (isSetter)
            il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Call, call);
    }
}
