// Stand-in for gardeLia SystemCare, the product that the setup installs and starts: it prints the
// product name, the version from the VERSION.txt beside it and the folder it runs from.
using System;
using System.IO;

internal static class Program
{
    static void Main()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string version = File.ReadAllText(Path.Combine(folder, "VERSION.txt")).Trim();
        Console.WriteLine("gardeLia SystemCare " + version + " " + folder);
    }
}
