/*
 * Represents an IL instruction whose operand is a field token, keeping both the raw token and the
 * FieldInfo it resolves to at construction.
 */
using System.Linq;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;

namespace CSharp
{
    class InlineFieldInstruction : ILInstruction
    {
        private readonly int fieldToken;
        private readonly FieldInfo field;

        public InlineFieldInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, int fieldToken)
            : base(enclosingMethod, opcode, offset)
        {
            this.fieldToken = fieldToken;
            // Resolves in the enclosing method's module, passing the declaring type's type
            // arguments and, for a generic method, the method's own, so tokens that name fields of
            // generic types resolve; a method with no declaring type passes null.
            this.field = enclosingMethod.Module.ResolveField(fieldToken,
                enclosingMethod.DeclaringType?.GetGenericArguments(),
                enclosingMethod.IsGenericMethod ? enclosingMethod.GetGenericArguments() : null);
        }

        public override string ToString()
        {
            StringBuilder s = new StringBuilder(base.ToString());
            s.Append('\t');
            s.Append(field);
            return s.ToString();
        }

        public FieldInfo Field
        {
            get { return field; }
        }

        public int FieldToken
        {
            get { return fieldToken; }
        }
    }
}
