// Stand-in for the licence-manager engine (NationalInstruments.LicenseManagement.Engine),
// which can't be had: while logging is on, messages go to LicenseManager.log in the data folder.
using System;
using System.Globalization;
using System.IO;

namespace NationalInstruments.LicenseManagement.Engine
{
    public static class Logger
    {
        private const string LogFileName = "LicenseManager.log";

        public static void LogException(string format, params object[] args)
        {
            Write(format, args);
        }

        public static void AssertNotNull(object value, string format, params object[] args)
        {
            if (value == null)
            {
                Write(format, args);
            }
        }

        internal static void Write(string format, params object[] args)
        {
            if (LicensingEngine.DataFolder == null || DateTime.Now >= LicensingEngine.LoggingEnd)
            {
                return;
            }

            var message = args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            File.AppendAllText(
                Path.Combine(LicensingEngine.DataFolder, LogFileName),
                DateTime.Now.ToString("o", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
        }
    }
}
