/*
 * Builds paired C# snippets that check each update-step configuration of an API updater. The
 * original snippet uses the old API and the expected snippet shows what the updater should turn it
 * into. Each Visit overload resolves the configured types and members against the assemblies given
 * to the constructor. It returns Failed when a lookup fails and Ignored for cases it declines to
 * test; otherwise it fills a template and passes both strings, with the updater from UpdaterFor,
 * to the test runner. Subclasses provide the updater and most member and event templates, and this
 * base class supplies the values that fill their placeholders. Lookups consult the configuration,
 * so a type that is itself scheduled for replacement is searched under its target name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Util;

using Mono.Cecil;
using Mono.Cecil.Rocks;

namespace APIUpdater.ConfigurationValidator
{
    /// <summary>
    /// Acts as a visitor with one Visit per config kind. Subclass templates are format strings
    /// filled positionally: static templates take {0} element type and {1} member reference, and
    /// instance templates take {0} element type, {1} member access target type, {2} member
    /// reference, {3} base type and {4} dummy abstract overrides.
    /// </summary>
    public abstract class BaseConfiguredUpdateTestRunner : IUpdateStepConfigVisitor<APIUpdaterTestResult>
    {
        /// <summary>
        /// Every type lookup in ResolveTypeByName scans all modules of these assemblies, so a type
        /// outside this list can never be resolved.
        /// </summary>
        private readonly IList<AssemblyDefinition> assemblies;

        /// <summary>
        /// Read by FindUsableMemberFor and the member lookups for TypesToReplace and
        /// MemberReferencesToReplace, and passed to UpdaterFor on each test run.
        /// </summary>
        protected ConfigurationProvider config;
        protected APIUpdaterTestRunner testRunner;

        /// <summary>
        /// Used for static methods whose resolved return type is System.Void; the result is
        /// formatted with the element type name as {0} and the static member reference expression
        /// as {1}.
        /// </summary>
        protected abstract string StaticVoidMemberReferenceUpdateSourceTemplate(MethodDefinition method);

        /// <summary>
        /// Used for static members that are not void methods; the method argument is null when the
        /// member is a field or property.
        /// </summary>
        protected abstract string StaticMemberReferenceUpdateSourceTemplate(MethodDefinition method);

        /// <summary>
        /// isExtensionMethod is true when the replacement is an extension method for the original
        /// declaring type, in which case the {2} reference omits the first argument.
        /// </summary>
        protected abstract string InstanceMemberReferenceUpdateTemplate(IMemberDefinition targetMember, bool isExtensionMethod);

        /// <summary>
        /// Chosen instead of InstanceMemberReferenceUpdateTemplate when the configured source
        /// member is a method whose configured element type is System.Void.
        /// </summary>
        protected abstract string InstanceVoidMemberReferenceUpdateSourceTemplate(IMemberDefinition originalMember);

        /// <summary>
        /// Produces both snippets itself instead of returning a template; only reached from
        /// GetOriginalAndExpectedUpdatedSourceForStaticMember.
        /// </summary>
        protected abstract void OriginalAndExpectedUpdatedSourceForStaticEvent(MemberReferenceReplacementConfig mrr, EventDefinition eventDefinition, out string source, out string expected);

        protected abstract void OriginalAndExpectedUpdatedSourceForInstanceEvent(MemberReferenceReplacementConfig mrr, EventDefinition eventDefinition, out string source, out string expected);

        /// <summary>
        /// Called once per test with this.config, so each run gets an updater built from the full
        /// configuration.
        /// </summary>
        protected abstract IScriptUpdater UpdaterFor(ConfigurationProvider config);

        protected BaseConfiguredUpdateTestRunner(ConfigurationProvider config, IList<AssemblyDefinition> assemblies)
        {
            // The test runner only receives the main module file names; the definitions themselves
            // stay in this instance for type resolution.
            var sourceAssemblyFiles = assemblies.Select(a => a.MainModule.FileName);
            testRunner = new APIUpdaterTestRunner(sourceAssemblyFiles);
            
            this.assemblies = assemblies;
            this.config = config;
        }

        APIUpdaterTestResult IUpdateStepConfigVisitor<APIUpdaterTestResult>.Visit(MoveToNamespaceConfig mtn)
        {
            // Only the updated type is resolved, to confirm it exists and to check its visibility;
            // the snippets themselves are built from config text alone.
            var type = ResolveTypeByName(mtn.Updated.ToString());
            if (type == null) return APIUpdaterTestResult.Failed($"Unable to run tests for updater config `{mtn}`.{Environment.NewLine}Failed to resolve type '{mtn.Updated.FullyQualifiedName}'");

            // Non-public types produce an Ignored result rather than a failure.
            if (type.IsNotPublic) return APIUpdaterTestResult.Ignored($"Test does not support internal types: {type.FullName}");

            // The type is used as both a field type and a property type, so the updater has to
            // rewrite it in two kinds of declarations. For example, with Target "New.Ns" and
            // EntityName "Widget", expected declares "New.Ns.Widget aField".
            var original = "public class Foo { " + mtn.Source.QualifiedName + " aField; " + mtn.Source.QualifiedName + " aProperty { get; set; } }";
            var expected = "public class Foo { " + mtn.Target + "." + mtn.Source.EntityName + " aField; " + mtn.Target + "." + mtn.Source.EntityName + " aProperty { get; set; } }";
            
            return testRunner.RunAndReportTestResult(UpdaterFor(this.config), original, expected, mtn, "MoveToNamespace_" + mtn.Target + "_" + mtn.Source.EntityName);
        }

        APIUpdaterTestResult IUpdateStepConfigVisitor<APIUpdaterTestResult>.Visit(TypeReferenceUpdateConfig tru)
        {
            // Both ends must resolve before any source is generated; the target is needed for its
            // generic arguments and constraints.
            var originalType = ResolveTypeByName(tru.Source.ToILQualifiedName());
            if (originalType == null)
            {
                return APIUpdaterTestResult.Failed($"Unable to run tests for updater config `{tru}`.{Environment.NewLine}Failed to resolve source type '{tru.Source.FullyQualifiedName}'");
            }
            
            var targetType = ResolveTypeByName(tru.Target.ToILQualifiedName());
            if (targetType == null)
            {
                return APIUpdaterTestResult.Failed($"Unable to run tests for updater config `{tru}`.{Environment.NewLine}Failed to resolve target type '{tru.Target.FullyQualifiedName}'");
            }
            
            // May return null, in which case placeholder {2} becomes a cast default value instead
            // of a member access.
            var usableMember = FindUsableMemberFor(originalType);
            // Double braces are literal braces for string.Format. Placeholders are {0} type, {1}
            // base class, {2} member expression, {3} generic argument list after the class name
            // and {4} where-clauses. The plain typeof form is used for static types, which cannot
            // appear as parameter or local types.
            const string template = "class Test{3} : {1} {4} {{ System.Type Method() {{ return typeof({0}); }} }}";
            const string memberTemplate = "class Test{3} : {1} {4} {{ {0} Method({0} param) {{ {0} local = param; {0} member = {2}; return local; }} }}";
            var templateForType = originalType.IsStatic() ? template : memberTemplate;
            var originalTypeCSharpIdentifier = TypeNameFromILName(tru.Source);
            var targetTypeCSharpIdentifier = TypeNameFromILName(tru.Target);
            // A sealed original cannot be a base class, so "object" is used, and the original's
            // sealedness decides this for both snippets. Example: sealed non-generic Old.Bar with
            // no usable member gives "class Test : object  { Old.Bar Method(Old.Bar param) { ...
            // Old.Bar member = (Old.Bar) default(Old.Bar); return local; } }".
            var original = string.Format(templateForType, originalTypeCSharpIdentifier, originalType.IsSealed ? "object" : originalTypeCSharpIdentifier, MemberReferenceAsStringOrDefaultValue(usableMember, originalTypeCSharpIdentifier, "param"), GenericArguments(originalType), GenericConstraints(originalType));
            // Uses the same usable member as the original but qualifies it with the target name,
            // and takes generic arguments and constraints from the resolved target type.
            var expected = string.Format(templateForType, targetTypeCSharpIdentifier, originalType.IsSealed ? "object" : targetTypeCSharpIdentifier, MemberReferenceAsStringOrDefaultValue(usableMember, targetTypeCSharpIdentifier, "param"), GenericArguments(targetType), GenericConstraints(targetType));

            return testRunner.RunAndReportTestResult(UpdaterFor(this.config), original, expected, tru, "TypeReferenceReplacement_" + tru.Source.EntityName + "_" + tru.Target.EntityName);
        }

        APIUpdaterTestResult IUpdateStepConfigVisitor<APIUpdaterTestResult>.Visit(MemberReferenceReplacementConfig mrr)
        {
            var originalType = ResolveTypeByName(mrr.Source.DeclaringType.ToILQualifiedName());
            if (originalType == null) return APIUpdaterTestResult.Failed($"Unable to run tests for updater config `{mrr}`.{Environment.NewLine}Failed to resolve source type '{mrr.Source.DeclaringType.FullyQualifiedName}'");

            // Looks the source member up on its own declaring type; FindTargetMember may instead
            // search a replaced or source declaring type.
            var sourceMember = FindMember(mrr.Source);
            var targetMember = FindTargetMember(mrr);
            if (targetMember == null) return APIUpdaterTestResult.Failed($"Unable to run tests for updater config `{mrr}`.{Environment.NewLine}Failed to resolve target member: '{mrr.Target}'");

            // See UpdatesOnTypeAreNotTestable: such types cannot be subclassed by the generated
            // code, which protected-member tests rely on.
            if (UpdatesOnTypeAreNotTestable(originalType))
            {
                return APIUpdaterTestResult.Ignored($"Updater configuration ({mrr}) cannot be automatically tested because it is defined on an abstract type ({originalType.FullName}) which also contains internal abstract members.");
            }

            string original;
            string expected;

            // Dispatches on event, static member or instance member and fills both strings.
            GetSourceForMemberTests(sourceMember, mrr, out original, out expected);
            
            return testRunner.RunAndReportTestResult(UpdaterFor(this.config), original, expected, mrr, "MemberReferenceReplacement_" + mrr.Source.DeclaringType.EntityName + "_" + mrr.Source.MemberName + "_" + mrr.Target.DeclaringType.EntityName + "_" + mrr.Target.MemberName);
        }

        APIUpdaterTestResult IUpdateStepConfigVisitor<APIUpdaterTestResult>.Visit(MethodSignatureChangeConfig msc)
        {
            var originalType = ResolveTypeByName(msc.Source.DeclaringType.ToILQualifiedName());
            if (originalType == null) return APIUpdaterTestResult.Failed($"Unable to run tests for updater config `{msc}`.{Environment.NewLine}Failed to resolve source type '{msc.Source.DeclaringType.FullyQualifiedName}'");

            // The casts assume the configured members are methods; FindTargetMember searches the
            // target declaring type with msc.Updated.
            var originalMethod = (MethodDefinition)FindMember(msc.Source);
            var updatedMethod = (MethodDefinition)FindTargetMember(msc);
            if (updatedMethod == null) return APIUpdaterTestResult.Failed($"Unable to run tests for updater config `{msc}`.{Environment.NewLine}Failed to resolve target member: '{msc.Updated}'");

            // Generic methods would need type arguments at the call site, which the invocation
            // template has no placeholder for.
            if (originalMethod.HasGenericParameters || updatedMethod.HasGenericParameters)
            {
                return APIUpdaterTestResult.Ignored($"Generic methods are not supported. Updater configuration ({msc}) cannot be automatically tested.");
            }

            // Replaces the process-wide name provider before LocalsForRemovedParameters asks it
            // for names, so the locals it generates depend on this provider.
            UniqueNameProvider.Instance = new SimpleNameProvider(() => 0);
            // The current tick count becomes part of the test class name, so the name differs
            // between runs.
            var testTypeSuffix = DateTime.Now.Ticks;

            // Interpolation runs first: "{{{{" becomes "{{" and "{{0}}" becomes "{0}", leaving a
            // format string for string.Format below. Its placeholders are {0} out/ref locals, {1}
            // locals for removed parameters, {2} invocation target, {3} method name and {4}
            // arguments.
            var template = $@"
                                    public class Test{testTypeSuffix}
                                    {{{{
                                        void M()
                                        {{{{
                                            // locals for out/ref params
                                            {{0}}

                                            // method invocation
                                            {{1}}{{2}}.{{3}}({{4}});
                                        }}}}
                                    }}}}";


            // Removals holds parameter indexes, so the original declares out/ref locals only for
            // parameters that survive. Example: M(A a, out B b) with Removals {0} declares only
            // "b_1" here, while all arguments, including "out b_1", are still passed.
            var original = string.Format(template, ExtraLocalsForOutAndRefs(originalMethod.Parameters.Where((p, i) => !msc.Removals.Contains(i))), string.Empty, TargetOfInvocationFor(originalMethod), originalMethod.Name, ArgumentValuesFor(originalMethod.Parameters));
            // The expected snippet declares out/ref locals for the updated signature, puts one
            // local per removed original parameter in {1}, and calls the updated method with
            // arguments for its own parameters.
            var expected = string.Format(template, ExtraLocalsForOutAndRefs(updatedMethod.Parameters), LocalsForRemovedParameters(originalMethod.Name, originalMethod.Parameters.Where((p, i) => msc.Removals.Contains(i))), TargetOfInvocationFor(updatedMethod), updatedMethod.Name, ArgumentValuesFor(updatedMethod.Parameters));

            return testRunner.RunAndReportTestResult(UpdaterFor(this.config), original, expected, msc, "MemberReferenceReplacement_" + msc.Source.DeclaringType.EntityName + "_" + msc.Source.MemberName);
        }

        /// <summary>
        /// Each removed parameter becomes a "var &lt;name&gt; = &lt;argument value&gt;;"
        /// declaration, with the name taken from the shared UniqueNameProvider and the value from
        /// ArgumentValueFor.
        /// </summary>
        private string LocalsForRemovedParameters(string methodName, IEnumerable<ParameterDefinition> removedParameters)
        {
            var output = string.Empty;
            foreach (var parameterDefinition in removedParameters)
            {
                output += "var " + UniqueNameProvider.Instance.MakeName(methodName, 0, 0) + " = " + ArgumentValueFor(parameterDefinition) + "; ";
            }

            return output;
        }

        /// <summary>
        /// When a method with out or ref params is called, the call must have a local variable for each parameter with the out/ref keyword. That
        /// parameter is then passed to the call.
        /// </summary>
        protected static string ExtraLocalsForOutAndRefs(IEnumerable<ParameterDefinition> parameters)
        {
            // Lines are appended in parameter order, each ending with a newline.
            var builder = string.Empty;

            // Only by-reference parameters need a declared local, because out and ref arguments
            // must be variables.
            var byRefParameters = parameters.Where(p => p.ParameterType.IsByReference).ToArray();

            if (byRefParameters.Length == 0) return builder;

            foreach (var byRefParameter in byRefParameters)
            {
                // GetElementType strips the by-reference wrapper, so the local has the underlying
                // type. Example: "out int count" at index 2 gives " var count_2 =
                // default(System.Int32);", matching the "out count_2" produced by
                // ArgumentValueFor.
                builder += " var " + NameFor(byRefParameter) + " = default(" + byRefParameter.ParameterType.GetElementType().FullName + ");" + Environment.NewLine;
            }

            return builder;
        }

        protected static string ExtraLocalsForOutAndRefs(MethodDefinition method)
        {
            // A null method yields no locals instead of throwing.
            return method == null ? string.Empty : ExtraLocalsForOutAndRefs(method.Parameters);
        }

        private string ArgumentValuesFor(Mono.Collections.Generic.Collection<ParameterDefinition> parameters)
        {
            // Arguments are joined with "," and no space, in declaration order.
            return string.Join(",", parameters.Select(ArgumentValueFor));
        }

        private string TargetOfInvocationFor(MethodDefinition method)
        {
            var targetTypeName = TypeNameFromILName(method.DeclaringType);
            // Instance methods are invoked on default(T), so the snippet needs no constructed
            // instance of the declaring type.
            return method.IsStatic ? targetTypeName : "default(" + targetTypeName + ")";
        }

        public APIUpdaterTestResult Visit(MemberReferenceRemoverConfig mrr)
        {
            return APIUpdaterTestResult.Ignored("NOT IMPLEMENTED");
        }

        APIUpdaterTestResult IUpdateStepConfigVisitor<APIUpdaterTestResult>.Visit(MethodRetargetConfig mr)
        {
            return APIUpdaterTestResult.Ignored("NOT IMPLEMENTED");
        }

        APIUpdaterTestResult IUpdateStepConfigVisitor<APIUpdaterTestResult>.Visit(PropertyGetReplacementConfig pgrc)
        {
            return APIUpdaterTestResult.Ignored("NOT IMPLEMENTED");
        }

        APIUpdaterTestResult IUpdateStepConfigVisitor<APIUpdaterTestResult>.Visit(ImplicitlyConvertibleMemberTypeChangeConfig icmtc)
        {
            return APIUpdaterTestResult.Ignored("NOT IMPLEMENTED");
        }

        APIUpdaterTestResult IUpdateStepConfigVisitor<APIUpdaterTestResult>.Visit(StringBasedMethodReplacerConfig sbmr)
        {
            return APIUpdaterTestResult.Ignored("NOT IMPLEMENTED");
        }

        APIUpdaterTestResult IUpdateStepConfigVisitor<APIUpdaterTestResult>.Visit(AssemblyReferenceUpdateConfig arc)
        {
            return APIUpdaterTestResult.Ignored("NOT IMPLEMENTED");
        }

        private bool UpdatesOnTypeAreNotTestable(TypeDefinition type)
        {
            // Non-abstract types can always be tested this way.
            if (!type.IsAbstract) return false;
            
            // Abstract types with internal abstract methods cannot be subclassed, so we can't test them
            return type.Methods.Any(m => m.IsAbstract && (m.IsAssembly || m.IsFamilyAndAssembly));
        }

        private void GetSourceForMemberTests(IMemberDefinition sourceMember, MemberReferenceReplacementConfig mrr, out string original, out string expected)
        {
            // Events are handled here with fixed "+=" snippets; static and instance members of
            // other kinds go to the helpers below.
            var sourceEvent = sourceMember as EventDefinition;
            if (sourceEvent != null)
            {
                // A wildcard element type in the config gives no concrete type, so the resolved
                // member's type is converted to source notation instead.
                var originalEventType = mrr.Source.ElementType.IsWildcard() ? sourceMember.GetElementType().FullName.ILToSourceCodeName() : mrr.Source.ElementType.ToILQualifiedName();
                // When the target's element type is a wildcard, the handler keeps the original
                // event type.
                var updatedEventType = mrr.Target.ElementType.IsWildcard() ? originalEventType : mrr.Target.ElementType.ToILQualifiedName();

                if (sourceMember.IsStatic())
                {
                    // Static events are subscribed through the declaring type name, e.g.
                    // "N.Source.Changed += handler;" becomes "N.Target.Renamed += handler;".
                    original = "public class C { void TestEvent(" + originalEventType + " handler) { " + mrr.Source.DeclaringType.ToILQualifiedName() + "." + mrr.Source.MemberName + " += handler; } }";
                    expected = "public class C { void TestEvent(" + updatedEventType + " handler) { " + mrr.Target.DeclaringType.ToILQualifiedName() + "." + mrr.Target.MemberName + " += handler; } }";
                }
                else
                {
                    // Instance events are subscribed through an "obj" parameter of the declaring
                    // type, so no instance has to be created.
                    original = "public class C { void TestEvent(" + mrr.Source.DeclaringType.ToILQualifiedName() + " obj, " + originalEventType + " handler) { obj." + mrr.Source.MemberName + " += handler; } }";
                    expected = "public class C { void TestEvent(" + mrr.Target.DeclaringType.ToILQualifiedName() + " obj, " + updatedEventType + " handler) { obj." + mrr.Target.MemberName + " += handler; } }";
                }
            }
            else if (sourceMember.IsStatic())
            {
                GetOriginalAndExpectedUpdatedSourceForStaticMember(mrr, sourceMember, out original, out expected);
            }
            else
            {
                GetOriginalAndExpectedUpdateSourceForInstanceMember(mrr, sourceMember, out original, out expected);
            }
        }

        private void GetOriginalAndExpectedUpdateSourceForInstanceMember(MemberReferenceReplacementConfig mrr, IMemberDefinition originalMember, out string original, out string expected)
        {
            // The member's element type (its field, property or return type) fills placeholder
            // {0}.
            var type = originalMember.GetElementType();

            var newMemberDefinition = FindTargetMember(mrr);
            var newType = newMemberDefinition.GetElementType();
            // The original receiver type is the configured source declaring type, converted to C#
            // notation.
            var originalTypeCSharpType = TypeNameFromILName(mrr.Source.DeclaringType);
            
            // Dummy overrides are generated for the replacement's declaring type, and both sides
            // get them when the source member is protected.
            var inheritanceDetails = InheritanceDetailsForTesting(originalTypeCSharpType, originalMember, newMemberDefinition.DeclaringType);
            // The void check reads the configured element type, not the resolved member, and
            // applies only to methods; fields and properties always use the general instance
            // template.
            var sourceMemberTemplate = !mrr.Source.IsMethod || mrr.Source.ElementType.QualifiedName != "System.Void" ? InstanceMemberReferenceUpdateTemplate(originalMember, false) : InstanceVoidMemberReferenceUpdateSourceTemplate(originalMember);
            original = string.Format(sourceMemberTemplate,
                                     TypeNameFromILName(type),
                                     inheritanceDetails.MemberAccessTargetType,
                                     MemberReferenceAsStringOrDefaultValue(originalMember, mrr.Source.DeclaringType.QualifiedName, "obj"),
                                     inheritanceDetails.BaseType,
                                     inheritanceDetails.AbstractMembersDummyImpl);

            // When the replacement is an extension method for the original declaring type, the
            // call keeps the original receiver and its first argument is dropped.
            var isExtension = newMemberDefinition.IsExtensionMethodFor(originalMember.DeclaringType);
            var replacementMemberTemplate = !mrr.Source.IsMethod || mrr.Source.ElementType.QualifiedName != "System.Void" ? InstanceMemberReferenceUpdateTemplate(newMemberDefinition, isExtension) : InstanceVoidMemberReferenceUpdateSourceTemplate(newMemberDefinition);
            // Decides which type the receiver variable is declared as on the expected side; see
            // GetDeclaringTypeForMemberReferenceExpressionTarget.
            var declaringTypeForTarget = GetDeclaringTypeForMemberReferenceExpressionTarget(originalMember, newMemberDefinition, isExtension);
            var targetTypeCSharpType = TypeNameFromILName(declaringTypeForTarget);
            // The access target and base type are recomputed from the expected receiver type, but
            // inheritance is still decided by the original member's protection.
            var targetInheritanceDetails = InheritanceDetailsForTesting(targetTypeCSharpType, originalMember, newMemberDefinition.DeclaringType);
            expected = string.Format(replacementMemberTemplate,
                                     TypeNameFromILName(newType),
                                     targetInheritanceDetails.MemberAccessTargetType,
                                     MemberReferenceAsStringOrDefaultValue(newMemberDefinition, targetTypeCSharpType, "obj", isExtension),
                                     targetInheritanceDetails.BaseType,
                                     targetInheritanceDetails.AbstractMembersDummyImpl);
        }

        /// <summary>
        /// Holds the three strings that fill placeholders {1}, {3} and {4} of the instance
        /// templates.
        /// </summary>
        private struct InheritanceDetails
        {
            public string MemberAccessTargetType { get; internal set; }

            public string BaseType { get; internal set; }

            public string AbstractMembersDummyImpl { get; internal set; }
        }

        private InheritanceDetails InheritanceDetailsForTesting(string originalTypeCSharpName, IMemberDefinition sourceMember, TypeDefinition targetMemberDeclaringType)
        {
            // A protected or protected internal member can only be reached from a derived class,
            // so the snippet class inherits from the receiver type.
            bool useInheritance = sourceMember.IsProtectedOrProtectedInternal();

            string abstractMemberImplementation = useInheritance
                ? AbstractMembersDummyImplementationFor(targetMemberDeclaringType)
                : string.Empty;
            
            // Example: for a protected member of Foo this gives BaseType "Foo" and
            // MemberAccessTargetType "Test"; for a public member it gives "object", "Foo" and no
            // dummy overrides.
            return new InheritanceDetails
                       {
                           AbstractMembersDummyImpl = abstractMemberImplementation,
                           MemberAccessTargetType = useInheritance ? "Test" : originalTypeCSharpName,
                           BaseType = useInheritance ? originalTypeCSharpName : "object"
                       };
        }

        private string AbstractMembersDummyImplementationFor(TypeDefinition type)
        {
            // Only abstract types need overrides, and only members declared on this type itself
            // are examined, not inherited ones.
            if (!type.IsAbstract) return string.Empty;

            // An event or property counts as abstract if either of its accessors is abstract.
            var abstractEvents = type.Events.Where(
                e => (e.AddMethod?.IsAbstract ?? false) || (e.RemoveMethod?.IsAbstract ?? false));
            var abstractProperties = type.Properties.Where(
                p => (p.GetMethod?.IsAbstract ?? false) || (p.SetMethod?.IsAbstract ?? false));

            // Accessors of abstract properties and events are excluded here so that each is
            // emitted once, as a property or event override instead of a raw method.
            var methodsThatAreNotWrapperMethodsForPropertiesOrEvents = type.Methods.Where(
                m => m.IsAbstract && !abstractProperties.Any(
                         p => (p.GetMethod == m) || (p.SetMethod == m)) && !abstractEvents.Any(
                         e => (e.AddMethod == m) || (e.RemoveMethod == m)));
            var abstractMethodDummies = new StringBuilder();
            foreach (var method in methodsThatAreNotWrapperMethodsForPropertiesOrEvents)
            {
                // Void methods get an empty body; every other method returns default of its return
                // type.
                var returnStatement = (method.ReturnType == method.DeclaringType.Module.TypeSystem.Void)
                    ? string.Empty
                    : "return default(" + CSharpTypeNameFrom(method.ReturnType) + ");";
                var genericParams = method.HasGenericParameters
                    ? "<" + string.Join(",", method.GenericParameters.Select(gp => gp.Name)) + ">"
                    : "";
                // Parameter names and generic parameter names are copied, producing e.g. "<access>
                // override System.Int32 Compute<T>(T value) { return default(System.Int32); }".
                abstractMethodDummies.Append(
                    method.GetAccessibility() + " override " + CSharpTypeNameFrom(method.ReturnType) + " " + method.Name
                    + genericParams + "("
                    + string.Join(", ", method.Parameters.Select(p => CSharpTypeNameFrom(p.ParameterType) + " " + p.Name))
                    + ") { " + returnStatement
                    + " }");
            }

            foreach (var property in abstractProperties)
            {
                // Accessor text depends on which accessors exist, not on which are abstract; a
                // get-only property gives "{ get; }".
                var stringRepresentation = ((property.GetMethod != null)
                                                ? "get;"
                                                : "") + ((property.SetMethod != null) ? " set;" : "");
                abstractMethodDummies.Append(
                    property.GetAccessibility() + " override " + CSharpTypeNameFrom(property.PropertyType) + " "
                    + property.Name + " { " + stringRepresentation + " }");
            }

            foreach (var evt in abstractEvents)
            {
                // Abstract events become field-like override declarations ending in ";".
                abstractMethodDummies.Append(
                    evt.GetAccessibility() + " override event " + CSharpTypeNameFrom(evt.EventType) + " " + evt.Name + ";");
            }

            return abstractMethodDummies.ToString();
        }

        private static string CSharpTypeNameFrom(TypeReference type)
        {
            // Non-void types use Cecil's FullName unchanged, not the source-notation conversion
            // used by TypeNameFromILName.
            return type == type.Module.TypeSystem.Void ? "void" : type.FullName;
        }

        protected string TypeNameFromILName(TypeReferenceSpec type)
        {
            // Checked by qualified name before conversion so that System.Void is written as the
            // keyword "void".
            if (type.QualifiedName == "System.Void") return "void";
            // The spec is rendered with OmitDotNetTypenames and then converted from IL notation to
            // C# notation.
            return type.ToString(APIUpdater.Framework.Configuration.TypeReferenceSpec.TypeSubcomponent.OmitDotNetTypenames).ILToSourceCodeName();
        }

        protected string ArgumentValueFor(ParameterDefinition param)
        {
            // By-reference parameters are passed as "out name_index" or "ref name_index", the same
            // names that ExtraLocalsForOutAndRefs declares.
            if (param.ParameterType.IsByReference)
            {
                return (param.IsOut ? "out " : "ref ") + NameFor(param);
            }
            // Other parameters receive a cast default value such as "(T) default(T)", which keeps
            // overload resolution tied to the declared type.
            return DefaultValueFor(TypeNameFromILName(param.ParameterType.AsReferenceSpec()));
        }

        protected Mono.Collections.Generic.Collection<GenericParameter> GenericParametersOnlyIfNotUsedAsMethodArgument(MethodDefinition methodDef)
        {
            // Returns null when there is no method or it has no type parameters.
            if (methodDef == null || !methodDef.HasGenericParameters) return null;

            // Only a parameter whose generic parameter type has the same name as the return type
            // counts. Example: "T Get<T>(T x)" yields null, while "T Create<T>()" returns its
            // generic parameters.
            var hasGenericParamsAsMethodArguments = methodDef.Parameters.Any(p => p.ParameterType.IsGenericParameter &&
                                                                 p.ParameterType.Name ==
                                                                 methodDef.ReturnType.Name);

            if (hasGenericParamsAsMethodArguments) return null;
            return methodDef.GenericParameters;
        }

        private void GetOriginalAndExpectedUpdatedSourceForStaticMember(MemberReferenceReplacementConfig mrr, IMemberDefinition originalMember, out string source, out string expected)
        {
            // Both element types are converted to source names for placeholder {0} of the static
            // template.
            var type = originalMember.GetElementType();
            var newMemberDefinition = FindTargetMember(mrr);
            var newType = newMemberDefinition.GetElementType();

            var originalEvent = originalMember as EventDefinition;
            // Events are delegated to the subclass, which picks static or instance handling by the
            // original member.
            if (originalEvent != null)
            {
                if (originalMember.IsStatic())
                    OriginalAndExpectedUpdatedSourceForStaticEvent(mrr, originalEvent, out source, out expected);
                else
                    OriginalAndExpectedUpdatedSourceForInstanceEvent(mrr, originalEvent, out source, out expected);
                return;
            }

            // For fields and properties originalMethod is null; the && below reads ReturnType only
            // when the config marks the source as a method.
            var originalMethod = originalMember as MethodDefinition;
            var template = mrr.Source.IsMethod && originalMethod.ReturnType.FullName == "System.Void"
                ? StaticVoidMemberReferenceUpdateSourceTemplate(originalMethod)
                : StaticMemberReferenceUpdateSourceTemplate(originalMethod);
            // Extension syntax is decided by the original member, and StaticMemberReferenceFor
            // applies it to the replacement only if that is also an extension method.
            var useExtensionSyntax = originalMember.IsExtensionMethod();
            source = string.Format(template, TypeNameFromILName(type), StaticMemberReferenceFor(originalMember, useExtensionSyntax));
            expected = string.Format(template, TypeNameFromILName(newType), StaticMemberReferenceFor(newMemberDefinition, useExtensionSyntax));
        }

        protected string TypeNameFromILName(TypeReference type)
        {
            return TypeNameFromILName(type.AsReferenceSpec());
        }

        private static TypeDefinition GetDeclaringTypeForMemberReferenceExpressionTarget(IMemberDefinition original, IMemberDefinition replacementMember, bool targetIsExtension)
        {
            // Walks up the original declaring type's base chain comparing full names; Resolve()?
            // ends the walk at the first base that cannot be resolved.
            var baseType = original.DeclaringType.Resolve().BaseType;
            while (baseType != null)
            {
                // If the replacement lives on an ancestor, the receiver keeps the original
                // (derived) type. Example: Derived : Base with the replacement on Base returns
                // Derived.
                if (baseType.FullName == replacementMember.DeclaringType.FullName)
                    return original.DeclaringType;
                baseType = baseType.Resolve()?.BaseType;
            }

            // Extension methods also keep the original receiver type, because the call is still
            // written on that receiver.
            return targetIsExtension ? original.DeclaringType : replacementMember.DeclaringType;
        }

        private string MemberReferenceAsStringOrDefaultValue(IMemberDefinition member, string typeName, string variableName, bool isExtensionMethod = false)
        {
            // No member means a cast default value of the type, e.g. "(Foo) default(Foo)".
            if (member == null)
                return DefaultValueFor(typeName);
            // Enum members are static fields, so they are accessed through the type name instead
            // of the variable.
            if (member.DeclaringType.IsEnum)
                variableName = typeName;

            // Example: property Count on variable "obj" gives "obj.Count", and method M(int) gives
            // "obj.M(<default argument>)".
            var refToMember = variableName + "." + member.Name;
            return refToMember + AppendGenericAndMethodArguments(member, isExtensionMethod);
        }

        private static string DefaultValueFor(string typeName)
        {
            return "(" + typeName + ") default(" + typeName + ")";
        }

        private string StaticMemberReferenceFor(IMemberDefinition member, bool useExtensionSyntax)
        {
            // The receiver is a default of the first parameter type, followed by the remaining
            // arguments, e.g. "default(Foo).Ext(<args>)".
            if (useExtensionSyntax && member is MethodDefinition method && method.IsExtensionMethod())
            {
                return "default(" + TypeNameFromILName(method.Parameters[0].ParameterType) + ")." + member.Name + AppendGenericAndMethodArguments(member, true);
            }
            // Otherwise the member is qualified with its declaring type's C# name, plus arguments
            // for methods.
            var refToMember = TypeNameFromILName(member.DeclaringType) + "." + member.Name;
            return refToMember + AppendGenericAndMethodArguments(member); 
        }

        private string AppendGenericAndMethodArguments(IMemberDefinition member, bool isExtensionMethod = false)
        {
            var methodDef = member as MethodDefinition;
            // Fields, properties and events get no suffix, so they stay plain member accesses.
            if (methodDef == null) return string.Empty;

            // Only the method's own type parameters are written; the declaring type's parameters
            // are excluded here.
            var genericParams = GenericParametersFromGenericArguments(methodDef, false);
            var methodParams = string.Join(", ",
                                           (isExtensionMethod ? methodDef.Parameters.Skip(1) : methodDef.Parameters).
                                               Select(ArgumentValueFor));
            return genericParams + "(" + methodParams + ")";
        }

        protected static String GenericParametersFromGenericArguments(MethodDefinition methodDefinition, bool checkDeclaringType = true)
        {
            // Method type parameters come first, then the declaring type's when checkDeclaringType
            // is true; e.g. M<U> in C<T> gives "<U,T>".
            IEnumerable<GenericParameter> genericParams = methodDefinition.HasGenericParameters ? methodDefinition.GenericParameters : Array.Empty<GenericParameter>();

            if (checkDeclaringType && methodDefinition.DeclaringType.HasGenericParameters)
            {
                genericParams = genericParams.Concat(methodDefinition.DeclaringType.GenericParameters);
            }

            // No parameters from either source produces an empty string rather than "<>".
            if (!genericParams.Any()) return string.Empty;

            return "<" + string.Join(",", genericParams.Select(gp => gp.Name)) + ">";
        }

        protected static string NameFor(ParameterDefinition param)
        {
            // The index is appended so that two parameters never share a local name, and so that
            // declarations and out/ref arguments agree.
            return param.Name + "_" + param.Index;
        }

        protected TypeDefinition ResolveTypeByName(string typeName)
        {
            // GetAllTypes includes nested types. The match is on Cecil's FullName, and
            // SingleOrDefault throws if more than one loaded type has the same full name.
            var resolvedType =
                assemblies.SelectMany(a => a.Modules).SelectMany(m => m.GetAllTypes()).SingleOrDefault(
                    c => c.FullName == typeName);
            return resolvedType;
        }

        private IMemberDefinition FindUsableMemberFor(TypeDefinition resolved)
        {
            // If the type is itself a replacement source, the member is searched on the configured
            // target type instead.
            var sourceType = resolved.AsReferenceSpec();
            var typeConfigSourceMatch =
                config.TypesToReplace.SingleOrDefault(candidate => candidate.Source.Matches(sourceType));
            if (typeConfigSourceMatch != null)
                resolved = ResolveTypeByName(typeConfigSourceMatch.Target.QualifiedName);

            // The target name may fail to resolve, in which case there is no usable member.
            if (resolved == null) return null;

            // A usable property has a public getter, has the declaring type itself as its type, is
            // not an array, by-ref or pointer type, and is not itself being replaced by a member
            // config.
            var usableMember = (IMemberDefinition) resolved.Properties.FirstOrDefault(p =>
                                                                                          {
                                                                                              if (p.GetMethod == null || !p.GetMethod.IsPublic) return false;
                                                                                              if (p.PropertyType != p.DeclaringType) return false;
                                                                                              if (p.PropertyType.IsArray || p.PropertyType.IsByReference || p.PropertyType.IsPointer) return false;

                                                                                              var toMatch = p.AsReferenceSpec();
                                                                                              return !config.MemberReferencesToReplace.Any(c => c.Source.Matches(toMatch));
                                                                                          });
            if (usableMember == null)
            {
                // The field fallback follows the same rules as the property search.
                usableMember = resolved.Fields.FirstOrDefault(
                    f =>
                        {
                            if (!f.IsPublic) return false;
                            if (f.FieldType != f.DeclaringType) return false;
                            // Enum fields must be static, which excludes the instance value__
                            // field, and other types must use instance fields; e.g. enum Color's
                            // static Red qualifies.
                            if (f.DeclaringType.IsEnum != f.IsStatic) return false;
                            if (f.FieldType.IsArray || f.FieldType.IsByReference || f.FieldType.IsPointer) return false;

                            var toMatch = f.AsReferenceSpec();
                            return !config.MemberReferencesToReplace.Any(c => c.Source.Matches(toMatch));
                        });
            }
            return usableMember;
        }

        private IMemberDefinition FindMember(MemberReferenceSpec member)
        {
            // The member's own spec serves as both source and spec to find, so its parameter list
            // is matched as written.
            return FindMemberOnType(member.DeclaringType, member, member);
        }

        private IMemberDefinition FindTargetMember(MemberReferenceReplacementConfig mrr)
        {
            var declaringType = mrr.Target.DeclaringType;
            // A simple name replacement keeps the member on the source declaring type, so the
            // target's declaring type is not used.
            if (mrr.IsSimpleNameReplacement())
            {
                declaringType = mrr.Source.DeclaringType;
            }

            return FindTargetMember(declaringType, mrr.Source, mrr.Target);
        }

        private IMemberDefinition FindTargetMember(MethodSignatureChangeConfig msc)
        {
            return FindTargetMember(msc.Source.DeclaringType, msc.Source, msc.Updated);
        }

        private IMemberDefinition FindTargetMember(TypeReferenceSpec declaringType, MemberReferenceSpec source, MemberReferenceSpec target)
        {
            // If the declaring type is itself being replaced, the member is searched on the
            // replacement type; more than one matching type config makes SingleOrDefault throw.
            var typeBasedUpdateForLeft = config.TypesToReplace.SingleOrDefault(c => c.UntypedSource.Matches(declaringType));
            if (typeBasedUpdateForLeft != null)
            {
                declaringType = typeBasedUpdateForLeft.Target;
            }
            return FindMemberOnType(declaringType, source, target);
        }

        private IMemberDefinition FindMemberOnType(TypeReferenceSpec declaringType, MemberReferenceSpec sourceMember, MemberReferenceSpec memberToFind)
        {
            var leftHandTargetType = ResolveTypeByName(declaringType.ToILQualifiedName());
            if (memberToFind.IsMethod)
            {
                // When the target keeps the original parameter list, each parameter type that is
                // scheduled for replacement is swapped for its target before matching.
                if (memberToFind.HasSameParameterListAsOriginal())
                {
                    var originalParameterTypes = new List<TypeReferenceSpec>();
                    foreach (var originalParamType in sourceMember.ParameterTypes)
                    {
                        var typeUpdateConfig = config.TypesToReplace.SingleOrDefault(t => t.Source.Matches(originalParamType));

                        if (typeUpdateConfig != null)
                            originalParameterTypes.Add(typeUpdateConfig.Target);
                        else
                            originalParameterTypes.Add(originalParamType);
                    }

                    // A copy of the spec is made with the adjusted parameter types, so the
                    // caller's spec is not changed.
                    memberToFind = new MemberReferenceSpec(memberToFind) { ParameterTypes = originalParameterTypes };
                }

                // Methods are matched on their full reference spec; an overload match that is not
                // unique makes SingleOrDefault throw.
                return leftHandTargetType.Methods.SingleOrDefault(m => memberToFind.Matches(m.AsReferenceSpec()));
            }


            // Non-method members are matched by name only, looking at events first, then
            // properties, then fields.
            return (IMemberDefinition) leftHandTargetType.Events.SingleOrDefault(p => memberToFind.MemberName == p.Name) ??
                   (IMemberDefinition) leftHandTargetType.Properties.SingleOrDefault(p => memberToFind.MemberName == p.Name) ??
                   leftHandTargetType.Fields.SingleOrDefault(f => memberToFind.MemberName == f.Name);
        }

        private static string GenericConstraints(TypeDefinition t)
        {
            // Non-generic types get no where-clauses.
            if (!t.HasGenericParameters) return string.Empty;

            return GenericConstraintsFor(t.GenericParameters);
        }

        protected static string GenericConstraintsFor(Mono.Collections.Generic.Collection<GenericParameter> genericParameters)
        {
            var constraintList = new StringBuilder();
            foreach (var genericParameter in genericParameters)
            {
                string constraints = null;
                
                if (genericParameter.HasConstraints)
                {
                    // A System.ValueType constraint is written as "struct" and placed before all
                    // other constraint types, which keep their string form with rank information
                    // removed.
                    var constraintsEnumeration =
                        genericParameter.Constraints.Select(c => c.ConstraintType).Where(candidate => candidate.FullName == "System.ValueType").
                                         Select(_ => "struct").Concat(
                                             genericParameter.Constraints.Select(c => c.ConstraintType).Where(
                                                                 candidate =>
                                                                 candidate.FullName != "System.ValueType").Select(
                                                                 candidate =>
                                                                 candidate.ToString().RemoveILRankInformation()));

                    constraints = string.Join(",", constraintsEnumeration) ?? "";
                }

                if (TryGetNonTypeBasedGenericConstraintsFor(genericParameter, out var nonTypeBasedConstraints))
                {
                    // "class" and "new()" are placed before the type constraints, as C# requires.
                    // Example: T constrained to struct and ISomething gives " where T :
                    // struct,ISomething".
                    constraints = constraints != null ? nonTypeBasedConstraints + "," + constraints : nonTypeBasedConstraints;
                }

                // Parameters with no constraints at all produce no where-clause.
                if (constraints == null) continue;

                constraintList.Append(" where " + genericParameter.Name + " : " + constraints);
            }

            return constraintList.ToString();
        }

        private static bool TryGetNonTypeBasedGenericConstraintsFor(GenericParameter gp, out string constraints)
        {
            constraints = string.Empty;
            var constraintList = new List<string>();
            // The reference-type flag maps to the "class" keyword.
            if (gp.HasReferenceTypeConstraint)
            {
                constraintList.Add("class");
            }
            
            // 'new()' and 'struct' are mutually exclusive, but it's possible to have either independently
            if (gp.HasDefaultConstructorConstraint && !gp.HasNotNullableValueTypeConstraint)
            {
                constraintList.Add("new()");
            }
            
            if (constraintList.Count == 0)
                return false;
            
            constraints = string.Join(",", constraintList);
            return true;
        }

        /// <summary>
        /// Only the type parameter names are listed, e.g. "&lt;TKey,TValue&gt;", for placeholder
        /// {3} of the class header.
        /// </summary>
        private static string GenericArguments(TypeDefinition t)
        {
            if (!t.HasGenericParameters) return string.Empty;

            return "<" + string.Join(",", t.GenericParameters.Select(g => g.Name)) + ">";
        }
    }
}
