/*
 * A logging abstraction whose single method takes a message plus a category and priority from the
 * two enums here.
 */
namespace ObriDex.Services
{
    public enum Category
    {
        Debug,
        Info,
        Warn,
        Exception
    }

    public enum Priority
    {
        None,
        Low,
        Medium,
        High,
    }
    public interface ILoggerFacade
    {
        void Log(string message, Category category, Priority priority);
    }
}
