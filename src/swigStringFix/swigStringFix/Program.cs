/*
 * Reads the one file named on the command line and writes it to standard output, rewriting each
 * line that contains "extern string". Such a line becomes an extern declaration returning IntPtr
 * under a "__"-prefixed name, followed by a wrapper with the original signature that calls it,
 * copies the native string and frees the buffer. Every other line passes through unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

//concept: http://www.mono-project.com/Interop_with_Native_Libraries#Strings_as_Return_Types

namespace swigStringFix
{
    class Program
    {
        static readonly Char[] comma = { ',' };
        static readonly Char[] space = { ' ' };

        static void Main(string[] args)
        {
            // Requires exactly one argument naming an existing file; otherwise usage is printed.
            if (args.Length != 1 || !File.Exists(args[0]))
            {
                printUsage();
                return;
            }


            string[] lines = File.ReadAllLines(args[0]);

            foreach (var line in fixer(lines))
            {
                Console.WriteLine(line);
            }
        }

        static IEnumerable<string> fixer(IEnumerable<string> inputLines)
        {
            foreach (var line in inputLines)
            {
                if (line.Contains("extern string"))
                {
                    var extern_original_line = line.Replace("extern string ", "extern IntPtr __");
                    yield return extern_original_line;

                    // Adding 7, the length of "string ", gives the start of the method name:
                    // "static extern string Foo(int a);" yields "Foo".
                    var method_name_index = line.IndexOf("string ") + 7;
                    var open_paren_index = line.IndexOf('(', method_name_index);
                    var method_name = line.Substring(method_name_index, open_paren_index - method_name_index);

                    var close_paren_index = line.LastIndexOf(')');
                    var args_string = line.Substring(open_paren_index + 1, close_paren_index - (open_paren_index + 1));
                    args_string = args_string.Replace("out", "").Replace("in", "").Replace("ref", "");

                    // "int a, char b" becomes ["a", "b"]; a parameter without at least two tokens
                    // makes the index throw.
                    var args = args_string.Split(comma, StringSplitOptions.RemoveEmptyEntries)
                                          .Select(a => a.Split(space, StringSplitOptions.RemoveEmptyEntries)[1])
                                          .ToArray();


                    // Removing "extern" and turning ";" into an opening brace reuses the original
                    // signature as the wrapper header.
                    var line_fix = line.Replace("extern", "").Replace(";", "{ \n");
                    line_fix += "var _ptr = __" + method_name + "(";
                    line_fix += String.Join(", ", args);
                    line_fix += "); \n";
                    line_fix += "var _res = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_ptr); \n";
                    // Runs only after PtrToStringAnsi has copied the text into a managed string.
                    line_fix += "System.Runtime.InteropServices.Marshal.FreeCoTaskMem(_ptr); \n";
                    line_fix += "return _res; }";

                    yield return line_fix;
                }
                else
                {
                    yield return line;
                }

            }
        }

        static void printUsage()
        {
            Console.WriteLine("SWIG string fix for Mono 1.9.1 and lower on Win32.");
            Console.WriteLine("Usage: swigStringFix <PINVOKEfilename>");
        }
    }
}
