namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public enum ConsoleWriterEntryType
    {
        Standard,
        Error,
        Debug,
    }
}
