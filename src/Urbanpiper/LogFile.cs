/*
 * Appends each message as one line to log.txt in the current working directory.
 */
using System;
using System.IO;

namespace Urbanpiper
{
    public static class LogFile
    {
        public static void Log(string message) {
            File.AppendAllText(Environment.CurrentDirectory + "\\log.txt", message + Environment.NewLine);
        }
    }
}
