/*
 * Checks a file's extension against a given one, ignoring case and any leading dots on either
 * side.
 */
using System;

namespace LorroMex.Core.IO
{
    public static class FilePathExtensions
    {
        public static bool HasExtension(this FilePath filePath, string extension)
        {
            if (filePath is null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            if (string.IsNullOrWhiteSpace(extension))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(extension));
            }

            // For example, a file named report.CSV matches "csv", ".csv" or "..csv".
            return filePath.Extension.TrimStart('.')
                .Equals(extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
