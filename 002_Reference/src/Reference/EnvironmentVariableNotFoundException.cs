/*
 * An exception whose message names the environment variable given as variableName.
 */
using System;

namespace Reference
{
    public class EnvironmentVariableNotFoundException : Exception
    {
        public EnvironmentVariableNotFoundException(string variableName)
            : base($"Environment variable '{variableName}' not found.")
        {
        }
    }
}
