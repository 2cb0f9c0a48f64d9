// Replacement for a missing library: the API updater's configuration model (type and member
// specs, their spec strings and matching), written from the validator's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// A type or member named by a spec string. Equal references name the same entity.
    /// </summary>
    public interface IEntityReference
    {
        /// <summary>
        /// True when this reference, taken as a pattern, names <paramref name="other"/>.
        /// </summary>
        bool Matches(IEntityReference other);
    }

    /// <summary>
    /// A type spelled as IL spells it: <c>[Assembly] Namespace.Outer/Nested</c>, a generic
    /// definition as <c>Name`1</c> optionally followed by its parameter names (<c>&lt;T&gt;</c>).
    /// </summary>
    public class TypeReferenceSpec : IEntityReference
    {
        public enum TypeSubcomponent
        {
            OmitDotNetTypenames
        }

        private readonly string assembly;

        public TypeReferenceSpec(string assembly, string qualifiedName)
        {
            this.assembly = assembly;
            QualifiedName = qualifiedName;
        }

        /// <summary>
        /// The IL name without the assembly, with generic parameter names when known.
        /// </summary>
        public string QualifiedName { get; }

        public string FullyQualifiedName => assembly == null ? QualifiedName : $"[{assembly}] {QualifiedName}";

        public string EntityName
        {
            get
            {
                var name = ToILQualifiedName();
                return name.Substring(name.LastIndexOfAny(new[] { '.', '/' }) + 1);
            }
        }

        /// <summary>
        /// The name as Cecil's <c>TypeDefinition.FullName</c> spells it: generic parameter names are
        /// dropped, the arity mark stays.
        /// </summary>
        public string ToILQualifiedName()
        {
            var genericStart = QualifiedName.IndexOf('<');
            var isGenericDefinition = genericStart > 0 && char.IsDigit(QualifiedName[genericStart - 1]) && QualifiedName.EndsWith(">");
            return isGenericDefinition ? QualifiedName.Substring(0, genericStart) : QualifiedName;
        }

        public bool IsWildcard() => QualifiedName == "*";

        /// <summary>
        /// The pattern's assembly and generic parameter names, when left out, match anything.
        /// </summary>
        public bool Matches(TypeReferenceSpec other)
        {
            if (other == null)
                return false;
            if (IsWildcard())
                return true;
            if (assembly != null && other.assembly != null && assembly != other.assembly)
                return false;
            if (QualifiedName == other.QualifiedName)
                return true;
            return QualifiedName == ToILQualifiedName() && QualifiedName == other.ToILQualifiedName();
        }

        public bool Matches(IEntityReference other) => Matches(other as TypeReferenceSpec);

        public override bool Equals(object obj) => obj is TypeReferenceSpec other && QualifiedName == other.QualifiedName;

        public override int GetHashCode() => QualifiedName.GetHashCode();

        public override string ToString() => ToILQualifiedName();

        public string ToString(TypeSubcomponent subcomponent) => QualifiedName;
    }

    /// <summary>
    /// A member spelled as Cecil spells a method's full name:
    /// <c>[ElementType ]DeclaringType::Name[(ParamType,ParamType)]</c>. A left out element type is
    /// the wildcard <c>*</c>; a parameter list of <c>(*)</c> stands for the original's.
    /// </summary>
    public class MemberReferenceSpec : IEntityReference
    {
        public MemberReferenceSpec(TypeReferenceSpec declaringType, string memberName, TypeReferenceSpec elementType = null, IList<TypeReferenceSpec> parameterTypes = null)
        {
            DeclaringType = declaringType;
            MemberName = memberName;
            ElementType = elementType ?? "*".ParseType();
            ParameterTypes = parameterTypes;
        }

        public MemberReferenceSpec(MemberReferenceSpec other)
            : this(other.DeclaringType, other.MemberName, other.ElementType, other.ParameterTypes)
        {
        }

        /// <summary>
        /// Null when the spec leaves the declaring type out.
        /// </summary>
        public TypeReferenceSpec DeclaringType { get; }

        public string MemberName { get; }

        public TypeReferenceSpec ElementType { get; }

        /// <summary>
        /// Null for a member that is not a method.
        /// </summary>
        public IList<TypeReferenceSpec> ParameterTypes { get; set; }

        public bool IsMethod => ParameterTypes != null;

        public bool HasSameParameterListAsOriginal() => ParameterTypes?.Count == 1 && ParameterTypes[0].IsWildcard();

        /// <summary>
        /// What the pattern leaves out (declaring type, element type, parameter list) or writes as
        /// <c>*</c> matches anything.
        /// </summary>
        public bool Matches(MemberReferenceSpec other)
        {
            if (other == null)
                return false;
            if (DeclaringType != null && !DeclaringType.Matches(other.DeclaringType))
                return false;
            if (MemberName != "*" && MemberName != other.MemberName)
                return false;
            if (!ElementType.Matches(other.ElementType))
                return false;
            if (!IsMethod || HasSameParameterListAsOriginal())
                return true;
            return other.IsMethod
                && other.ParameterTypes.Count == ParameterTypes.Count
                && ParameterTypes.Zip(other.ParameterTypes, (pattern, parameter) => pattern.Matches(parameter)).All(matches => matches);
        }

        public bool Matches(IEntityReference other) => Matches(other as MemberReferenceSpec);

        public override bool Equals(object obj) => obj is MemberReferenceSpec other && ToString() == other.ToString();

        public override int GetHashCode() => ToString().GetHashCode();

        public override string ToString()
        {
            var elementType = ElementType.IsWildcard() ? string.Empty : ElementType.QualifiedName + " ";
            var declaringType = DeclaringType == null ? string.Empty : DeclaringType + "::";
            var parameters = IsMethod ? "(" + string.Join(",", ParameterTypes.Select(p => p.QualifiedName)) + ")" : string.Empty;
            return elementType + declaringType + MemberName + parameters;
        }
    }

    public static class EntityReferenceParsing
    {
        /// <summary>
        /// Parses <c>[Assembly] Namespace.Name</c>, the assembly part optional.
        /// </summary>
        public static TypeReferenceSpec ParseType(this string spec)
        {
            spec = spec.Trim();
            if (!spec.StartsWith("["))
                return new TypeReferenceSpec(null, spec);

            var assemblyEnd = spec.IndexOf(']');
            return new TypeReferenceSpec(spec.Substring(1, assemblyEnd - 1).Trim(), spec.Substring(assemblyEnd + 1).Trim());
        }

        /// <summary>
        /// Parses <c>[ElementType ]DeclaringType::Name[(ParamType,ParamType)]</c>; a spec without
        /// <c>::</c> is a name alone, optionally with its parameter list.
        /// </summary>
        public static MemberReferenceSpec ParseMember(this string spec)
        {
            spec = spec.Trim();
            var separator = spec.IndexOf("::", StringComparison.Ordinal);
            var name = separator < 0 ? spec : spec.Substring(separator + 2);

            List<TypeReferenceSpec> parameterTypes = null;
            var parametersStart = name.IndexOf('(');
            if (parametersStart >= 0)
            {
                var parameters = name.Substring(parametersStart + 1, name.LastIndexOf(')') - parametersStart - 1);
                parameterTypes = SplitTopLevel(parameters, ',').Select(ParseType).ToList();
                name = name.Substring(0, parametersStart);
            }

            // An assembly part such as "[Asm]" belongs to the type that follows it.
            var types = new List<string>();
            foreach (var part in SplitTopLevel(separator < 0 ? string.Empty : spec.Substring(0, separator), ' '))
            {
                if (types.Count > 0 && types[types.Count - 1].EndsWith("]") && types[types.Count - 1].StartsWith("["))
                    types[types.Count - 1] += " " + part;
                else
                    types.Add(part);
            }

            var declaringType = types.Count > 0 ? types[types.Count - 1].ParseType() : null;
            var elementType = types.Count > 1 ? types[types.Count - 2].ParseType() : null;
            return new MemberReferenceSpec(declaringType, name.Trim(), elementType, parameterTypes);
        }

        /// <summary>
        /// Splits at each separator outside brackets, dropping empty parts.
        /// </summary>
        private static IEnumerable<string> SplitTopLevel(string text, char separator)
        {
            var depth = 0;
            var start = 0;
            for (var i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && "<[(".IndexOf(text[i]) >= 0)
                    depth++;
                else if (i < text.Length && ">])".IndexOf(text[i]) >= 0)
                    depth--;
                else if (i == text.Length || (text[i] == separator && depth == 0))
                {
                    var part = text.Substring(start, i - start).Trim();
                    if (part.Length > 0)
                        yield return part;
                    start = i + 1;
                }
            }
        }
    }
}
