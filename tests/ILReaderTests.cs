using System;
using Xunit;

namespace Tests
{
    public class ILReaderTests
    {
        [Fact]
        public void TheDisassemblerListsEachPublicMethodOfTheAssemblyItIsGiven()
        {
            string output = Programs.Run("CSharp.exe", "CSharp.exe");

            int start = output.IndexOf(".method public hidebysig instance Void F() cil managed");
            Assert.True(start >= 0, output);
            string body = output.Substring(start, output.IndexOf('}', start) - start);
            Assert.Contains(".maxstack 2", body);
            Assert.Contains(".locals System.Int32 (0) System.Int32 (1)", body);
            Assert.Contains("IL_0001: [Void F()] ldc.i4.5", body);
            Assert.Contains("IL_0003: [Void F()] ldc.i4.7", body);
            Assert.Contains("] add", body);
            Assert.Contains("] ldfld\tSystem.String s", body);
        }
    }
}
