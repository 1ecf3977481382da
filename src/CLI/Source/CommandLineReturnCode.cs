/*
 * Exit codes for the command line tool, numbered from zero in declared order.
 */
namespace NationalInstruments.LicenseManagement.CommandLine
{
    internal enum CommandLineReturnCode
    {
        Success,
        ParseError,
        ApplyActivationCodesError,
        DeactivateLicensesError
    }
}
