/*
 * Exception type for broker failures, carrying a message and optionally the underlying cause.
 */
namespace Optimizador.App.Services;

public sealed class BrokerException : Exception
{
    public BrokerException(string message) : base(message)
    {
    }

    public BrokerException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
