// Stand-in for the brirelio.Next utility library: the logger interface, TaskHelper and the config base class.
using System;
using System.Threading.Tasks;

namespace brirelio.Next.Log
{
    /// <summary>
    /// Handed in by the library's caller.
    /// </summary>
    public interface ILogger
    {
        void WriteError(string message);
        void WriteInfo(string message);
        void WriteDebug(string message);
        void WriteTrace(string message);
    }
}

namespace brirelio.Next.Threading.Tasks
{
    /// <summary>
    /// Starts background work that may hold its thread for a long time.
    /// </summary>
    public static class TaskHelper
    {
        public static Task Run(Action action) => Task.Factory.StartNew(action, TaskCreationOptions.LongRunning);

        public static Task Run(Func<Task> function) => Task.Factory.StartNew(function, TaskCreationOptions.LongRunning).Unwrap();
    }
}

namespace brirelio.Next.AppConfig
{
    public class Config
    {
    }
}
