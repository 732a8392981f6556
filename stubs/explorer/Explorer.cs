// Stand-in for explorer.exe, the Windows file manager that OpenLogs starts: it prints the folder
// it was asked to open and the names in it.
using System;
using System.IO;

internal static class Explorer
{
    private static void Main(string[] args)
    {
        Console.WriteLine(args[0]);
        foreach (string entry in Directory.GetFileSystemEntries(args[0]))
        {
            Console.WriteLine("  " + Path.GetFileName(entry));
        }
    }
}
