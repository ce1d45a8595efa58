/*
 * Exception whose message names an environment variable that could not be found.
 */
using System;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace BackupService
{
    public class EnvironmentVariableNotFoundException : Exception
    {
        public EnvironmentVariableNotFoundException(string variableName) : base($"Environment variable '{variableName}' not found.")
        {
        }
    }
}
