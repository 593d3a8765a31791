namespace Oblatix.ManicTime.Shared.Users;

public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message)
    {
    }
}
