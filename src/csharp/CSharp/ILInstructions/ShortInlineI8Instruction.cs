/*
 * An IL instruction holding a 64-bit long operand exactly as passed, exposed read-only through
 * Operand and never converted here.
 */
using System.Reflection;
using System.Reflection.Emit;

namespace CSharp
{
    class ShortInlineI8Instruction : ILInstruction
    {
        private readonly long operand;

        public ShortInlineI8Instruction(MethodBase enclosingMethod, OpCode opcode, int offset, long operand)
            : base(enclosingMethod, opcode, offset)
        {
            this.operand = operand;
        }

        public long Operand
        {
            get { return operand; }
        }
    }
}
