/*
 * Exposes one static method that takes a log entry; its body is empty.
 */
namespace SmartwallLauncher
{
    static class SystemLogger
    {
        public static void LogToSystemLogFile(string Entry)
        {
        }
    }
}
