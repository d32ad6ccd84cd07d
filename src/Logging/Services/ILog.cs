/*
 * Logging contract with two levels: informational messages and error messages.
 */
namespace Assets.Core.Logging.Services
{
    public interface ILog
    {
        void Info(string message);

        void Error(string message);
    }
}
