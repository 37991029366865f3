/*
 * Writes each line of diagnostic text to standard output as it is.
 */
using System;

namespace ComExplorerNamespace
{
    public static class Logger
    {
        public static void WriteLine(string line)
        {
            Console.WriteLine(line);
        }
    }
}
