// Replacement for a missing library: the API updater's helpers over Mono.Cecil definitions.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;

namespace APIUpdater.Framework.Util
{
    public static class CecilExtensions
    {
        /// <summary>
        /// The spec of a type, named as Cecil's <c>FullName</c>; a generic definition's spec
        /// carries its parameter names.
        /// </summary>
        public static TypeReferenceSpec AsReferenceSpec(this TypeReference type)
        {
            var name = type.FullName;
            if (type is TypeDefinition definition && definition.HasGenericParameters && definition.Name.Contains('`'))
                name += "<" + string.Join(",", definition.GenericParameters.Select(p => p.Name)) + ">";

            var assembly = type.Scope switch
            {
                AssemblyNameReference reference => reference.Name,
                ModuleDefinition module => module.Assembly?.Name.Name,
                _ => null
            };
            return new TypeReferenceSpec(assembly, name);
        }

        public static MemberReferenceSpec AsReferenceSpec(this FieldDefinition field) => MemberSpec(field, null);

        public static MemberReferenceSpec AsReferenceSpec(this PropertyDefinition property) => MemberSpec(property, null);

        public static MemberReferenceSpec AsReferenceSpec(this MethodDefinition method) => MemberSpec(method, method.Parameters.Select(p => p.ParameterType.AsReferenceSpec()).ToList());

        private static MemberReferenceSpec MemberSpec(IMemberDefinition member, IList<TypeReferenceSpec> parameterTypes)
        {
            return new MemberReferenceSpec(member.DeclaringType.AsReferenceSpec(), member.Name, member.GetElementType().AsReferenceSpec(), parameterTypes);
        }

        /// <summary>
        /// A type is static when it is abstract and sealed; a property or an event when its
        /// accessor is.
        /// </summary>
        public static bool IsStatic(this IMemberDefinition member)
        {
            switch (member)
            {
                case TypeDefinition type:
                    return type.IsAbstract && type.IsSealed;
                case FieldDefinition field:
                    return field.IsStatic;
                default:
                    return AccessorOf(member).IsStatic;
            }
        }

        /// <summary>
        /// The field, property or event type, or the method's return type.
        /// </summary>
        public static TypeReference GetElementType(this IMemberDefinition member)
        {
            switch (member)
            {
                case FieldDefinition field:
                    return field.FieldType;
                case PropertyDefinition property:
                    return property.PropertyType;
                case EventDefinition @event:
                    return @event.EventType;
                case MethodDefinition method:
                    return method.ReturnType;
                default:
                    return null;
            }
        }

        public static bool IsExtensionMethod(this IMemberDefinition member)
        {
            return member is MethodDefinition method && method.IsStatic && method.HasParameters &&
                   method.CustomAttributes.Any(a => a.AttributeType.FullName == "System.Runtime.CompilerServices.ExtensionAttribute");
        }

        /// <summary>
        /// True for an extension method whose receiver is the type or one of its base types.
        /// </summary>
        public static bool IsExtensionMethodFor(this IMemberDefinition member, TypeDefinition type)
        {
            if (!member.IsExtensionMethod())
                return false;

            var receiver = ((MethodDefinition)member).Parameters[0].ParameterType.FullName;
            for (TypeReference current = type; current != null; current = current.Resolve()?.BaseType)
            {
                if (current.FullName == receiver)
                    return true;
            }
            return false;
        }

        public static bool IsProtectedOrProtectedInternal(this IMemberDefinition member)
        {
            var access = AccessOf(member);
            return access == MethodAttributes.Family || access == MethodAttributes.FamORAssem;
        }

        /// <summary>
        /// The member's accessibility as C# keywords.
        /// </summary>
        public static string GetAccessibility(this IMemberDefinition member)
        {
            switch (AccessOf(member))
            {
                case MethodAttributes.Public:
                    return "public";
                case MethodAttributes.Family:
                    return "protected";
                case MethodAttributes.Assembly:
                    return "internal";
                case MethodAttributes.FamORAssem:
                    return "protected internal";
                default:
                    return "private";
            }
        }

        /// <summary>
        /// The outermost type declaring this one, whose <c>Namespace</c> holds it.
        /// </summary>
        public static TypeDefinition NamespaceProviderFor(this TypeDefinition type)
        {
            while (type.DeclaringType != null)
                type = type.DeclaringType;
            return type;
        }

        /// <summary>
        /// Turns an IL type name into C#: nested types joined with '.', arity marks dropped.
        /// </summary>
        public static string ILToSourceCodeName(this string name) => name.RemoveILRankInformation().Replace('/', '.');

        /// <summary>
        /// Drops the arity marks (<c>`1</c>) of generic type names.
        /// </summary>
        public static string RemoveILRankInformation(this string name) => Regex.Replace(name, @"`\d+", string.Empty);

        // Field and method access flags share their values, so one mask reads both.
        private static MethodAttributes AccessOf(IMemberDefinition member)
        {
            var attributes = member is FieldDefinition field ? (int)field.Attributes : (int)AccessorOf(member).Attributes;
            return (MethodAttributes)attributes & MethodAttributes.MemberAccessMask;
        }

        private static MethodDefinition AccessorOf(IMemberDefinition member)
        {
            switch (member)
            {
                case PropertyDefinition property:
                    return property.GetMethod ?? property.SetMethod;
                case EventDefinition @event:
                    return @event.AddMethod;
                default:
                    return (MethodDefinition)member;
            }
        }
    }
}
