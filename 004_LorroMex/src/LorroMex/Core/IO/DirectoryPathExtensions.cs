/*
 * Lists the file paths directly inside a DirectoryPath, optionally filtered by a search pattern
 * and search depth, by passing the path through its implicit string conversion to
 * Directory.GetFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LorroMex.Core.IO
{
    public static class DirectoryPathExtensions
    {
        public static IReadOnlyList<string> GetFiles(this DirectoryPath directoryPath, string? searchPattern = null,
            SearchOption? searchOption = null)
        {
            if (directoryPath is null)
            {
                throw new ArgumentNullException(nameof(directoryPath));
            }

            // A missing directory yields an empty list instead of the exception Directory.GetFiles
            // would throw.
            if (!directoryPath.Exists)
            {
                return Array.Empty<string>();
            }

            if (!string.IsNullOrEmpty(searchPattern))
            {
                // searchOption has no effect unless a pattern is also given.
                if (searchOption is not null)
                {
                    return Directory.GetFiles(directoryPath, searchPattern, searchOption.Value);
                }
                else
                {
                    return Directory.GetFiles(directoryPath, searchPattern);
                }
            }
            else
            {
                return Directory.GetFiles(directoryPath);
            }
        }
    }
}
