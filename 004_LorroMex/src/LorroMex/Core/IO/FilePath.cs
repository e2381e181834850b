using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorroMex.Core.IO
{
    /// <summary>
    /// Wraps a file path; FileInfo is lazy and cached, so Exists and Extension reflect the first
    /// access.
    /// </summary>
    public sealed class FilePath
    {
        // ReSharper disable once StringLiteralTypo
        private static readonly Regex InvalidFileNameRegex = new Regex(
            $"[{Regex.Escape(new string(Path.GetInvalidFileNameChars()))}]",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Singleline
        );

        private readonly Lazy<FileInfo> _fileInfo;

        private readonly string _originalPath;

        private readonly Lazy<DirectoryPath?> _parent;

        public FilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(path));
            }

            _originalPath = path;

            _fileInfo = new Lazy<FileInfo>(() => new FileInfo(path));
            // Parent is null when the path has no directory part, for example "a.txt", so Touch
            // creates no directory in that case.
            _parent = new Lazy<DirectoryPath?>(() =>
            {
                string? parent = Path.GetDirectoryName(path);

                if (!string.IsNullOrWhiteSpace(parent))
                {
                    return new DirectoryPath(parent);
                }

                return null;
            });
        }

        /// <summary>
        ///     Gets the file extension.
        /// </summary>
        /// <value>The file extension.</value>
        public string Extension => _fileInfo.Value.Extension;

        /// <summary>
        ///     Gets the file name.
        /// </summary>
        /// <value>The name of the file, not the full path.</value>
        public string Name => _fileInfo.Value.Name;

        /// <summary>
        ///     Gets the full path.
        /// </summary>
        /// <value>The full path.</value>
        public string FullPath => _fileInfo.Value.FullName;

        /// <summary>
        ///     Gets a value indicating whether the file exists.
        /// </summary>
        public bool Exists => _fileInfo.Value.Exists;

        /// <summary>
        ///     Gets the parent directory.
        /// </summary>
        public DirectoryPath? Parent => _parent.Value;

        /// <summary>
        ///     Touches the file.
        /// </summary>
        public void Touch()
        {
            if (Exists)
            {
                _fileInfo.Value.LastAccessTime = DateTime.Now;
            }
            else
            {
                if (Parent is not null && !Parent.Exists)
                {
                    // The parent chain is created before the file, since FileInfo.Create fails if
                    // the folder is missing.
                    Parent.Touch();
                }

                // Reads the same cached Exists value that the outer check has already found false.
                if (!_fileInfo.Value.Exists)
                {
                    // Create opens a stream, and disposing it at once releases the handle so the
                    // empty file can be used by others.
                    _fileInfo.Value.Create().Dispose();
                }
            }
        }

        public FilePath MakeAbsolute()
        {
            return new FilePath(Path.GetFullPath(_originalPath));
        }

        /// <summary>
        ///     Deletes the file.
        /// </summary>
        public void Delete()
        {
            if (Exists)
            {
                _fileInfo.Value.Delete();
            }
        }

        public static implicit operator string(FilePath filePath)
        {
            return filePath.FullPath;
        }

        public static explicit operator FilePath(string filePath)
        {
            return new FilePath(filePath);
        }

        public override string ToString()
        {
            return FullPath;
        }

        /// <summary>
        ///     For the specified file name, returns a value indicating whether it conforms to Windows filenaming guidelines.
        /// </summary>
        /// <param name="fileName">
        ///     The filename to validate.
        /// </param>
        /// <param name="invalidCharacters">
        ///     The invalid character list found.
        /// </param>
        /// <returns>
        ///     <c>true</c> if the file name conforms to Windows filenaming guidelines; otherwise, <c>false</c>
        /// </returns>
        public static bool ValidateFilename(string fileName, out ImmutableArray<string> invalidCharacters)
        {
            // Each invalid character found gives one match, so a name with two '?' characters
            // reports "?" twice.
            MatchCollection matches = InvalidFileNameRegex.Matches(fileName);
            if (matches.Count == 0)
            {
                invalidCharacters = ImmutableArray<string>.Empty;
                return true;
            }

            invalidCharacters = matches.Cast<Match>()
                .Select(m => m.Value)
                .ToImmutableArray();

            return false;
        }
    }
}
