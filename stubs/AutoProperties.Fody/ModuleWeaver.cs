// Stands in for the weaver of AutoProperties.Fody (not served). Each auto-property of a class that
// derives from a class with [GetInterceptor]/[SetInterceptor] methods is rewritten to
//   get => GetValue<T>(typeof(T), ref <backing field>, "Name");
//   set { if (Equals(<backing field>, value)) return; var before = Name;
//         SetValue<T>(typeof(T), ref <backing field>, "Name", value); OnPropertyChanged("Name", before, Name); }
// The notification is raised here, for the rewritten properties only, where the class has an
// OnPropertyChanged(string, object, object); setters written by hand already raise their own.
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
                var field = type.Fields.FirstOrDefault(x => x.Name == $"<{property.Name}>k__BackingField");
                if (field == null || field.IsStatic)
                    continue;
                var fieldReference = new FieldReference(field.Name, field.FieldType, self);
                var getter = property.GetMethod == null ? null : new MethodReference(property.GetMethod.Name, property.PropertyType, self) { HasThis = true };
                if (getInterceptor != null && IsAutoAccessor(property.GetMethod))
                {
                    var il = Clear(property.GetMethod!);
                    CallInterceptor(il, getInterceptor, fieldReference, property, false);
                    il.Emit(OpCodes.Ret);
                }
                if (setInterceptor != null && IsAutoAccessor(property.SetMethod))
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
            }
        }
    }

    static MethodDefinition? FindMethod(TypeDefinition? type, System.Func<MethodDefinition, bool> match) =>
        type == null ? null : type.Methods.FirstOrDefault(match) ?? FindMethod(type.BaseType?.Resolve(), match);

    static bool HasAttribute(ICustomAttributeProvider member, string name) => member.CustomAttributes.Any(x => x.AttributeType.FullName == name);

    static bool IsAutoAccessor(MethodDefinition? method) =>
        method is { HasBody: true } && HasAttribute(method, "System.Runtime.CompilerServices.CompilerGeneratedAttribute");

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
