namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public enum ConsoleLineEnding
    {
        Final,
        Continue,
    }
}
