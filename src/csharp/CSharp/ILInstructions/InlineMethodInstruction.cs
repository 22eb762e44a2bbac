/*
 * Represents an IL instruction whose operand is a method metadata token, which the constructor
 * resolves once to a MethodBase through the enclosing method's module. It tries fewer generic
 * arguments on each attempt until one yields a method. Target stays null if every attempt fails,
 * while Metadata always keeps the raw token.
 */
using System;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;

namespace CSharp
{
    class InlineMethodInstruction : ILInstruction
    {
        private readonly int metadata;
        private readonly MethodBase target;

        public InlineMethodInstruction(MethodBase enclosingMethod, OpCode opcode, int offset, int metadata)
            : base(enclosingMethod, opcode, offset)
        {
            this.metadata = metadata;

            // The first attempt supplies both the declaring type's and the enclosing method's
            // generic arguments, which a token that refers to generic parameters needs in order to
            // resolve.
            try
            {
                target = TryResolveTarget(enclosingMethod,
                    enclosingMethod.DeclaringType.GetGenericArguments(),
                    enclosingMethod.GetGenericArguments());
            }
            catch (NotSupportedException)
            {
                //ignore and try something else          
            }

            try
            {
                // This retry drops the method generic arguments. It runs when the first attempt
                // returned null or threw while collecting arguments, for example when
                // GetGenericArguments is not supported for the enclosing method.
                if (target == null)
                {
                    target = TryResolveTarget(enclosingMethod,
                        enclosingMethod.DeclaringType.GetGenericArguments(),
                        new Type[0]);
                }
            }
            catch (NotSupportedException)
            {
                //ignore and try something else            
            }

            try
            {
                if (target == null)
                {
                    // This is the last attempt, with no generic arguments at all; if it also
                    // fails, target remains null.
                    target = TryResolveTarget(enclosingMethod, new Type[0], new Type[0]);
                }
            }
            catch (NotSupportedException)
            {
                //give up and move on              
            }
        }

        /// <summary>
        /// Returns null instead of throwing for argument, bad-image and not-supported errors,
        /// printing each one to the console, so the constructor falls through to its next attempt.
        /// </summary>
        MethodBase TryResolveTarget(MethodBase method, Type[] typeGenericArgs, Type[] methodGenericArgs)
        {
            try
            {
                return method.Module.ResolveMethod(metadata, typeGenericArgs, methodGenericArgs);
            }
            catch (ArgumentException ae)
            {
                Console.WriteLine(ae);
                //swallow debugging exceptions that arise from bad type arguments            
            }
            catch (BadImageFormatException bfe)
            {
                Console.WriteLine(bfe);
                //swallow exceptions for debugging that arise from bad metadata
            }
            catch (NotSupportedException nse)
            {
                //swallow exceptions arising from enclosing method being a
                //dynamic method being JIT compiled into IL.
                Console.WriteLine(nse);
            }
            return null;
        }


        public override string ToString()
        {
            StringBuilder s = new StringBuilder(base.ToString());
            s.Append('\t');
            // A null target appends nothing, leaving the base text followed by a tab.
            return s.Append(target).ToString();
        }

        public int Metadata
        {
            get { return metadata; }
        }

        public MethodBase Target
        {
            get
            {
                return target;
            }
        }
    }
}
