/*
 * Writes each debug message as one line to the console's current output writer.
 */
using System;

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging
{
    public static class Logger
    {
        public static void Debug(string message)
        {
            Console.WriteLine(message);
        }
    }
}
