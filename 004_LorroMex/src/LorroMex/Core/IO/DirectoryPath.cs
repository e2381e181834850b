using System;
using System.IO;

namespace LorroMex.Core.IO
{
    /// <summary>
    /// Wraps a directory path; the DirectoryInfo is built lazily and cached, so Exists and times
    /// reflect the first access, not later disk changes.
    /// </summary>
    public sealed class DirectoryPath
    {
        private readonly Lazy<DirectoryInfo> _directoryInfo;

        private readonly string _originalPath;

        private readonly Lazy<DirectoryPath?> _parent;

        public DirectoryPath(string path)
        {
            // Rejects empty or whitespace paths up front, since DirectoryInfo and Path methods
            // would fail later on them.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(path));
            }

            _originalPath = path;

            _directoryInfo = new Lazy<DirectoryInfo>(() => new DirectoryInfo(path));
            // Parent is null for a root such as "C:\" because GetDirectoryName returns null or
            // empty there, which ends the recursion in Touch.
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
        ///     Gets the directory name.
        /// </summary>
        /// <value>The name of the directory, not the full path.</value>
        public string Name => _directoryInfo.Value.Name;

        /// <summary>
        ///     Gets the full path.
        /// </summary>
        /// <value>The full path.</value>
        public string FullPath => _directoryInfo.Value.FullName;

        /// <summary>
        ///     Gets a value indicating whether the directory exists.
        /// </summary>
        public bool Exists => _directoryInfo.Value.Exists;

        /// <summary>
        ///     Gets the parent directory.
        /// </summary>
        public DirectoryPath? Parent => _parent.Value;

        /// <summary>
        ///     Creates the directory.
        /// </summary>
        public void Touch()
        {
            // Exists comes from the cached DirectoryInfo, so a directory created elsewhere after
            // first access may still read as missing.
            if (Exists)
            {
                _directoryInfo.Value.LastAccessTime = DateTime.Now;
            }
            else
            {
                // Creates missing ancestors first by recursing up the parent chain.
                if (Parent is not null && !Parent.Exists)
                {
                    Parent.Touch();
                }

                // CreateDirectory does nothing if the directory already exists, so the cached
                // Exists value being out of date does no harm here.
                Directory.CreateDirectory(FullPath);
            }
        }

        public DirectoryPath MakeAbsolute()
        {
            // Resolves the path as given against the current working directory, not the cached
            // FullPath.
            return new DirectoryPath(Path.GetFullPath(_originalPath));
        }

        /// <summary>
        ///     Deletes the directory.
        /// </summary>
        public void Delete()
        {
            if (Exists)
            {
                _directoryInfo.Value.Delete();
            }
        }

        /// <summary>
        ///     Deletes the directory recursively.
        /// </summary>
        public void DeleteRecursive()
        {
            if (Exists)
            {
                _directoryInfo.Value.Delete(true);
            }
        }

        /// <summary>
        ///     Combines the path with a subdirectory or child directory.
        /// </summary>
        /// <param name="directory">
        ///     The name of the subdirectory.
        ///     This should not be an absolute path and must specify a
        ///     directory that is a subdirectory or child of the current directory.
        /// </param>
        /// <returns>The combined directory path.</returns>
        public DirectoryPath Combine(string directory)
        {
            // If the argument is rooted, Path.Combine drops FullPath and returns the argument
            // alone, so it must stay relative.
            return new DirectoryPath(Path.Combine(FullPath, directory));
        }

        public FilePath CombineWithFilePath(string filePath)
        {
            return new FilePath(Path.Combine(FullPath, filePath));
        }

        /// <summary>
        /// Converts to FullPath, which is absolute, rather than the path as first given.
        /// </summary>
        public static implicit operator string(DirectoryPath directoryPath)
        {
            return directoryPath.FullPath;
        }

        public static explicit operator DirectoryPath(string directoryPath)
        {
            return new DirectoryPath(directoryPath);
        }

        public override string ToString()
        {
            return FullPath;
        }
    }
}
