/*
 * Exception carrying only a message, for failures of UI request handlers.
 */
namespace Oblatix.ManicTime.Server;

public class UiRequestHandlerException : Exception
{
    public UiRequestHandlerException(string message) : base(message)
    {
    }
}
