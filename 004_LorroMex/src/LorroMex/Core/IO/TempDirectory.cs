/*
 * Creates a uniquely named folder under the system temp path on first access and deletes it with
 * its contents on Dispose; GetFile hands out random file names inside it without creating the
 * files.
 */
using System;
using System.IO;

namespace LorroMex.Core.IO
{
    public sealed class TempDirectory : IDisposable
    {
        private readonly Lazy<DirectoryPath> _directory;

        private TempDirectory(string directory)
        {
            _directory = new Lazy<DirectoryPath>(() =>
            {
                var temp = new DirectoryPath(directory);

                // Create the temporary directory.
                temp.Touch();

                return temp;
            });
        }

        public DirectoryPath Directory => _directory.Value;

        public void Dispose()
        {
            try
            {
                // Checking IsValueCreated stops Dispose from creating the folder only to delete
                // it, and any delete failure is swallowed.
                if (_directory.IsValueCreated)
                {
                    _directory.Value.DeleteRecursive();
                }
            }
            catch
            {
                // Ignore exception.
            }
        }

        public FilePath GetFile(string? extension = null)
        {
            var filename = Path.GetRandomFileName();
            if (!string.IsNullOrWhiteSpace(extension))
            {
                // Dots are trimmed so that "txt" and ".txt" both give exactly one dot before the
                // extension.
                filename += $".{extension?.Trim('.')}";
            }

            return Directory.CombineWithFilePath(filename);
        }

        public static TempDirectory Create()
        {
            var tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName().Replace(".", string.Empty));

            return new TempDirectory(tempPath);
        }
    }
}
