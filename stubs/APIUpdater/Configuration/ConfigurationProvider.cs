// Replacement for a missing library: the API updater's rule collection, read from the two rule
// attributes of .NET assemblies.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Unity.Cecil.Visitor;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// The rules to apply, all of them and grouped by the kinds the updater looks up.
    /// </summary>
    public class ConfigurationProvider
    {
        public ConfigurationProvider(IUpdateStepConfig[] configs)
        {
            All = configs;
            TypesToReplace = configs.OfType<TypeReferenceUpdateConfig>().ToList();
            MemberReferencesToReplace = configs.OfType<MemberReferenceReplacementConfig>().ToList();
        }

        public IList<IUpdateStepConfig> All { get; }

        public IList<TypeReferenceUpdateConfig> TypesToReplace { get; }

        public IList<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; }
    }

    public static class ConfigurationProviderExtensions
    {
        /// <summary>
        /// Reads the rules of each assembly, resolving its references from <paramref name="references"/>.
        /// </summary>
        /// <returns>Null when no assembly declares a rule.</returns>
        public static ConfigurationProvider ComputeConfigurationProvider(this IEnumerable<string> assemblyPaths, IAPIUpdaterListener listener, string[] references)
        {
            var resolver = new DefaultAssemblyResolver();
            foreach (var directory in references.Select(Path.GetDirectoryName).Distinct())
                resolver.AddSearchDirectory(directory);

            var configs = new List<IUpdateStepConfig>();
            foreach (var assemblyPath in assemblyPaths)
            {
                using var assembly = AssemblyDefinition.ReadAssembly(assemblyPath, new ReaderParameters { AssemblyResolver = resolver });
                var before = configs.Count;
                assembly.Accept(new ConfigurationCollector(configs));
                listener?.Log(LogLevel.Info, $"{configs.Count - before} update configurations found in {assemblyPath}");
            }

            return configs.Count == 0 ? null : new ConfigurationProvider(configs.ToArray());
        }
    }

    /// <summary>
    /// Adds a rule for each <c>[PreviousNamespace]</c> and <c>[ReplacedBy]</c> attribute it visits;
    /// both are recognised by the simple name of their type, in any namespace.
    /// </summary>
    public class ConfigurationCollector : Visitor
    {
        private readonly List<IUpdateStepConfig> configs;

        public ConfigurationCollector(List<IUpdateStepConfig> configs)
        {
            this.configs = configs;
        }

        public override void Visit(TypeDefinition type)
        {
            var previousNamespace = AttributeArgument(type, "PreviousNamespaceAttribute");
            if (previousNamespace != null)
                configs.Add(new MoveToNamespaceConfig((previousNamespace + "." + type.Name).ParseType(), type.Namespace, type.AsReferenceSpec()));

            var replacement = AttributeArgument(type, "ReplacedByAttribute");
            if (replacement != null)
                configs.Add(new TypeReferenceUpdateConfig(type.AsReferenceSpec(), replacement.ParseType()));
        }

        public override void Visit(FieldDefinition field) => AddMemberUpdate(field, field.AsReferenceSpec());

        public override void Visit(PropertyDefinition property) => AddMemberUpdate(property, property.AsReferenceSpec());

        // The event's type is left out, so the generated tests name the handler type from the event
        // definition itself.
        public override void Visit(EventDefinition @event) => AddMemberUpdate(@event, new MemberReferenceSpec(@event.DeclaringType.AsReferenceSpec(), @event.Name));

        public override void Visit(MethodDefinition method) => AddMemberUpdate(method, method.AsReferenceSpec());

        /// <summary>
        /// A target without a declaring type keeps the source's; a method's target without a
        /// parameter list keeps the source's list, and one that leaves some of the source's
        /// parameters out is a signature change.
        /// </summary>
        private void AddMemberUpdate(IMemberDefinition member, MemberReferenceSpec source)
        {
            var replacement = AttributeArgument(member, "ReplacedByAttribute");
            if (replacement == null)
                return;

            var parsed = replacement.ParseMember();
            var parameterTypes = parsed.ParameterTypes ?? (source.IsMethod ? new List<TypeReferenceSpec> { "*".ParseType() } : null);
            var target = new MemberReferenceSpec(parsed.DeclaringType ?? source.DeclaringType, parsed.MemberName, parsed.ElementType, parameterTypes);

            var removals = RemovedParameters(source, target);
            configs.Add(removals == null ? new MemberReferenceReplacementConfig(source, target) : new MethodSignatureChangeConfig(source, target, removals));
        }

        /// <summary>
        /// The indices of the source's parameters that the target leaves out, matched left to
        /// right; null unless the target's list is the source's with some left out.
        /// </summary>
        private static IList<int> RemovedParameters(MemberReferenceSpec source, MemberReferenceSpec target)
        {
            if (!source.IsMethod || !target.IsMethod || target.HasSameParameterListAsOriginal() || target.ParameterTypes.Count >= source.ParameterTypes.Count)
                return null;

            var removals = new List<int>();
            var kept = 0;
            for (var i = 0; i < source.ParameterTypes.Count; i++)
            {
                if (kept < target.ParameterTypes.Count && target.ParameterTypes[kept].Matches(source.ParameterTypes[i]))
                    kept++;
                else
                    removals.Add(i);
            }
            return kept == target.ParameterTypes.Count ? removals : null;
        }

        private static string AttributeArgument(ICustomAttributeProvider provider, string attributeName)
        {
            var attribute = provider.CustomAttributes.FirstOrDefault(a => a.AttributeType.Name == attributeName && a.HasConstructorArguments);
            return attribute?.ConstructorArguments[0].Value as string;
        }
    }
}
