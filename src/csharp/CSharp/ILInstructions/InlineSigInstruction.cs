/*
 * An IL instruction whose operand is a signature metadata token, kept as the raw int and never
 * resolved here.
 */
using System.Reflection;
using System.Reflection.Emit;

namespace CSharp
{
    class InlineSigInstruction : ILInstruction
    {
        private readonly int metadataSig;

        public InlineSigInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, int metadataSig)
            : base(enclosingMethod, opcode, offset)
        {
            this.metadataSig = metadataSig;
        }

        public int MetadataSig
        {
            get { return metadataSig; }
        }
    }
}
