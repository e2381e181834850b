/*
 * Parses delimited text into rows of string fields one physical line at a time, joining later
 * lines when a quoted field runs past a line break. ReadCsvLine drives the scan: it skips leading
 * whitespace, hands quoted fields to ReadQuotedValue and others to ReadUnquotedValue, then steps
 * over the delimiter. The header helpers return the first row. The record helpers discard the
 * first row, yield one Task per later row, and drop rows whose fields are all empty. With no
 * delimiter given, the current culture's list separator is used, for example ',' under en-US.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.Core.Extensions;

namespace LorroMex.Core.Csv
{
    public static class AsyncCsvImporter
    {
        /// <summary>
        /// Blocks on the async version through Result, so an I/O error reaches the caller wrapped
        /// in an AggregateException.
        /// </summary>
        public static IEnumerable<string> ReadHeader(string filePath, string delimiter = null) => ReadHeaderAsync(filePath, delimiter).Result;

        public static IEnumerable<string> ReadHeader(Stream stream, string delimiter = null) => ReadHeaderAsync(stream, delimiter).Result;

        public static async Task<IEnumerable<string>> ReadHeaderAsync(string filePath, string delimiter = null)
        {
            return await ReadAsync(filePath, async reader => await ReadCsvLine(reader, delimiter ?? CultureInfo.CurrentCulture.TextInfo.ListSeparator));
        }

        public static async Task<IEnumerable<string>> ReadHeaderAsync(Stream stream, string delimiter = null)
        {
            return await ReadCsvLine(new StreamReader(stream), delimiter ?? CultureInfo.CurrentCulture.TextInfo.ListSeparator);
        }

        public static IEnumerable<IEnumerable<string>> ReadRecords(string filePath, string delimiter = null)
        {
            // Each yielded task is waited on through Result as the sequence is enumerated, so rows
            // come back one by one in file order.
            return ReadRecordsAsync(filePath, delimiter).Select(row => row.Result);
        }

        public static IEnumerable<IEnumerable<string>> ReadRecords(Stream stream, string delimiter = null)
        {
            return ReadRecordsAsync(stream, delimiter).Select(row => row.Result);
        }

        public static IEnumerable<Task<IEnumerable<string>>> ReadRecordsAsync(string filePath, string delimiter = null)
        {
            return Read(filePath, reader => FilterReadRecordsAsync(reader, delimiter));
        }

        private static IEnumerable<Task<IEnumerable<string>>> FilterReadRecordsAsync(StreamReader reader, string delimiter)
        {
            // Result makes each row finish before the next is read, which the shared reader needs.
            // A blank line parses to an empty list, and All is true for an empty list, so blank
            // lines are dropped. So are rows like ',,', which parse to three empty fields.
            return ReadRecordsAsync(reader, delimiter)
                .Where(row => !row.Result.All(string.IsNullOrEmpty));
        }

        public static IEnumerable<Task<IEnumerable<string>>> ReadRecordsAsync(Stream stream, string delimiter = null)
        {
            return FilterReadRecordsAsync(new StreamReader(stream), delimiter);
        }

        /// <summary>
        /// As an iterator, this reads nothing until enumeration starts. The header is then consumed
        /// synchronously and each remaining line yields a task. EndOfStream is checked before each
        /// row, so the caller must finish one task before asking for the next.
        /// </summary>
        private static IEnumerable<Task<IEnumerable<string>>> ReadRecordsAsync(StreamReader reader, string delimiter = null)
        {
            delimiter = delimiter ?? CultureInfo.CurrentCulture.TextInfo.ListSeparator;

            ReadCsvLine(reader, delimiter).Wait(); // HACK: Read/discard header row

            while (!reader.EndOfStream)
                yield return ReadCsvLine(reader, delimiter);
        }

        private static async Task<IEnumerable<string>> ReadCsvLine(StreamReader reader, string delimiter)
        {
            var parts = new List<string>();

            var line = await reader.ReadLineAsync();

            if (line == null) // end of stream: no columns
                return parts;

            // Example with delimiter ',' and line a,"b""c", (length 9): 'a' ends at the comma at
            // 1, so index becomes 2. The quote there yields b""c with index 8, which becomes b"c,
            // and index steps to 9. The trailing comma then adds an empty field, giving a, b"c and
            // an empty string.
            for (var index = 0; index < line.Length;)
            {
                index = SkipWhitespace(line, index);

                if (index >= line.Length) break;

                string part;
                (part, index) = line[index] == '"'
                    ? await ReadQuotedValue(line, index, async () =>
                    {
                        if (reader.EndOfStream)
                            throw new IOException("Unexpected end of stream.");

                        // Assigning to the captured line also grows the outer variable, so after a
                        // multi-row field the loop bound and the final EndsWith check see the
                        // joined text.
                        return line += System.Environment.NewLine + await reader.ReadLineAsync(); // extend line when quoted value spans rows
                    })
                    : ReadUnquotedValue(line, index, delimiter);

                // Doubled quotes collapse to one in every field, unquoted ones included.
                parts.Add(part.Replace("\"\"", "\""));

                // After a quoted field the delimiter is assumed to follow the closing quote
                // directly; it is stepped over by length, not checked.
                index += delimiter.Length;
            }

            if (line.EndsWith(delimiter, System.StringComparison.CurrentCulture)) // the delimiter ends the line before an empty last field
                parts.Add(string.Empty);

            return parts;
        }

        private static async Task<(string, int)> ReadQuotedValue(string line, int i, System.Func<Task<string>> extendLine)
        {
            // Step past the opening quote; the field text starts here.
            i += 1;
            var startIndex = i;

            while (true)
            {
                var quoteIndex = line.IndexOf('"', i);

                if (quoteIndex != -1)
                {
                    // A quote not followed by a second quote closes the field, and the returned
                    // index is just past it. A doubled quote is content, so the search resumes
                    // after the pair.
                    if (quoteIndex == line.Length - 1 || line[quoteIndex + 1] != '"') // 2 consecutive quotes?
                        return (line.Substring(startIndex, quoteIndex - startIndex), quoteIndex + 1);

                    i = quoteIndex + 2;
                }
                else
                {
                    // No closing quote on this row, so the search resumes where the old text ended
                    // once extendLine appends a newline and the next row. extendLine throws
                    // IOException if the stream has no more rows.
                    i = line.Length;
                    line = await extendLine();
                }
            }
        }

        private static (string, int) ReadUnquotedValue(string line, int index, string delimiter)
        {
            // The field runs to the next delimiter or to the end of the line. Only trailing
            // whitespace is trimmed from the value, but the index advances by the untrimmed length
            // so it lands on the delimiter.
            var maxIndex = line.IndexOf(delimiter, index, System.StringComparison.CurrentCulture);

            if (maxIndex == -1)
                maxIndex = line.Length;

            var value = line.Substring(index, maxIndex - index);

            return (value.TrimEnd(), index + value.Length);
        }

        private static int SkipWhitespace(string line, int i)
        {
            for (; i < line.Length && char.IsWhiteSpace(line[i]); i++) { }

            return i;
        }

        private static async Task<IEnumerable<TOut>> ReadAsync<TOut>(string path, System.Func<StreamReader, Task<IEnumerable<TOut>>> action)
        {
            // Opens the file and passes reader.Dispose to Cleanup together with the action's
            // result.
            var reader = new StreamReader(File.OpenRead(path));

            return (await action(reader)).Cleanup(reader.Dispose);
        }

        private static IEnumerable<TOut> Read<TOut>(string path, System.Func<StreamReader, IEnumerable<TOut>> action)
        {
            var reader = new StreamReader(File.OpenRead(path));

            return action(reader).Cleanup(reader.Dispose);
        }
    }
}
