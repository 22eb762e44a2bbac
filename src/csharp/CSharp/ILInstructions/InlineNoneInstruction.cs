/*
 * An IL instruction with no operand; it only passes the method, opcode and offset to the
 * ILInstruction base.
 */
using System.Reflection;
using System.Reflection.Emit;

namespace CSharp
{
    public class InlineNoneInstruction : ILInstruction
    {
        public InlineNoneInstruction(MethodBase enclosingMethod, OpCode opcode, int offset)
            : base(enclosingMethod, opcode, offset)
        {
        }
    }
}
