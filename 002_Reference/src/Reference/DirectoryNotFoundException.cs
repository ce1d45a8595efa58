/*
 * A message-only exception, and code that also imports System.IO must qualify this name.
 */
using System;

namespace Reference
{
    public class DirectoryNotFoundException : Exception
    {
        public DirectoryNotFoundException(string message) : base(message)
        {
        }
    }
}
