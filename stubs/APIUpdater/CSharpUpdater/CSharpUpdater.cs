// Replacement for a missing library: the API updater's C# script updater. Roslyn parses and binds
// the scripts; the rewriting for each rule kind is written here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace CSharpUpdater
{
    /// <summary>
    /// Rewrites C# that uses the old API of each rule into C# that uses the new one, changing only
    /// the tokens a rule applies to and keeping all other text and trivia.
    /// </summary>
    public class CSharpUpdater : IScriptUpdater
    {
        private static readonly Lazy<MetadataReference[]> FrameworkReferences = new Lazy<MetadataReference[]>(() =>
            ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator).Select(p => (MetadataReference)MetadataReference.CreateFromFile(p)).ToArray());

        private readonly ConfigurationProvider config;
        private readonly bool logUpdates;
        private readonly IAPIUpdaterListener listener;

        /// <param name="logUpdates">Reports each applied update to the listener.</param>
        public CSharpUpdater(ConfigurationProvider config, bool logUpdates, IAPIUpdaterListener listener)
        {
            this.config = config;
            this.logUpdates = logUpdates;
            this.listener = listener;
        }

        /// <summary>
        /// Binds the files against the parameters' references and the running framework.
        /// </summary>
        public IEnumerable<SourceFile> Update(IEnumerable<SourceFile> files, UpdaterParameters parameters)
        {
            var languageVersion = LanguageVersion.Latest;
            if (parameters.LanguageVersion != null)
                LanguageVersionFacts.TryParse(parameters.LanguageVersion, out languageVersion);
            var options = new CSharpParseOptions(languageVersion, preprocessorSymbols: parameters.Defines);

            var trees = files.Select(f => CSharpSyntaxTree.ParseText(f.Contents, options, f.FileName)).ToList();
            var references = FrameworkReferences.Value.Concat(parameters.References.Select(r => MetadataReference.CreateFromFile(r.Path)));
            var compilation = CSharpCompilation.Create(parameters.AssemblyName, trees, references, new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

            var updated = new List<SourceFile>();
            foreach (var tree in trees)
            {
                var contents = new Rewriter(this, compilation, tree).Rewrite();
                if (contents != null)
                    updated.Add(new SourceFile { FileName = tree.FilePath, Contents = contents });
            }
            return updated;
        }

        /// <summary>
        /// Rewrites one file. Nodes are bound in the original tree, before their children are
        /// rewritten.
        /// </summary>
        private class Rewriter : CSharpSyntaxRewriter
        {
            private const string LocalsAnnotation = "APIUpdater.RemovedArguments";

            private readonly CSharpUpdater updater;
            private readonly Compilation compilation;
            private readonly SyntaxTree tree;
            private readonly SemanticModel model;
            private readonly Dictionary<StatementSyntax, string> locals = new Dictionary<StatementSyntax, string>();
            private readonly List<string> usings = new List<string>();
            private int applied;

            public Rewriter(CSharpUpdater updater, Compilation compilation, SyntaxTree tree)
            {
                this.updater = updater;
                this.compilation = compilation;
                this.tree = tree;
                model = compilation.GetSemanticModel(tree);
            }

            /// <returns>The updated text, or null when no rule applied.</returns>
            public string Rewrite()
            {
                var root = Visit(tree.GetRoot());
                if (applied == 0)
                    return null;

                var insertions = root.GetAnnotatedNodes(LocalsAnnotation)
                    .Select(n => new TextChange(new TextSpan(n.SpanStart, 0), n.GetAnnotations(LocalsAnnotation).Single().Data))
                    .OrderBy(c => c.Span.Start);
                return string.Concat(usings.Select(u => $"using {u};")) + root.GetText().WithChanges(insertions);
            }

            public override SyntaxNode Visit(SyntaxNode node)
            {
                // Names and member accesses are bound once, for both the type and the member rules.
                if (node is NameSyntax || node is MemberAccessExpressionSyntax)
                {
                    var expression = (ExpressionSyntax)node;
                    var symbol = model.GetSymbolInfo(expression).Symbol;
                    var replacement = ReplaceType(expression, symbol) ?? ReplaceMember(expression, symbol);
                    if (replacement != null)
                        return replacement;
                }

                var result = base.Visit(node);
                if (node is StatementSyntax statement && locals.TryGetValue(statement, out var declarations))
                    result = result.WithAdditionalAnnotations(new SyntaxAnnotation(LocalsAnnotation, declarations));
                return result;
            }

            /// <summary>
            /// Method signature change: the arguments at the removed indices are dropped from the
            /// call and kept as locals declared just before its statement.
            /// </summary>
            public override SyntaxNode VisitInvocationExpression(InvocationExpressionSyntax node)
            {
                var method = model.GetSymbolInfo(node).Symbol as IMethodSymbol;
                var spec = SpecOf(method?.ReducedFrom ?? method);
                var rule = spec == null ? null : updater.config.All.OfType<MethodSignatureChangeConfig>().FirstOrDefault(c => c.Source.Matches(spec));
                var statement = node.FirstAncestorOrSelf<StatementSyntax>();
                var visited = (InvocationExpressionSyntax)base.VisitInvocationExpression(node);
                if (rule == null || statement == null)
                    return visited;

                // A call in extension form passes the removed method's first parameter as its receiver.
                var firstIndex = method.ReducedFrom == null ? 0 : 1;
                var arguments = visited.ArgumentList.Arguments;
                var position = node.GetLocation().GetLineSpan().StartLinePosition;
                var declarations = arguments.Where((a, i) => rule.Removals.Contains(i + firstIndex))
                    .Select(a => $"var {UniqueNameProvider.Instance.MakeName(method.Name, position.Line + 1, position.Character + 1)} = {a}; ");
                var kept = arguments.Where((a, i) => !rule.Removals.Contains(i + firstIndex)).ToList();

                locals[statement] = (locals.TryGetValue(statement, out var earlier) ? earlier : string.Empty) + string.Concat(declarations);
                Applied(node, rule);
                var separators = arguments.GetSeparators().Take(Math.Max(kept.Count - 1, 0));
                return visited.WithArgumentList(visited.ArgumentList.WithArguments(SyntaxFactory.SeparatedList(kept, separators)));
            }

            /// <summary>
            /// Move to namespace and type reference update: a type name that binds to the source,
            /// or that is written as its qualified name and binds to nothing, takes the new name;
            /// generic arguments stay.
            /// </summary>
            private SyntaxNode ReplaceType(ExpressionSyntax expression, ISymbol symbol)
            {
                if (IsNameOfParent(expression) || expression is IdentifierNameSyntax { IsVar: true })
                    return null;

                var boundType = symbol is INamedTypeSymbol type ? new TypeReferenceSpec(null, ILName(type.OriginalDefinition)) : null;
                var written = symbol == null ? WrittenName(expression) : null;
                var update = updater.config.TypesToReplace.FirstOrDefault(t => boundType != null ? t.Source.Matches(boundType) : SourceCodeName(t.Source) == written);
                if (update != null)
                    return Replace(expression, update.Target.ToILQualifiedName().ILToSourceCodeName(), update);

                var move = written == null ? null : updater.config.All.OfType<MoveToNamespaceConfig>().FirstOrDefault(m => SourceCodeName(m.Source) == written);
                return move == null ? null : Replace(expression, (move.Target + "." + move.Source.EntityName).ILToSourceCodeName(), move);
            }

            /// <summary>
            /// Member reference replacement: an access or call that binds to the source member takes
            /// the target's name. A static one on another type also takes the target type's name;
            /// where the receiver stays and the target is an extension method, its namespace is
            /// imported.
            /// </summary>
            private SyntaxNode ReplaceMember(ExpressionSyntax expression, ISymbol symbol)
            {
                if (!(expression is SimpleNameSyntax || expression is MemberAccessExpressionSyntax))
                    return null;

                var reducedFrom = (symbol as IMethodSymbol)?.ReducedFrom;
                var spec = SpecOf(reducedFrom ?? symbol);
                var rule = spec == null ? null : updater.config.MemberReferencesToReplace.FirstOrDefault(r => r.Source.Matches(spec));
                if (rule == null)
                    return null;

                // A qualified access is replaced whole; its name alone is never reached then.
                if (symbol.IsStatic && reducedFrom == null && !rule.IsSimpleNameReplacement())
                    return Replace(expression, rule.Target.DeclaringType.QualifiedName.ILToSourceCodeName() + "." + rule.Target.MemberName, rule);
                if (expression is MemberAccessExpressionSyntax)
                    return null;

                ImportExtensionTarget(rule);
                Applied(expression, rule);
                var name = (SimpleNameSyntax)expression;
                if (name is GenericNameSyntax generic)
                    name = generic.WithTypeArgumentList((TypeArgumentListSyntax)Visit(generic.TypeArgumentList));
                return name.WithIdentifier(SyntaxFactory.Identifier(rule.Target.MemberName).WithTriviaFrom(name.Identifier));
            }

            private void ImportExtensionTarget(MemberReferenceReplacementConfig rule)
            {
                var targetType = compilation.GetTypeByMetadataName(rule.Target.DeclaringType.ToILQualifiedName().Replace('/', '+'));
                var isExtension = targetType != null && targetType.GetMembers(rule.Target.MemberName).OfType<IMethodSymbol>().Any(m => m.IsExtensionMethod);
                if (!isExtension || targetType.ContainingNamespace.IsGlobalNamespace)
                    return;

                var namespaceName = targetType.ContainingNamespace.ToDisplayString();
                var imported = ((CompilationUnitSyntax)tree.GetRoot()).Usings.Any(u => u.Name?.ToString() == namespaceName);
                if (!imported && !usings.Contains(namespaceName))
                    usings.Add(namespaceName);
            }

            /// <summary>
            /// Replaces the whole expression with the new name, followed by the (rewritten) type
            /// arguments of its last name.
            /// </summary>
            private SyntaxNode Replace(ExpressionSyntax expression, string newName, IUpdateStepConfig rule)
            {
                Applied(expression, rule);
                var typeArguments = (LastName(expression) as GenericNameSyntax)?.TypeArgumentList;
                var text = newName + (typeArguments == null ? string.Empty : Visit(typeArguments).ToFullString());
                return SyntaxFactory.ParseTypeName(text).WithTriviaFrom(expression);
            }

            private void Applied(SyntaxNode node, IUpdateStepConfig rule)
            {
                applied++;
                if (!updater.logUpdates)
                    return;

                var position = node.GetLocation().GetLineSpan().StartLinePosition;
                updater.listener?.Log(LogLevel.Info, $"{tree.FilePath}({position.Line + 1},{position.Character + 1}): applied {rule}");
            }

            private static bool IsNameOfParent(ExpressionSyntax expression)
            {
                return expression.Parent is QualifiedNameSyntax qualified && qualified.Right == expression
                    || expression.Parent is MemberAccessExpressionSyntax access && access.Name == expression
                    || expression.Parent is AliasQualifiedNameSyntax alias && alias.Name == expression;
            }

            private static SimpleNameSyntax LastName(ExpressionSyntax expression)
            {
                switch (expression)
                {
                    case QualifiedNameSyntax qualified:
                        return qualified.Right;
                    case MemberAccessExpressionSyntax access:
                        return access.Name;
                    case AliasQualifiedNameSyntax alias:
                        return alias.Name;
                    default:
                        return expression as SimpleNameSyntax;
                }
            }

            /// <summary>
            /// The name as written, generic names with their arity mark (<c>Ns.List`1</c>).
            /// </summary>
            private static string WrittenName(ExpressionSyntax expression)
            {
                switch (expression)
                {
                    case QualifiedNameSyntax qualified:
                        return WrittenName(qualified.Left) + "." + WrittenName(qualified.Right);
                    case MemberAccessExpressionSyntax access:
                        return WrittenName(access.Expression) + "." + WrittenName(access.Name);
                    case AliasQualifiedNameSyntax alias:
                        return WrittenName(alias.Name);
                    case GenericNameSyntax generic:
                        return generic.Identifier.ValueText + "`" + generic.Arity;
                    case IdentifierNameSyntax identifier:
                        return identifier.Identifier.ValueText;
                    default:
                        return null;
                }
            }

            private static string SourceCodeName(TypeReferenceSpec type) => type.ToILQualifiedName().Replace('/', '.');
        }

        /// <summary>
        /// The spec of a field, property, event or method, named as Cecil names it.
        /// </summary>
        private static MemberReferenceSpec SpecOf(ISymbol symbol)
        {
            symbol = symbol?.OriginalDefinition;
            var elementType = symbol switch
            {
                IMethodSymbol method => method.ReturnType,
                IPropertySymbol property => property.Type,
                IFieldSymbol field => field.Type,
                IEventSymbol @event => @event.Type,
                _ => null
            };
            if (elementType == null || symbol.ContainingType == null)
                return null;

            var parameterTypes = (symbol as IMethodSymbol)?.Parameters
                .Select(p => new TypeReferenceSpec(null, ILName(p.Type) + (p.RefKind == RefKind.None ? string.Empty : "&")))
                .ToList();
            return new MemberReferenceSpec(new TypeReferenceSpec(null, ILName(symbol.ContainingType)), symbol.Name, new TypeReferenceSpec(null, ILName(elementType)), parameterTypes);
        }

        /// <summary>
        /// The type's name as Cecil's <c>FullName</c> spells it; a generic definition is followed
        /// by its parameter names.
        /// </summary>
        private static string ILName(ITypeSymbol type)
        {
            switch (type)
            {
                case IArrayTypeSymbol array:
                    return ILName(array.ElementType) + "[" + new string(',', array.Rank - 1) + "]";
                case IPointerTypeSymbol pointer:
                    return ILName(pointer.PointedAtType) + "*";
                case INamedTypeSymbol named:
                    var arguments = named.TypeArguments.Length == 0 ? string.Empty : "<" + string.Join(",", named.TypeArguments.Select(ILName)) + ">";
                    return BareName(named) + arguments;
                default:
                    return type.Name;
            }
        }

        private static string BareName(INamedTypeSymbol type)
        {
            if (type.ContainingType != null)
                return BareName(type.ContainingType) + "/" + type.MetadataName;
            var containingNamespace = type.ContainingNamespace;
            return containingNamespace == null || containingNamespace.IsGlobalNamespace ? type.MetadataName : containingNamespace.ToDisplayString() + "." + type.MetadataName;
        }
    }
}
