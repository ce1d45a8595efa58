/*
 * Custom exception types for the cleaner, each passing a message to Exception;
 * EnvironmentVariableNotFoundException builds its message from the variable's name.
 */
using System;

namespace VPZippClean.Exceptions
{
    /// <summary>
    /// Shares its name with System.IO's type, which ClearZippData names in full when it throws and
    /// catches.
    /// </summary>
    public class DirectoryNotFoundException : Exception
    {
        public DirectoryNotFoundException(string message) : base(message) { }
    }

    public class InvalidDateFormatException : Exception
    {
        public InvalidDateFormatException(string message) : base(message) { }
    }

    public class EnvironmentVariableNotFoundException : Exception
    {
        public EnvironmentVariableNotFoundException(string variableName)
            : base($"Environment variable '{variableName}' not found.") { }
    }
}
