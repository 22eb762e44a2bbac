/*
 * An IL instruction whose branch-target operand is held as a 16-bit short, stored as passed;
 * unlike the 32-bit form, it is not added to ToString.
 */
using System.Reflection;
using System.Reflection.Emit;

namespace CSharp
{
    class ShortInlineBrTargetInstruction : ILInstruction
    {
        private readonly short branchTarget;

        public ShortInlineBrTargetInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, short branchTarget)
            : base(enclosingMethod, opcode, offset)
        {
            this.branchTarget = branchTarget;
        }

        public short BranchTarget
        {
            get { return branchTarget; }
        }
    }
}
