using System;

namespace CSharpImpl
{
    public class Driver : MarshalByRefObject
    {
        static void Main(string[] args)
        {
        }
    }
}
