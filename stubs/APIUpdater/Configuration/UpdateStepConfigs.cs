// Replacement for a missing library: the API updater's rule kinds and their visitor, written
// from the validator's callers.
using System.Collections.Generic;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// One API update rule. <see cref="object.ToString"/> names the rule in every report.
    /// </summary>
    public interface IUpdateStepConfig
    {
        IEntityReference UntypedSource { get; }

        T Accept<T>(IUpdateStepConfigVisitor<T> visitor);
    }

    public interface IUpdateStepConfigVisitor<T>
    {
        T Visit(MoveToNamespaceConfig config);
        T Visit(TypeReferenceUpdateConfig config);
        T Visit(MemberReferenceReplacementConfig config);
        T Visit(MethodSignatureChangeConfig config);
        T Visit(MemberReferenceRemoverConfig config);
        T Visit(MethodRetargetConfig config);
        T Visit(PropertyGetReplacementConfig config);
        T Visit(ImplicitlyConvertibleMemberTypeChangeConfig config);
        T Visit(StringBasedMethodReplacerConfig config);
        T Visit(AssemblyReferenceUpdateConfig config);
    }

    /// <summary>
    /// The part every rule shares: the entity it updates and the rule's name in reports.
    /// </summary>
    public abstract class UpdateStepConfig<TSource> : IUpdateStepConfig where TSource : IEntityReference
    {
        protected UpdateStepConfig(TSource source)
        {
            Source = source;
        }

        public TSource Source { get; }

        public IEntityReference UntypedSource => Source;

        public abstract T Accept<T>(IUpdateStepConfigVisitor<T> visitor);

        /// <summary>
        /// What the source becomes, appended to the rule's name; empty for the kinds that only
        /// name their source.
        /// </summary>
        protected virtual string Details => string.Empty;

        public override string ToString() => $"{GetType().Name.Replace("Config", string.Empty)}: {Source}{Details}";
    }

    /// <summary>
    /// A type moved from one namespace to another: <see cref="UpdateStepConfig{TSource}.Source"/>
    /// is its old name, <see cref="Target"/> the new namespace, <see cref="Updated"/> its new name.
    /// </summary>
    public class MoveToNamespaceConfig : UpdateStepConfig<TypeReferenceSpec>
    {
        public MoveToNamespaceConfig(TypeReferenceSpec source, string target, TypeReferenceSpec updated) : base(source)
        {
            Target = target;
            Updated = updated;
        }

        public string Target { get; }

        public TypeReferenceSpec Updated { get; }

        protected override string Details => $" -> {Target}";

        public override T Accept<T>(IUpdateStepConfigVisitor<T> visitor) => visitor.Visit(this);
    }

    public class TypeReferenceUpdateConfig : UpdateStepConfig<TypeReferenceSpec>
    {
        public TypeReferenceUpdateConfig(TypeReferenceSpec source, TypeReferenceSpec target) : base(source)
        {
            Target = target;
        }

        public TypeReferenceSpec Target { get; }

        protected override string Details => $" -> {Target.FullyQualifiedName}";

        public override T Accept<T>(IUpdateStepConfigVisitor<T> visitor) => visitor.Visit(this);
    }

    public class MemberReferenceReplacementConfig : UpdateStepConfig<MemberReferenceSpec>
    {
        public MemberReferenceReplacementConfig(MemberReferenceSpec source, MemberReferenceSpec target) : base(source)
        {
            Target = target;
        }

        public MemberReferenceSpec Target { get; }

        /// <summary>
        /// True when the member keeps its declaring type and only its name changes.
        /// </summary>
        public bool IsSimpleNameReplacement() => Target.DeclaringType.Equals(Source.DeclaringType);

        protected override string Details => $" -> {Target}";

        public override T Accept<T>(IUpdateStepConfigVisitor<T> visitor) => visitor.Visit(this);
    }

    /// <summary>
    /// A method whose parameters at the zero-based <see cref="Removals"/> are dropped.
    /// </summary>
    public class MethodSignatureChangeConfig : UpdateStepConfig<MemberReferenceSpec>
    {
        public MethodSignatureChangeConfig(MemberReferenceSpec source, MemberReferenceSpec updated, IList<int> removals) : base(source)
        {
            Updated = updated;
            Removals = removals;
        }

        public MemberReferenceSpec Updated { get; }

        public IList<int> Removals { get; }

        protected override string Details => $" -> {Updated} (removed parameters: {string.Join(", ", Removals)})";

        public override T Accept<T>(IUpdateStepConfigVisitor<T> visitor) => visitor.Visit(this);
    }

    public class MemberReferenceRemoverConfig : UpdateStepConfig<IEntityReference>
    {
        public MemberReferenceRemoverConfig(IEntityReference source) : base(source)
        {
        }

        public override T Accept<T>(IUpdateStepConfigVisitor<T> visitor) => visitor.Visit(this);
    }

    public class MethodRetargetConfig : UpdateStepConfig<IEntityReference>
    {
        public MethodRetargetConfig(IEntityReference source) : base(source)
        {
        }

        public override T Accept<T>(IUpdateStepConfigVisitor<T> visitor) => visitor.Visit(this);
    }

    public class PropertyGetReplacementConfig : UpdateStepConfig<IEntityReference>
    {
        public PropertyGetReplacementConfig(IEntityReference source) : base(source)
        {
        }

        public override T Accept<T>(IUpdateStepConfigVisitor<T> visitor) => visitor.Visit(this);
    }

    public class ImplicitlyConvertibleMemberTypeChangeConfig : UpdateStepConfig<IEntityReference>
    {
        public ImplicitlyConvertibleMemberTypeChangeConfig(IEntityReference source) : base(source)
        {
        }

        public override T Accept<T>(IUpdateStepConfigVisitor<T> visitor) => visitor.Visit(this);
    }

    public class StringBasedMethodReplacerConfig : UpdateStepConfig<IEntityReference>
    {
        public StringBasedMethodReplacerConfig(IEntityReference source) : base(source)
        {
        }

        public override T Accept<T>(IUpdateStepConfigVisitor<T> visitor) => visitor.Visit(this);
    }

    public class AssemblyReferenceUpdateConfig : UpdateStepConfig<IEntityReference>
    {
        public AssemblyReferenceUpdateConfig(IEntityReference source) : base(source)
        {
        }

        public override T Accept<T>(IUpdateStepConfigVisitor<T> visitor) => visitor.Visit(this);
    }
}
