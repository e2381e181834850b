/*
 * Groups command-line arguments under the most recent preceding flag, which is any argument
 * starting with '-', using lowercased flags as keys. Arguments that come before any flag go under
 * the empty-string key, which always exists. Lookups normalize the requested flag the same way
 * before using the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace Geode.WPF
{
    [PublicAPI]
    public class CommandLineArgs
    {
        private readonly IEnumerable<string> _rawArgs;
        private readonly Dictionary<string, List<string>> _flagsToArgs = new Dictionary<string, List<string>>();

        public CommandLineArgs(IEnumerable<string> args)
        {
            _rawArgs = args;
            var argsList = new List<string>(_rawArgs);
            var currentFlag = string.Empty;

            // Add the default flag.
            _flagsToArgs.Add(currentFlag, new List<string>());

            foreach (var arg in argsList)
            {
                if (string.IsNullOrEmpty(arg))
                    continue;

                // A repeated flag reuses its first list, so '-f a -F b' gives one '-f' entry
                // holding a and b.
                if (arg[0] == '-')
                {
                    // Record the current flag
                    currentFlag = arg.ToLowerInvariant();

                    if (!_flagsToArgs.ContainsKey(currentFlag))
                        _flagsToArgs.Add(currentFlag, new List<string>());
                }
                else
                {
                    _flagsToArgs[currentFlag].Add(arg);
                }
            }
        }

        public IReadOnlyDictionary<string, List<string>> FlagsToArgs => _flagsToArgs;

        public IReadOnlyList<string> Flags => _flagsToArgs.Keys.ToList();

        public IReadOnlyList<string> Arguments => _flagsToArgs.SelectMany(pair => pair.Value)
            .ToList();

        public bool HasFlag(string flag)
        {
            if (flag == null)
                return false;

            flag = NormalizeFlag(flag);

            return _flagsToArgs.ContainsKey(flag);
        }

        private string NormalizeFlag(string flag)
        {
            if (flag == null)
                return null;

            flag = flag.ToLowerInvariant();

            // A dash is added only when none occurs anywhere in the flag, so 'Port' becomes
            // '-port' but '--port' stays as it is; blank input is left unchanged.
            if (!string.IsNullOrWhiteSpace(flag) && !flag.Contains("-"))
                flag = "-" + flag;
            return flag;
        }

        public override string ToString()
        {
            return _rawArgs.Aggregate(string.Empty, (current, arg) => current + arg + " ").Trim();
        }

        public IList<string> GetParameters(string flag)
        {
            flag = NormalizeFlag(flag);
            // This uses the indexer, so a flag never seen throws KeyNotFoundException and a null
            // flag throws; an empty flag returns the leading arguments.
            return _flagsToArgs[flag];
        }
    }
}
