// Stand-in for the Unity engine (UnityEngine): Debug logging to the console. Not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        // Stand-in only: every logged line, prefix included, in order (tests may read or clear it).
        public static readonly List<string> Lines = new List<string>();

        public static void Log(object message) => Write("[Info] ", message);
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogError(object message) => Write("[Error] ", message);

        static void Write(string prefix, object message)
        {
            string line = prefix + (message == null ? "Null" : message.ToString());
            lock (Lines)
            {
                Lines.Add(line);
            }
            Console.Out.WriteLine(line);
        }
    }
}
