/*
 * Logger named after T's simple name that can be built from its closed type with no arguments.
 */
namespace Geode.WPF
{
    public class Log4NetLogger<T> : Log4NetLogger
    {
        public Log4NetLogger()
            : base(typeof(T))
        {
        }

        protected Log4NetLogger(string loggerName)
            : base(loggerName)
        {
        }
    }
}
