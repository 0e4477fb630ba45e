/*
 * Runs the built swigStringFix program as a separate dotnet process and compares its standard
 * output with expected text. One test passes a PINVOKE-style class: each extern returning string
 * becomes an IntPtr extern with a double-underscore name, plus a wrapper that frees the pointer,
 * while the int extern stays unchanged. The other test checks the usage text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace swigStringFix
{
    public class ProgramTests
    {
        static string run(params string[] args)
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "swigStringFix.dll");
            // The dll path goes first so dotnet runs it, and the test's own arguments follow as
            // the program's arguments.
            var start = new ProcessStartInfo("dotnet", args.Prepend(dll)) { RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full output pipe cannot block the
                // child process.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void FixesEveryExternStringImport()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file,
                "using System;\n" +
                "class examplePINVOKE {\n" +
                "  [DllImport(\"example\", EntryPoint=\"CSharp_greet\")]\n" +
                "  public static extern string greet(HandleRef jarg1, string jarg2);\n" +
                "  public static extern string version();\n" +
                "  public static extern string name(in int jarg1);\n" +
                "  public static extern int add(int jarg1, int jarg2);\n" +
                "}\n");
            // This is the shared tail of every generated wrapper: it copies the ANSI string, frees
            // the native pointer with FreeCoTaskMem and returns the copy.
            var read = "var _res = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_ptr); \n" +
                       "System.Runtime.InteropServices.Marshal.FreeCoTaskMem(_ptr); \n" +
                       "return _res; }\n";

            // Removing extern leaves a double space before string, and the in modifier stays in
            // the wrapper signature but not in the forwarded call.
            Assert.Equal(
                "using System;\n" +
                "class examplePINVOKE {\n" +
                "  [DllImport(\"example\", EntryPoint=\"CSharp_greet\")]\n" +
                "  public static extern IntPtr __greet(HandleRef jarg1, string jarg2);\n" +
                "  public static  string greet(HandleRef jarg1, string jarg2){ \n" +
                "var _ptr = __greet(jarg1, jarg2); \n" + read +
                "  public static extern IntPtr __version();\n" +
                "  public static  string version(){ \n" +
                "var _ptr = __version(); \n" + read +
                "  public static extern IntPtr __name(in int jarg1);\n" +
                "  public static  string name(in int jarg1){ \n" +
                "var _ptr = __name(jarg1); \n" + read +
                "  public static extern int add(int jarg1, int jarg2);\n" +
                "}\n", run(file));
            File.Delete(file);
        }

        [Fact]
        public void PrintsUsageWithoutOneExistingFile()
        {
            var usage = "SWIG string fix for Mono 1.9.1 and lower on Win32.\n" +
                        "Usage: swigStringFix <PINVOKEfilename>\n";
            Assert.Equal(usage, run());
            // Usage is expected for two arguments as well as for none or a file that does not
            // exist.
            Assert.Equal(usage, run("a.cs", "b.cs"));
            Assert.Equal(usage, run("missingPINVOKE.cs"));
        }
    }
}
