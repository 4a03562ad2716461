// Stand-in for iikoFront's plugin API (Resto.Front.Api), written from what the LifePOS plugin calls.
// It is not iikoFront: the host (the example, the tests) gives PluginContext an InMemoryFront before it creates the plugin.
using System;
using System.Collections.Concurrent;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static InMemoryFront Front { get; set; }
        public static InMemoryFront Operations => Front;
        public static InMemoryFront Notifications => Front;
        public static InMemoryFront Integration => Front;
        public static FrontLog Log => Front.Log;

        public static void Shutdown()
        {
            Front.IsShutDown = true;
            Console.WriteLine("The plugin asked the front to shut it down");
        }
    }

    public class FrontLog
    {
        public ConcurrentQueue<string> Lines { get; } = new();

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

        private void Write(string level, string message)
        {
            Lines.Enqueue($"{level} {message}");
            Console.Error.WriteLine($"[log {level}] {message}");
        }
    }
}

namespace Resto.Front.Api.Attributes
{
    // iikoFront checks the licence of this module before it creates the plugin; the stand-in has no licence server and checks nothing.
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public class CanBeNullAttribute : Attribute
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message)
        {
        }
    }
}
