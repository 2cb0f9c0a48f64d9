// Replacement for a missing library: the API updater's configuration validator.
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Rocks;

namespace APIUpdater.Framework.Configuration.Validator
{
    /// <summary>
    /// Checks that the target of each rule resolves in the given assemblies.
    /// </summary>
    public class ConfigurationValidator
    {
        private readonly ConfigurationProvider provider;
        private readonly ILookup<string, TypeDefinition> types;
        private readonly IList<IEntityReference> whitelist;

        /// <param name="assemblies">The assemblies the targets are resolved in.</param>
        /// <param name="whitelist">Rules whose source an entry matches are not checked.</param>
        public ConfigurationValidator(ConfigurationProvider provider, IList<AssemblyDefinition> assemblies, IList<string> assemblyPaths, IList<IEntityReference> whitelist)
        {
            this.provider = provider;
            this.whitelist = whitelist;
            types = assemblies.SelectMany(a => a.Modules).SelectMany(m => m.GetAllTypes()).ToLookup(t => t.FullName);
        }

        /// <summary>
        /// One entry for each invalid rule, naming the rule and what did not resolve.
        /// </summary>
        public IList<string> InvalidEntries { get; } = new List<string>();

        public int Ignored { get; private set; }

        public bool IsValid()
        {
            InvalidEntries.Clear();
            Ignored = 0;
            foreach (var config in provider.All)
            {
                if (whitelist.Any(entry => entry.Matches(config.UntypedSource)))
                {
                    Ignored++;
                    continue;
                }

                var unresolved = Unresolved(config);
                if (unresolved != null)
                    InvalidEntries.Add($"{config}: {unresolved}");
            }
            return InvalidEntries.Count == 0;
        }

        /// <returns>What did not resolve, or null when the rule's target does.</returns>
        private string Unresolved(IUpdateStepConfig config)
        {
            switch (config)
            {
                case MoveToNamespaceConfig move:
                    return TypeFor(move.Updated) == null ? $"Moved type '{move.Updated.FullyQualifiedName}' not found." : null;
                case TypeReferenceUpdateConfig typeUpdate:
                    return TypeFor(typeUpdate.Target) == null ? $"Target type '{typeUpdate.Target.FullyQualifiedName}' not found." : null;
                case MemberReferenceReplacementConfig replacement:
                    return MemberFor(replacement.Source, replacement.Target);
                case MethodSignatureChangeConfig signatureChange:
                    return MemberFor(signatureChange.Source, signatureChange.Updated);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Looks the target up on its declaring type, or on the type that replaces it; a
        /// <c>(*)</c> parameter list stands for the source's, its types replaced as the rules say.
        /// </summary>
        private string MemberFor(MemberReferenceSpec source, MemberReferenceSpec target)
        {
            var declaringTypeSpec = ReplacementFor(target.DeclaringType);
            var declaringType = TypeFor(declaringTypeSpec);
            if (declaringType == null)
                return $"Target member's declaring type '{declaringTypeSpec.FullyQualifiedName}' not found.";

            bool found;
            if (target.IsMethod)
            {
                var parameterTypes = target.HasSameParameterListAsOriginal() ? source.ParameterTypes.Select(ReplacementFor).ToList() : target.ParameterTypes;
                var pattern = new MemberReferenceSpec(null, target.MemberName, target.ElementType, parameterTypes);
                found = declaringType.Methods.Any(m => pattern.Matches(m.AsReferenceSpec()));
            }
            else
            {
                found = declaringType.Fields.Any(f => f.Name == target.MemberName)
                    || declaringType.Properties.Any(p => p.Name == target.MemberName)
                    || declaringType.Events.Any(e => e.Name == target.MemberName);
            }
            return found ? null : $"Target member '{target}' not found on '{declaringTypeSpec.FullyQualifiedName}'.";
        }

        private TypeReferenceSpec ReplacementFor(TypeReferenceSpec type)
        {
            return provider.TypesToReplace.FirstOrDefault(t => t.Source.Matches(type))?.Target ?? type;
        }

        private TypeDefinition TypeFor(TypeReferenceSpec type) => types[type.ToILQualifiedName()].FirstOrDefault();
    }
}
