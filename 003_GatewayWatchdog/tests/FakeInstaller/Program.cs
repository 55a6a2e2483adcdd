using System;
using System.IO;

// Tiny managed installer for the tests and the README run: it records its own file name and its
// arguments in ran.txt in the working folder.
static class Program
{
    static void Main(string[] args)
    {
        File.AppendAllText("ran.txt", AppDomain.CurrentDomain.FriendlyName + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
