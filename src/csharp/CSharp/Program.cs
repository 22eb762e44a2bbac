/*
 * Loads the assembly named by the first command-line argument and prints an IL listing, built by
 * ILReader.ToString, for every public method of every non-abstract class in each of its modules.
 * It then waits for a line of input before exiting.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

namespace CSharp
{
    class Program
    {
        string s = "abc";
        public void F()
        {
            int x = 5;
            int y = 7;
            Console.WriteLine(x+y);
            Console.WriteLine(s);
        }

        static void Main(string[] args)
        {
            Assembly assembly = Assembly.LoadFile(Path.GetFullPath(args[0]));
            Module[] modules = assembly.GetModules();
            foreach (Module module in modules)
            {
                Type[] types = module.GetTypes();
                foreach(Type type in types)
                {
                    if(type.IsClass && !type.IsAbstract)
                    {
                        // GetMethods with no flags returns public instance and static methods,
                        // inherited ones included, so methods declared on base classes such as
                        // Object are listed too.
                        MethodInfo[] methods = type.GetMethods();
                        foreach(MethodInfo method in methods)
                        {
                            ILReader r = new ILReader(method);
                            Console.WriteLine(r.ToString());
                        }
                    }
                }
            }
            Console.ReadLine();
        }
    }
}
