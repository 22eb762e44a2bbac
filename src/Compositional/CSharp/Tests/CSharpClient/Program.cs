/*
 * Exercises the metadata driver from a console program and sets its answers beside those of
 * System.Reflection. Main reads a text file line by line, takes the text after each line's first
 * comma as an assembly path, asks the shared Driver for that path's image index and prints both
 * values, then makes one class lookup. MainOrig runs a longer chain of probes: it loads assemblies
 * through reflection, then asks Driver.GetDriver() for images, classes, methods, attributes,
 * fields and exception handlers and prints names and counts. Every driver call goes through the
 * one lazily created Driver instance, so all of them share its image, class and method handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using CSharp;
using System.Diagnostics;
using System.Web.UI;
using System.Collections;
using System.Security.Principal;
using System.Security.Permissions;

namespace CSharpClient
{
    class Program
    {
        /// <summary>
        /// Expects args[0] to name a readable file. With no argument, args[0] throws
        /// IndexOutOfRangeException, and a missing file makes the FileStream constructor throw.
        /// </summary>
        static void Main(string[] args)
        {
            // l1 collects the path strings and l2 the matching image indices in the same order, so
            // entry k of each list belongs to input line k.
            ArrayList l1 = new ArrayList();
            ArrayList l2 = new ArrayList();
            FileStream file = new FileStream(args[0], FileMode.Open);
            // Lines are decoded with code page 932, so the input file must be written in that
            // encoding for non-ASCII path characters to come through intact.
            StreamReader reader = new StreamReader(file, Encoding.GetEncoding(932));
            String line;
            while ((line = reader.ReadLine()) != null)
            {
                // Keeps the text after the first comma, so "7,C:\a.dll" yields "C:\a.dll". With no
                // comma, IndexOf gives -1, so Substring(0) keeps the whole line.
                String dll = line.Substring(line.IndexOf(",")+1);
                Console.WriteLine(dll);
                l1.Add(dll);
                // Each call crosses into the driver's private domain. The int it returns is the
                // image handle that later calls such as FindClass and ImageAllClasses take.
                int i = Driver.GetDriver().FindImage(dll);
                l2.Add(i);
                Console.WriteLine(i);
            }
            // Closing the StreamReader also closes the FileStream it wraps, so the second Close
            // has nothing left to release.
            reader.Close();
            file.Close();
            // Passes 31 directly as the image index instead of a value from FindImage, so the
            // lookup depends on which image holds that index. The package is given '/'-separated.
            Driver.GetDriver().FindClass(31, "RoleInfo", "DotNetNuke/Security/Roles");
        }

        /// <summary>
        /// Runs each probe in sequence with fixed paths. Nothing here catches, so the first missing
        /// file, type or member ends the whole run.
        /// </summary>
        private static void MainOrig(string[] args)
        {
            Assembly a = Assembly.LoadFrom(@"r:\Apps.Net\Sample-CMS\cs\bin\Intelligencia.UrlRewriter.dll");
            // Lists the referenced assemblies, then prints the declaring type of every custom
            // attribute constructor on each type, which is the attribute's own type.
            foreach (AssemblyName n in a.GetReferencedAssemblies())
            {
                Console.WriteLine(n);
            }
            foreach (Type t in a.GetTypes())
            {
                IList<CustomAttributeData> c = CustomAttributeData.GetCustomAttributes(t);
                foreach (CustomAttributeData d in c)
                {
                    Console.WriteLine(d.Constructor.DeclaringType);
                }
            }
            // The same attribute listing is repeated for a second assembly and then through the
            // driver just below, so the reflection output and the driver output can be compared.
            Assembly asm = Assembly.LoadFrom(@"R:\Apps.NET\test.data\test.data.comp\bin\test.data.dll");
            foreach (Type t in asm.GetTypes())
            {
                IList<CustomAttributeData> c = CustomAttributeData.GetCustomAttributes(t);
                foreach (CustomAttributeData d in c)
                {
                    Console.WriteLine(d.Constructor.DeclaringType);
                }
            }
            int image = Driver.GetDriver().FindImage(@"R:\Apps.NET\test.data\test.data.comp\bin\test.data.dll");
            // For each class handle of the image, prints its name and the names of its custom
            // attribute handles as the driver reports them.
            foreach (int cls in Driver.GetDriver().ImageAllClasses(image))
            {
                Console.WriteLine(Driver.GetDriver().ClassGetName(cls));
                int[] attributes = Driver.GetDriver().ClassGetCustomAttributes(cls);
                foreach (int attribute in attributes)
                {
                    Console.WriteLine("Att: " + Driver.GetDriver().ClassGetName(attribute));
                }
            }

            // Must be registered before ReflectionOnlyLoadFrom, because reflection-only loads do
            // not resolve dependencies themselves and raise this event for each one.
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += new ResolveEventHandler(CurrentDomain_ReflectionOnlyAssemblyResolve);

            Assembly assembly = Assembly.LoadFrom(@"C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727\Microsoft.VisualC.Dll");

            // Loads metadata only; the types can be inspected but not executed.
            Assembly asm2 = Assembly.ReflectionOnlyLoadFrom(@"C:\Temp\Test.dll");

            foreach (Type t in asm2.GetTypes())
            {
                // The results of GetMethods and GetCustomAttributes are discarded. The calls force
                // each type's members and attributes to be resolved, which raises
                // ReflectionOnlyAssemblyResolve for any missing dependency.
                t.GetMethods();
                IList<CustomAttributeData> c = CustomAttributeData.GetCustomAttributes(t);
                Console.WriteLine(t.Name);
            }

            int image2 = Driver.GetDriver().FindImage(@"R:\Apps.Net\test.data\test.data.comp\bin\test.data.dll");
            int[] classes = Driver.GetDriver().ImageAllClasses(image2);
            foreach (int cls in classes)
            {
                string name = Driver.GetDriver().ClassGetName(cls);
                // Only classes whose names contain "Attribute" are examined. Each of their custom
                // attribute handles is turned into a type handle and then into a class name.
                if (name.Contains("Attribute"))
                {
                    int[] attributes = Driver.GetDriver().ClassGetCustomAttributes(cls);
                    foreach (int attribute in attributes)
                    {
                        int type = Driver.GetDriver().AttributeGetType(attribute);
                        Console.WriteLine(Driver.GetDriver().ClassGetName(type));
                        Console.WriteLine();
                    }
                }
            }

            int image3 = Driver.GetDriver().FindImage(@"C:\Documents and Settings\user1\SametimeTranscripts\ScanTypes.dll");
            int[] classes3 = Driver.GetDriver().ImageAllClasses(image3);

            Assembly assembly2 = Assembly.LoadFrom(@"C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727\System.Web.dll");
            Type pageType = assembly2.GetType("System.Web.UI.Page");
            MethodInfo vrisf = pageType.GetMethod("VerifyRenderingInServerForm");
            // ResolveMethod turns a metadata token into a MethodBase, resolved within the module
            // that declares VerifyRenderingInServerForm.
            MethodBase mbase = vrisf.Module.ResolveMethod(100664464);

            int image4 = Driver.GetDriver().FindImage(@"C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727\mscorlib.dll");
            int c1 = Driver.GetDriver().FindClass(image4, "IntPtr", "System");

            Assembly assembly5 = Assembly.LoadFrom(@"R:\Apps.Net\Altoro\AltoroProj\bin\App_Web_ioo_afcg.dll");
            Type t3 = assembly5.GetType("Altoro.Subscribe");
            // Page_Load is non-public, so both the NonPublic and Instance flags are needed.
            // Without them GetMethod returns null, and ILReader would receive null.
            MethodInfo pageLoad = t3.GetMethod("Page_Load", BindingFlags.NonPublic | BindingFlags.Instance);

            ILReader r= new ILReader(pageLoad);
            string text = r.ToString();
            Console.WriteLine(text);

            // Runs an external dump tool with fixed arguments. Its output is not read here.
            ProcessStartInfo startInfo = new ProcessStartInfo(@"C:\temp\DIA2Dump\Debug\Dia2Dump.exe", "-lines \"get_Likability\" \"c:\\temp\\DemoApp\\bin\\Debug\\DemoApp.pdb");
            Process p = new Process();
            p.OutputDataReceived +=new DataReceivedEventHandler(p_OutputDataReceived);
            p.StartInfo = startInfo;
            p.Start();

            // Polls HasExited in a tight loop, so this thread stays busy until the child process
            // ends.
            do
            {
            } while (! p.HasExited);

            Assembly ast6 = Assembly.LoadFrom(@"R:\Apps.Net\Altoro\AltoroProj\bin\Altoro.dll");
            
            // GetFiles opens a FileStream for each file of the assembly, and each one is closed
            // right away so no file handle stays open.
            FileStream[] files = ast6.GetFiles();
            foreach (FileStream f in files)
            {
                f.Close();
            }

            string[] names = ast6.GetManifestResourceNames();
            foreach (string name in names)
            {
                // The using block opens and disposes the resource stream, while
                // GetManifestResourceInfo supplies the text that gets printed.
                using (Stream s = ast6.GetManifestResourceStream(name))
                {
                    ManifestResourceInfo inf = ast6.GetManifestResourceInfo(name);
                    Console.WriteLine(inf);
                }
            }

            foreach (Module mod in ast6.GetModules())
            {

            }

            // Takes the fifth entry of the array, so which method is read depends on the order in
            // which GetMethods returns object's non-public instance methods.
            MethodInfo[] methods = typeof(object).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance);
            ILReader r2 = new ILReader(methods[4]);
            Console.WriteLine(r2.ToString());

            string name2 = typeof(int).Name;
            bool x = typeof(void).IsPrimitive;


             int image5 = Driver.GetDriver().FindImage(@"C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727\System.Runtime.Serialization.Formatters.Soap.dll");
            int c3 = Driver.GetDriver().FindClass(image5, "HttpRequest", "System/Web");
            int image6 = Driver.GetDriver().FindImage(@"R:\Apps.Net\Altoro\AltoroProj\bin\App_global.asax.dll");
            int image7 = Driver.GetDriver().FindImage(@"R:\Apps.Net\Altoro\AltoroProj\bin\App_Web_ioo_afcg.dll");
            int c4 = Driver.GetDriver().FindClass(image7, "Artificial", @"com\ibm\wala\model\taint");
            int[] c5 = Driver.GetDriver().ImageAllClasses(image7);
            // For each class of the image, prints the parameter count of every declared instance
            // method, then of every declared static method.
            foreach (int c6 in c5)
            {
                int[] methods2 = Driver.GetDriver().ClassGetDeclaredInstanceMethods(c6);
                foreach (int m in methods2)
                {
                    Console.WriteLine(Driver.GetDriver().MethodGetNumberOfParameters(m));
                }
                int[] methods3 = Driver.GetDriver().ClassGetDeclaredStaticMethods(c6);
                foreach (int m in methods3)
                {
                    Console.WriteLine(Driver.GetDriver().MethodGetNumberOfParameters(m));
                }
            }

            int image8 = Driver.GetDriver().FindImage(@"R:\Apps.NET\Altoro\AltoroProj\bin\Altoro.dll");
            int c7 = Driver.GetDriver().FindClass(image8, "User", @"Microsoft.VisualBasic.ApplicationServices");
            int c8 = Driver.GetDriver().FindClass(image8, "Utils", @"Microsoft.VisualBasic.CompilerServices");
            int[] methodsX = Driver.GetDriver().ClassGetDeclaredStaticMethods(c8);
            foreach (int m in methodsX)
            {
                string name3 = Driver.GetDriver().MethodGetName(m);
                // Only methods whose names contain GetResourceString have their handlers read.
                // Each catch type token is resolved against its own method m, because a token only
                // has meaning inside the module that holds that method.
                if (name3.Contains("GetResourceString"))
                {


                    CSharp.ExceptionEntry[] handlers = Driver.GetDriver().MethodGetHandlers(m);
                    
                    foreach (CSharp.ExceptionEntry e in handlers)
                    {
                        //resolve exception type
                        int type_token = Driver.GetDriver().ResolveTypeToken(m, e.CatchTypeToken);
                        string exceptionType = Driver.GetDriver().ClassGetName(type_token);
                        Console.WriteLine(exceptionType);
                    }
                    // Console.WriteLine on an array prints its type name, not its entries.
                    Console.WriteLine(handlers);
                }
            }
            // Repeats the same lookup 1000 times. Each call passes through the driver's memory
            // check and, above the soft budget, advances its cache-clear counter.
            for (int i = 0; i < 1000; i++)
            {
                Driver.GetDriver().FindClass(image8, "User", @"Microsoft.VisualBasic.ApplicationServices");
            }
             int[] altoroClasses = Driver.GetDriver().ImageAllClasses(image8);
            foreach (int v in altoroClasses)
            {
                Console.WriteLine(Driver.GetDriver().ClassGetName(v));
                // Concat joins the instance and static method handles, so every declared method of
                // the class has its handlers read exactly once.
                foreach (int m in Driver.GetDriver().ClassGetDeclaredInstanceMethods(v).Concat(Driver.GetDriver().ClassGetDeclaredStaticMethods(v)))
                {
                    CSharp.ExceptionEntry[] handlers = Driver.GetDriver().MethodGetHandlers(m);
                    Console.WriteLine(handlers);
                }
            }

            int myProject = Driver.GetDriver().FindClass(image8, "MyProject", @"Altoro/My");
            int[] myProjectInstanceMethods = Driver.GetDriver().ClassGetDeclaredInstanceMethods(myProject);
            foreach (int m in myProjectInstanceMethods)
            {
                Console.WriteLine(Driver.GetDriver().MethodGetName(m));
            }
            

            int[] myProjectStaticMethods = Driver.GetDriver().ClassGetDeclaredStaticMethods(myProject);
            foreach (int m in myProjectStaticMethods)
            {
                Console.WriteLine(Driver.GetDriver().MethodGetName(m));
            }

            int c10 = Driver.GetDriver().FindClass(image4, "OleDbCommand", @"System/Data/OleDb");
            int image11 = Driver.GetDriver().FindImage(@"C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727\System.Data.dll");
            int c11 = Driver.GetDriver().FindClass(image11, "DbConnectionFactory", @"System/Data/ProviderBase");

            int image12 = Driver.GetDriver().ClassGetImage(c11);
            int c12 = Driver.GetDriver().FindClass(image11, "OleDbCommand", @"System/Data/OleDb");
            int image13 = Driver.GetDriver().FindImage(@"C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727\System.Xml.dll");
            int c13 = Driver.GetDriver().FindClass(image13, "XmlAttribute", @"System/Xml");
            int image14 = Driver.GetDriver().FindImage(@"D:\development\private\DemoApp\bin\Debug\DemoApp.exe");
            int c14 = Driver.GetDriver().FindClass(image14, "Object", @"System");
            int image15 = Driver.GetDriver().FindImage(@"C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727\System.dll");
            int c15 = Driver.GetDriver().FindClass(image15, "Component", @"System/ComponentModel");

            int[] demoAppClasses = Driver.GetDriver().ImageAllClasses(image14);
            foreach (int v in demoAppClasses)
            {
                Console.WriteLine(Driver.GetDriver().ClassGetName(v));
            }

            // Passes null as the package name; Driver forwards it to the delegate unchanged.
            c10 = Driver.GetDriver().FindClass(image4, "Int32", null);
            int[] mscorlibClasses = Driver.GetDriver().ImageAllClasses(image4);
            foreach (int v in mscorlibClasses)
            {
                {

                    string className = Driver.GetDriver().ClassGetName(v);

                    // Only classes whose names end in __Canon are examined. For each of their
                    // instance methods, the name and the line number at IL offset 10 are printed.
                    if (className.EndsWith("__Canon"))
                    {
                        int[] meths = Driver.GetDriver().ClassGetDeclaredInstanceMethods(v);

                        foreach (int m in meths)
                        {
                            Console.WriteLine(Driver.GetDriver().MethodGetName(m));
                            Console.WriteLine(Driver.GetDriver().MethodGetLineNumber(m, 10));
                        }
                    }
                }
            }

            int polymorphicObjects = Driver.GetDriver().FindClass(image4, "Object", @"System");
            int polymorphicArrays = Driver.GetDriver().FindClass(image4, "Array", @"System");
            int polymorphicAdapter = Driver.GetDriver().FindClass(image4, "FunctorComparer`1", @"System");

            int SynchronizationContext = Driver.GetDriver().FindClass(image4, "SynchronizationContext", "System/Threading");
            int[] SynchronizationContextMethods = Driver.GetDriver().ClassGetDeclaredInstanceMethods(SynchronizationContext);
            int[] SynchronizationContextStaticMethods = Driver.GetDriver().ClassGetDeclaredStaticMethods(SynchronizationContext);

            // Treats the numbers 0 to 19 directly as method handles. For the one named
            // SetWaitNotificationRequired, it also prints the type handle of local variable 0.
            for (int i = 0; i < 20; i++)
            {
                Console.WriteLine(Driver.GetDriver().MethodGetName(i));
                if (Driver.GetDriver().MethodGetName(i).Equals("SetWaitNotificationRequired"))
                {
                    Console.WriteLine(Driver.GetDriver().MethodGetLocalVariableType(i, 0));
                }
            }

            // LoadFile followed by a full GetTypes pass forces every type of that assembly to
            // load; the loop body is empty.
            Assembly a5 = Assembly.LoadFile(@"C:\WINDOWS\Microsoft.NET\Framework\v2.0.50727\mscorlib.dll");
            foreach (Type t2 in a5.GetTypes()) { 
            }

            int[] polymorphicAdapterMethods = Driver.GetDriver().ClassGetDeclaredInstanceMethods(polymorphicAdapter);
            foreach (int m in polymorphicAdapterMethods)
            {
                Console.WriteLine(Driver.GetDriver().MethodGetName(m));
                Console.WriteLine(Driver.GetDriver().MethodGetMaxLocals(m));
            }

            int[] polymorphicArrayMethods = Driver.GetDriver().ClassGetDeclaredStaticMethods(polymorphicArrays);
            foreach (int m in polymorphicArrayMethods)
            {
                Console.WriteLine(Driver.GetDriver().MethodGetName(m) + ": " + Driver.GetDriver().MethodGetNumberOfParameters(m));
                // The loop test calls MethodGetNumberOfParameters again on every pass, so each
                // iteration makes one more delegated call.
                for (int i = 0; i < Driver.GetDriver().MethodGetNumberOfParameters(m); i++)
                {
                    Console.WriteLine(Driver.GetDriver().MethodGetParameterType(m, i));
                }

                Console.WriteLine(Driver.GetDriver().MethodGetReturnType(m));
            }

            int[] polymorphicArrayMethods2 = Driver.GetDriver().ClassGetDeclaredStaticMethods(polymorphicArrays);
            foreach (int m in polymorphicArrayMethods2)
            {
                // The header size is read for every static method, but only AsReadOnly goes on to
                // the type walk below.
                int headerSize = Driver.GetDriver().MethodGetHeaderSize(m);
                if (Driver.GetDriver().MethodGetName(m).Equals("AsReadOnly"))
                {
                    int tt1 = Driver.GetDriver().MethodGetReturnType(m);
                    // Starts at AsReadOnly's return type and follows WithGetBase while ClassIsWith
                    // holds, stopping at the first handle that is not a With type. The empty body
                    // means only the driver calls themselves are exercised.
                    for (int tt = tt1; Driver.GetDriver().ClassIsWith(tt); tt = Driver.GetDriver().WithGetBase(tt))
                    {
                    }
                    
                }
            }

            // Runs each mscorlib class handle other than -1 through the parent, kind, field,
            // method, parameter and interface queries. Most results are kept in locals and not
            // printed.
            foreach (int i in mscorlibClasses)
            {
                if (i != -1)
                {
                    int parent = Driver.GetDriver().ClassGetParent(i);
                    bool ref2 = Driver.GetDriver().ClassIsReference(i);
                    
                    // ArrayGetElement is asked only for handles that ClassIsArray reports as
                    // arrays.
                    if (Driver.GetDriver().ClassIsArray(i))
                    {
                        int el = Driver.GetDriver().ArrayGetElement(i);
                        string elementType = Driver.GetDriver().ClassGetName(el);
                    }

                    bool pr = Driver.GetDriver().ClassIsPrimitive(i);
                    

                    int[] fields = Driver.GetDriver().ClassGetDeclaredInstanceFields(i);
                    foreach (int f in fields)
                    {
                        if (f != -1)
                        {
                            string name = Driver.GetDriver().ClassGetName(f);
                        }
                    }

                    int[] methods4 = Driver.GetDriver().ClassGetDeclaredInstanceMethods(i);
                    foreach (int m in methods4)
                    {
                        
                        // When a method's return type name contains "Void", looks up the class
                        // named "void" with no package.
                        if (Driver.GetDriver().ClassGetName(Driver.GetDriver().MethodGetReturnType(m)).Contains("Void"))
                        {
                            int voi = Driver.GetDriver().FindClass(image4, "void", null);
                        }

                        // For each parameter, reference types are followed to the type they refer
                        // to, and primitive types have their primitive name printed.
                        for (int j = 0; j < Driver.GetDriver().MethodGetNumberOfParameters(m); j++)
                        {
                            int paramType = Driver.GetDriver().MethodGetParameterType(m, j);
                            if (Driver.GetDriver().ClassIsReference(paramType))
                            {
                                int ref1 = Driver.GetDriver().RefGetReferrent(paramType);
                            }

                            if (Driver.GetDriver().ClassIsPrimitive(paramType))
                            {
                                Console.WriteLine(Driver.GetDriver().PrimitiveGetName(paramType));
                            }
                        }
                    }


                    int[] fields2 = Driver.GetDriver().ClassGetDeclaredStaticFields(i);

                    int[] faces = Driver.GetDriver().ClassGetDeclaredInterfaces(i);

                }
            }

            // Waits for a line on the console, so the window stays open until Enter is pressed.
            System.Console.ReadLine();
        }

        /// <summary>
        /// Resolves each dependency of a reflection-only load by loading it by display name into
        /// the reflection-only context. If ReflectionOnlyLoad cannot find the assembly, it throws,
        /// and the load that raised the event fails.
        /// </summary>
        static Assembly CurrentDomain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
        {
            return Assembly.ReflectionOnlyLoad(args.Name);
        }

        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        static void p_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }


    
}
