/*
 * Maps ILoggerFacade categories onto Serilog levels (Debug, Warn and Exception to Debug, Warning
 * and Error, anything else to Information) and writes the message to the static Serilog logger
 * with the priority as a template property.
 */
using Serilog;
using Serilog.Events;

namespace ObriDex.Services
{
    /// <summary>Writes <see cref="ILoggerFacade"/> messages to the Serilog log.</summary>
    public class SerilogLoggerFacade : ILoggerFacade
    {
        public void Log(string message, Category category, Priority priority)
        {
            LogEventLevel level = category switch
            {
                Category.Debug => LogEventLevel.Debug,
                Category.Warn => LogEventLevel.Warning,
                Category.Exception => LogEventLevel.Error,
                _ => LogEventLevel.Information,
            };
            Serilog.Log.Write(level, "{Message} (priority {Priority})", message, priority);
        }
    }
}
