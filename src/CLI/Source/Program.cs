/*
 * Entry point that runs the command line and returns its result as the process exit code.
 */
using System;

namespace NationalInstruments.LicenseManagement.CommandLine
{
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            var returnCode = CommandLine.Execute(args, out var failureMessage);
            // Printed whenever set, whatever the return code.
            if (!string.IsNullOrEmpty(failureMessage))
            {
                Console.Error.WriteLine(failureMessage);
            }
            return (int)returnCode;
        }
    }
}
