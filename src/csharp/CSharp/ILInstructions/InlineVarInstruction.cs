/*
 * An IL instruction whose operand is a 16-bit variable ordinal, stored unchanged as a ushort, so
 * its values run from 0 to 65535.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace CSharp
{
    class InlineVarInstruction : ILInstruction
    {
        private readonly UInt16 varOrdinal;

        public InlineVarInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, ushort varOrdinal)
            : base(enclosingMethod, opcode, offset)
        {
            this.varOrdinal = varOrdinal;
        }

        public ushort VarOrdinal
        {
            get { return varOrdinal; }
        }
    }
}
