/*
 * Holds an IL instruction with a 32-bit branch-target operand, stored exactly as passed and never
 * adjusted.
 */
using System.Linq;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;

namespace CSharp
{
    class InlineBrTargetInstruction : ILInstruction
    {
        private readonly int branchTarget;

        public InlineBrTargetInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, int branchTarget)
            : base(enclosingMethod, opcode, offset)
        {
            this.branchTarget = branchTarget;
        }

        public int BranchTarget
        {
            get { return branchTarget; }
        }

        public override string ToString()
        {
            StringBuilder s = new StringBuilder(base.ToString());
            // The space separates the target from the base text, so a base text X with target 12
            // prints as "X 12".
            s.Append(" ");
            s.Append(branchTarget);
            return s.ToString();
        }
    }
}
