using Newtonsoft.Json;
using System;
using System.Text;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        /// <summary>
        /// The lock keeps interleaved Continue fragments from different threads out of one shared
        /// buffer.
        /// </summary>
        private readonly object _syncRoot = new();
        private readonly StringBuilder _continueOutputBuffer = new();

        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            lock (_syncRoot)
            {
                // Entry types other than Standard and Error are dropped without output.
                if (entryType != ConsoleWriterEntryType.Standard && entryType != ConsoleWriterEntryType.Error) return;

                _continueOutputBuffer.Append(entry);

                switch (lineEnding)
                {
                    case ConsoleLineEnding.Final:
                    {
                        // One JSON line per Final entry, holding all buffered fragments; Type
                        // comes from this final entry.
                        var output = JsonConvert.SerializeObject(
                            new { Type = entryType.ToString(), Message = _continueOutputBuffer.ToString() });
                        Console.WriteLine(output);
                        _continueOutputBuffer.Clear();
                        return;
                    }
                    case ConsoleLineEnding.Continue:
                        return;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                }
            }
        }
    }
}
