/*
 * Three exception types that carry only a message. EnvironmentVariableNotFoundException builds its
 * text from the variable name and is thrown by FileHelper.GetEnvironmentVariableOrThrow, while the
 * other two pass the caller's message through unchanged.
 */
using System;

namespace VPFileBackup.Exceptions
{
    public class EnvironmentVariableNotFoundException : Exception
    {
        public EnvironmentVariableNotFoundException(string variableName)
            : base($"Environment variable '{variableName}' not found.")
        {
        }
    }
    public class DirectoryNotFoundException : Exception
    {
        public DirectoryNotFoundException(string message)
            : base(message)
        {
        }
    }
    public class InvalidDateFormatException : Exception
    {
        public InvalidDateFormatException(string message)
            : base(message)
        {
        }
    }
}
