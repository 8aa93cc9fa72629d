/*
 * Three-level logging sink; only errors can carry an exception.
 */
namespace ClaudeWatch.Core.Abstractions;

public interface IAppLogger
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? exception = null);
}
