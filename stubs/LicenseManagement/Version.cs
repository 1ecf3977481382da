// Stand-in for the licence-manager engine (NationalInstruments.LicenseManagement.ClientInteraction),
// which can't be had: a licence's version, read from "a", "a.b", "a.b.c" or six digits YYMMDD.
using System;
using System.Globalization;

namespace NationalInstruments.LicenseManagement.ClientInteraction
{
    public readonly record struct Version
    {
        public Version(int major, int minor, int tiny)
        {
            Major = major;
            Minor = minor;
            Tiny = tiny;
        }

        // Any other string, the empty one included, gives 0.0.0.
        public Version(string version) : this()
        {
            var parts = (version ?? string.Empty).Split('.');
            if (parts.Length == 1 && parts[0].Length == 6)
            {
                parts = new[] { parts[0].Substring(0, 2), parts[0].Substring(2, 2), parts[0].Substring(4, 2) };
            }

            var numbers = new int[3];
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 2 || !int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                {
                    return;
                }
            }

            Major = numbers[0];
            Minor = numbers[1];
            Tiny = numbers[2];
        }

        public int Major { get; }

        public int Minor { get; }

        public int Tiny { get; }

        public override string ToString()
        {
            return FormattableString.Invariant($"{Major}.{Minor}.{Tiny}");
        }

        public string ToFlexString()
        {
            return FormattableString.Invariant($"{Major:D2}{Minor:D2}{Tiny:D2}");
        }
    }
}
