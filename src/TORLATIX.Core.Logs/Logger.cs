using System;

namespace TORLATIX.Core.Logs
{
    /// <summary>
    /// The parts of the program that log under their own name.
    /// </summary>
    public enum VXComponent
    {
        MediaRenaming,
    }

    /// <summary>
    /// A logger that a class hands on to the parts that it calls.
    /// </summary>
    public interface ILogger
    {
    }

    public class Logger : ILogger
    {
        private Logger(Type owner, VXComponent component)
        {
            Owner = owner;
            Component = component;
        }

        public Type Owner { get; }

        public VXComponent Component { get; }

        public static ILogger Get<T>(VXComponent component)
        {
            return new Logger(typeof(T), component);
        }
    }
}
