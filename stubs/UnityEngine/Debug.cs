// Stand-in for Unity's console (UnityEngine.Debug), which is not here: only the members the project calls.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.Error.WriteLine(message);
    }
}
