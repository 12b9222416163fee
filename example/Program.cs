/*
 * Starts the example host on the save file LCSaveFile1 in the working folder and plays the actions
 * read from standard input, one a line, printing what each brought about.
 */
using System;

namespace TalmeNix.Example;

public static class Program
{
    public static void Main()
    {
        var host = new Host("LCSaveFile1");
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + line);
            string said = host.Do(line);
            if (said.Length > 0) Console.WriteLine(said);
        }
    }
}
