using System.Reflection;
using System.Reflection.Emit;

namespace CSharp
{
    class ShortInlineIInstruction : ILInstruction
    {
        private readonly byte operand;

        public ShortInlineIInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, byte operand)
            : base(enclosingMethod, opcode, offset)
        {
            this.operand = operand;
        }

        public byte Operand
        {
            get { return operand; }
        }
    }
}
