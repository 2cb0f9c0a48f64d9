// Replacement for a missing library: a visitor over the types and members of a Cecil assembly.
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Rocks;

namespace Unity.Cecil.Visitor
{
    /// <summary>
    /// Visited for each type and member of an assembly; each visit does nothing unless overridden.
    /// </summary>
    public class Visitor
    {
        public virtual void Visit(TypeDefinition type)
        {
        }

        public virtual void Visit(FieldDefinition field)
        {
        }

        public virtual void Visit(PropertyDefinition property)
        {
        }

        public virtual void Visit(EventDefinition @event)
        {
        }

        public virtual void Visit(MethodDefinition method)
        {
        }
    }

    public static class VisitorExtensions
    {
        /// <summary>
        /// Walks every module, type (nested ones too) and member of the assembly.
        /// </summary>
        public static void Accept(this AssemblyDefinition assembly, Visitor visitor)
        {
            foreach (var type in assembly.Modules.SelectMany(m => m.GetAllTypes()))
            {
                visitor.Visit(type);
                foreach (var field in type.Fields)
                    visitor.Visit(field);
                foreach (var property in type.Properties)
                    visitor.Visit(property);
                foreach (var @event in type.Events)
                    visitor.Visit(@event);
                foreach (var method in type.Methods)
                    visitor.Visit(method);
            }
        }
    }
}
