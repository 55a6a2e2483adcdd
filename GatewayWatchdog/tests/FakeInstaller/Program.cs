using System;
using System.IO;
using System.Linq;

// Tiny managed installer for the tests and the README run: it records its own file name and its
// arguments in ran.txt in the working folder, and fails with exit code 1 when given /fail.
static class Program
{
    static int Main(string[] args)
    {
        File.AppendAllText("ran.txt", AppDomain.CurrentDomain.FriendlyName + " " + string.Join(" ", args) + Environment.NewLine);
        return args.Contains("/fail") ? 1 : 0;
    }
}
