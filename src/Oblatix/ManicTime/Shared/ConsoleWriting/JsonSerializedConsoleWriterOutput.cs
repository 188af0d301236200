/*
 * Writes under a lock so pieces of text from different threads don't interleave in the shared
 * buffer. Each finished line is printed as an anonymous object, and the buffer is then cleared.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    /// <summary>
    /// Turns ConsoleWriter's output into a stream in which each line is a JSON object with the entry's type and text.
    /// </summary>
    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        private readonly object _syncRoot = new object();
        private readonly StringBuilder _continueOutputBuffer = new StringBuilder();

        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            lock (_syncRoot)
            {
                // Other entry types return before buffering, so they never join or split a pending
                // line.
                if (entryType != ConsoleWriterEntryType.Output && entryType != ConsoleWriterEntryType.Warning)
                {
                    return;
                }

                // With ConsoleLineEnding.No the text waits here; for example, writing "a" with No
                // and then "b" with Yes prints one object whose Description is "ab".
                _continueOutputBuffer.Append(entry);
                switch (lineEnding)
                {
                    case ConsoleLineEnding.Yes:
                        // Type comes only from the entry that ends the line, even if earlier
                        // pieces had another type.
                        Console.WriteLine(JsonConvert.SerializeObject(new
                        {
                            Type = entryType.ToString(),
                            Description = _continueOutputBuffer.ToString()
                        }));
                        _continueOutputBuffer.Clear();
                        break;
                    case ConsoleLineEnding.No:
                        break;
                    default:
                        // An unknown ending throws after its text was appended, so that text stays
                        // buffered for the next line.
                        throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                }
            }
        }
    }
}
