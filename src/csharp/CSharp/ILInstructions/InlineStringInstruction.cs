/*
 * An IL instruction whose operand is a string metadata token; only the raw int is stored and
 * exposed, and the string itself is never looked up.
 */
using System.Reflection;
using System.Reflection.Emit;

namespace CSharp
{
    class InlineStringInstruction : ILInstruction
    {
        private readonly int metadataString;

        public InlineStringInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, int metadataString)
            : base(enclosingMethod, opcode, offset)
        {
            this.metadataString = metadataString;
        }

        public int MetadataString
        {
            get { return metadataString; }
        }
    }
}
