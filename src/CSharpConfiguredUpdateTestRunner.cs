/*
 * Supplies the C#-specific pieces of a configured update test: source templates that reference a
 * member, original and expected source pairs for event renames, and the script updater that
 * rewrites them. Each template builder first gathers generic arguments, generic constraints,
 * out/ref locals and an optional using directive for the member, then splices them into a fixed
 * class skeleton. Only method members contribute generics or locals, and only extension methods in
 * a non-empty namespace add a using directive. The logger given at construction is passed to every
 * updater this class creates.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using CSharpUpdater;
using Mono.Cecil;

namespace APIUpdater.ConfigurationValidator
{
    /// <summary>
    /// Runs a C# configured update test on one <see cref="IUpdateStepConfig"/>.
    /// </summary>
    public class CSharpConfiguredUpdateTestRunner : BaseConfiguredUpdateTestRunner
    {
        /// <summary>
        /// Held only so it can be handed to each updater built in UpdaterFor.
        /// </summary>
        private readonly IAPIUpdaterListener logger;

        public CSharpConfiguredUpdateTestRunner(ConfigurationProvider config, IList<AssemblyDefinition> assemblies, IAPIUpdaterListener logger)
            : base(config, assemblies)
        {
            this.logger = logger;
        }

        protected override string StaticMemberReferenceUpdateSourceTemplate(MethodDefinition method)
        {
            GetGenericsAndRefOutParametersInformation(method, out var genericArgs, out var genericConstraints, out var extraLocalsForOutAndRefs);
            var usingForExtensionMethod = UsingForExtensionMethodUpdates(method);
            // Doubled braces survive interpolation as placeholders such as {0} and {1} and as
            // escaped braces {{ }}, so the returned string is itself a composite format template.
            // The emitted method both declares a local of type {0} initialised from {1} and
            // returns a call to itself.
            return $@"{usingForExtensionMethod}class Test {{{{ {{0}} Method{genericArgs}({{0}} memberValue) {genericConstraints} {{{{ {extraLocalsForOutAndRefs} {{0}} local = {{1}}; return Method{genericArgs}({{1}}); }}}} }}}}";
        }

        protected override string StaticVoidMemberReferenceUpdateSourceTemplate(MethodDefinition method)
        {
            GetGenericsAndRefOutParametersInformation(method, out var genericArgs, out var genericConstraints, out var extraLocalsForOutAndRefs);
            var usingForExtensionMethod = UsingForExtensionMethodUpdates(method);
            // A void member reference cannot initialise a local, so {1} is emitted as a bare
            // statement and nothing is returned.
            return $@"{usingForExtensionMethod}class Test {{{{ void Method{genericArgs}() {genericConstraints} {{{{ {extraLocalsForOutAndRefs} {{1}}; }}}} }}}}";
        }

        protected override string InstanceMemberReferenceUpdateTemplate(IMemberDefinition targetMember, bool isExtensionMethod)
        {
            GetGenericsAndRefOutParametersInformation(targetMember, out var genericArgs, out var genericConstraints, out var extraLocalsForOutAndRefs);
            var usingForExtensionMethod = UsingForExtensionMethodUpdates(targetMember);

            // Placeholder {3} is a base type for Test and {4} is emitted right before the method's
            // return type; {2} must work through the obj parameter of type {1}.
            return $@"{usingForExtensionMethod}class Test : {{3}} {{{{ {{4}} {{0}} Method{genericArgs}({{0}} memberValue, {{1}} obj) {genericConstraints} {{{{ {extraLocalsForOutAndRefs} {{0}} local = {{2}}; return Method{genericArgs}({{2}}, obj); }}}} }}}}";
        }

        protected override string InstanceVoidMemberReferenceUpdateSourceTemplate(IMemberDefinition member)
        {
            GetGenericsAndRefOutParametersInformation(member, out var genericArgs, out var genericConstraints, out var extraLocalsForOutAndRefs);
            var usingForExtensionMethod = UsingForExtensionMethodUpdates(member);

            return $@"{usingForExtensionMethod}class Test : {{3}} {{{{ {{4}} void Method{genericArgs}({{1}} obj) {genericConstraints} {{{{ {extraLocalsForOutAndRefs} {{2}}; }}}} }}}}";
        }

        /// <summary>
        /// All three outputs start empty, so fields, properties and events yield empty strings and
        /// the templates keep only their fixed text.
        /// </summary>
        private static void GetGenericsAndRefOutParametersInformation(IMemberDefinition member, out string genericArgs, out string genericConstraints, out string extraLocalsForOutAndRefs)
        {
            genericConstraints = string.Empty;
            genericArgs = string.Empty;
            extraLocalsForOutAndRefs = string.Empty;

            if (member is MethodDefinition method)
            {
                genericConstraints = GenericConstraints(method.GenericParameters);
                // The true flag is passed unchanged to the shared helper.
                genericArgs = GenericParametersFromGenericArguments(method, true);
                extraLocalsForOutAndRefs = ExtraLocalsForOutAndRefs(method);
            }
        }

        private static string UsingForExtensionMethodUpdates(IMemberDefinition member)
        {
            // Null members get no using directive, so templates still build.
            if (member == null)
                return string.Empty;
            var namespaceName = member.DeclaringType.NamespaceProviderFor().Namespace;
            // The namespace test runs first, so an extension method in the global namespace gets
            // no directive. For example, an extension method declared in namespace N yields "using
            // N;", which puts it in scope as an extension call.
            var isExtensionMethod = !string.IsNullOrEmpty(namespaceName) &&
                                    member is MethodDefinition method &&
                                    method.IsExtensionMethod();
            if (isExtensionMethod)
            {
                return $"using {namespaceName};";
            }
            return string.Empty;
        }

        protected override IScriptUpdater UpdaterFor(ConfigurationProvider config)
        {
            return new CSharpUpdater.CSharpUpdater(config, true, logger);
        }

        protected override void OriginalAndExpectedUpdatedSourceForStaticEvent(MemberReferenceReplacementConfig mrr, EventDefinition @event, out string source, out string expected)
        {
            var declaringType = TypeNameFromILName(@event.DeclaringType);
            // Source and expected differ only in the event name. For example, a static event
            // Changed on T that is configured to become Updated gives "T.Changed += func" and
            // expects "T.Updated += func".
            source = $@"class C {{ void M({TypeNameFromILName(@event.EventType)} func) {{ {declaringType}.{@event.Name} += func;}} }}";
            expected = $@"class C {{ void M({TypeNameFromILName(@event.EventType)} func) {{ {declaringType}.{mrr.Target.MemberName} += func;}} }}";
        }

        protected override void OriginalAndExpectedUpdatedSourceForInstanceEvent(MemberReferenceReplacementConfig mrr, EventDefinition @event, out string source, out string expected)
        {
            var declaringType = TypeNameFromILName(@event.DeclaringType);
            // Same as the static case, but the event is reached through an obj parameter of the
            // declaring type.
            source = $@"class C {{ void M({declaringType} obj, {TypeNameFromILName(@event.EventType)} func) {{ obj.{@event.Name} += func;}} }}";
            expected = $@"class C {{ void M({declaringType} obj, {TypeNameFromILName(@event.EventType)} func) {{ obj.{mrr.Target.MemberName} += func;}} }}";
        }

        private static string GenericConstraints(Mono.Collections.Generic.Collection<GenericParameter> genericParameters)
        {
            // An empty parameter list, or one where no parameter has a class, new() or type
            // constraint, produces no where clause at all.
            if (genericParameters.Any(gp => gp.HasReferenceTypeConstraint || gp.HasDefaultConstructorConstraint || gp.Constraints.Any()) == false)
            {
                return string.Empty;
            }

            return GenericConstraintsFor(genericParameters);
        }
    }
}
