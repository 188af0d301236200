/*
 * Routes console messages through a replaceable output, by default a
 * JsonSerializedConsoleWriterOutput; Info writes a normal output entry that ends with a line
 * break.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public enum ConsoleWriterEntryType
    {
        Output,
        Warning,
        Error
    }

    public enum ConsoleLineEnding
    {
        Yes,
        No
    }

    public interface IConsoleWriterOutput
    {
        void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
    }

    public static class ConsoleWriter
    {
        public static IConsoleWriterOutput Output { get; set; } = new JsonSerializedConsoleWriterOutput();

        public static void Info(string s)
        {
            Output.Write(ConsoleWriterEntryType.Output, s, ConsoleLineEnding.Yes);
        }
    }
}
