/*
 * Represents an IL instruction whose operand is a single signed byte immediate, such as ldc.i4.s,
 * which ILReader builds for ShortInlineI opcodes.
 */
using System.Reflection;
using System.Reflection.Emit;

namespace CSharp
{
    class ShortInlineIInstruction : ILInstruction
    {
        private readonly sbyte operand;

        public ShortInlineIInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, sbyte operand)
            : base(enclosingMethod, opcode, offset)
        {
            this.operand = operand;
        }

        public sbyte Operand
        {
            get { return operand; }
        }
    }
}
