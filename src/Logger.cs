/*
 * Writes each debug text to the console as one line.
 */
using System;

namespace taurus.client
{
    public static class Logger
    {
        public static void debug(string text)
        {
            Console.WriteLine(text);
        }
    }
}
