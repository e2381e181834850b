/*
 * Signals bad command-line input; Main catches it to print usage.
 */
using System;

namespace GeodeDriverInstallerManaged
{
    class UsageException : Exception
    {
        public UsageException(string message) : base(message)
        {

        }
    }
}
