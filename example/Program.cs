// Stands in for the host program: it fills buf1, hands over buf2 and reads it back as the host does.
using System;
using System.Runtime.InteropServices;
using System.Text;
using IrbiNet;

namespace Example
{
    /// <summary>
    /// Each run makes one call: the chosen function reads the input from buf1, writes into buf2,
    /// and its int result and buf2's text are printed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Fewer than two arguments or an unknown function name leaves function null, which
            // leads to the usage message and exit code 1.
            Func<IntPtr, IntPtr, int, int> function = args.Length < 2 ? null : args[0] switch
            {
                "GetPageHead" => Functionality.GetPageHead,
                "GetHttpCode" => Functionality.GetHttpCode,
                "GetPageContent" => Functionality.GetPageContent,
                _ => null
            };
            if (function == null)
            {
                Console.WriteLine("usage: example GetPageHead|GetHttpCode|GetPageContent DATA [SIZE]");
                return 1;
            }
            // The optional third argument sets buf2's size, 10000 by default; int.Parse throws if
            // it is not a number.
            var size = args.Length > 2 ? int.Parse(args[2]) : 10000;
            // The appended "\0" makes buf1 NUL-terminated, so the input "a" becomes the two bytes
            // 61 00.
            var data = Encoding.UTF8.GetBytes(args[1] + "\0");
            var buf1 = Marshal.AllocHGlobal(data.Length);
            var buf2 = Marshal.AllocHGlobal(size);
            Marshal.Copy(data, 0, buf1, data.Length);

            // The same size is passed as buf2's capacity, and buf2 is then printed as UTF-8 up to
            // its first NUL.
            Console.WriteLine(function(buf1, buf2, size));
            Console.WriteLine(Marshal.PtrToStringUTF8(buf2));

            // This program allocated both buffers, so it frees them after reading buf2.
            Marshal.FreeHGlobal(buf1);
            Marshal.FreeHGlobal(buf2);
            return 0;
        }
    }
}
