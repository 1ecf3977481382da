/*
 * Prints help for command-line flags in two columns: the flag padded to 24 characters, then its
 * description and argument text cut to fit the rest of the console width. The static constructor
 * measures the console once and builds two tables: flag to (arguments, description) text drawn
 * from Localizer, and argument name to the flag whose help covers it. ShowHelp with a name maps an
 * argument name to its flag, then prints that flag's entry if one exists; the parameterless
 * ShowHelp does this for every entry. All help text is fixed when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.IO;

class CommandLineHelp 
{
    static CommandLineHelp()
    {
        // Width of the flag column, including the " /" written before each flag.
        m_maxFlagWidth = 24;
        // Wrapped output is used only when more than 12 columns remain for text.
        m_minRequiredDisplayWidth = 12;
        try
        {
            // For example, a buffer width of 80 leaves a 56-character text column.
            m_displayColumnWidth = Console.BufferWidth - m_maxFlagWidth;
        }
        catch (IOException)
        {
            // No console to measure, as when every standard handle is redirected: each entry is written unwrapped.
            m_displayColumnWidth = 0;
        }
        // Yields "{0,-24}{1,0}", so " /silent" is left-aligned and padded to 24 characters before
        // its text.
        m_formatString = "{0,-" + m_maxFlagWidth + "}{1,0}";
        m_helpEntries = GetHelpContentDictionary();
        m_flagArgumentsMap = GetFlagArgumentsMapping();
    }

    public static void ShowHelp()
    {
        // Each key is printed exactly as a single ShowHelp(flag) request would print it.
        foreach (string flag in m_helpEntries.Keys)
        {
            ShowHelp(flag);
        }
    }

    /// <summary>
    /// Checks only the flag table, so an argument name such as "type" returns false here even
    /// though ShowHelp("type") prints the activate entry.
    /// </summary>
    public static bool HasHelpText(string flag)
    {
        return m_helpEntries.ContainsKey(flag);
    }

    public static void ShowHelp(string flagArgument)
    {
        string flag;

        // A null or empty name prints nothing.
        if (!String.IsNullOrEmpty(flagArgument))
        {
            string currentFlagArgument = null;
            // For example, "serialnumber" maps to "activate", so asking about an argument shows
            // its flag's whole entry; "package" and "family" are not in the map and print nothing.
            if (m_flagArgumentsMap.TryGetValue(flagArgument, out currentFlagArgument))
            {
                flag = currentFlagArgument;
            }
            else
            {
                flag = flagArgument;
            }

            // Names found in neither table are ignored without any message.
            if (m_helpEntries.ContainsKey(flag))
            {
                ShowDescription(flag);
                ShowArguments(flag);
                // Ends the last row written with Write and leaves blank lines before the next
                // entry.
                Console.WriteLine(Environment.NewLine + Environment.NewLine);
            }
        }
    }

    static void ShowDescription(string flag)
    {
        string description = m_helpEntries[flag].Item2;
        
        // A column of 12 or less, including the 0 set when the console cannot be measured, prints
        // flag and description on one unpadded line.
        if (m_displayColumnWidth > m_minRequiredDisplayWidth)
        {          
            List<String> tokens = new List<String>();
            if (description.Length > m_displayColumnWidth)
            {
                // Cuts at fixed positions and may split words; a 130-character text at width 56
                // becomes pieces of 56, 56 and 18.
                tokens = SplitString(description, m_displayColumnWidth);
            }
            else
            {
                tokens.Add(description);
            }

            // No newline is written between rows: a full piece plus the 24-column pad fills the
            // console width exactly, which moves the next Write to a new line.
            Console.Write(m_formatString, " /" + flag, tokens[0]);

            for (int i = 1; i < tokens.Count; i++)
            {
                Console.Write(m_formatString, String.Empty, tokens[i]);
            }
        }
        else
        {
            Console.Write(" /" + flag + " " + description);
        }
    }

    static void ShowArguments(string flag)
    {
        // Item1 is empty for flags that take no arguments; then nothing is printed, not even the
        // newline.
        string arguments = m_helpEntries[flag].Item1;        
        if (!String.IsNullOrEmpty(arguments))
        {
            // Ends the description's last, possibly partial, row.
            Console.Write(Environment.NewLine);
            if (m_displayColumnWidth > m_minRequiredDisplayWidth)
            {
                List<String> tokens = new List<String>();
                if (arguments.Length > m_displayColumnWidth)
                {
                    tokens = SplitString(arguments, m_displayColumnWidth);
                }
                else
                {
                    tokens.Add(arguments);
                }

                // The heading goes in the text column, and WriteLine ends it so the argument rows
                // start fresh.
                Console.WriteLine(m_formatString, String.Empty, Localizer.GetString("Help.Arugments"));

                // Starts at 0, unlike the description, because every argument piece goes under an
                // empty flag column.
                for (int i = 0; i < tokens.Count; i++)
                {
                    Console.Write(m_formatString, String.Empty, tokens[i]);
                }
            }
            else
            {
                Console.WriteLine(Localizer.GetString("Help.Arugments"));
                Console.Write(arguments);
            }
        }
    }

    /// <summary>
    /// Returns consecutive pieces of at most width characters, the last holding the remainder;
    /// callers pass only widths above 12 and text longer than the width.
    /// </summary>
    static List<String> SplitString(string content, int width)
    {
        List<String> tokens = new List<String>();
        for (int i = 0; i < content.Length; i += width)
        {
            // Math.Min trims the final piece so Substring never reads past the end.
            tokens.Add(content.Substring(i, Math.Min(width, content.Length - i)));
        }
            
        return tokens;
    }

    // Returns a dictionary mapping flags to their argument and description strings.
    static Dictionary<string, Tuple<string, string>> GetHelpContentDictionary()
    {
        // Add throws on a repeated flag, which would make the static constructor fail and the
        // class unusable.
        Dictionary<string, Tuple<string, string>> commands = new Dictionary<string, Tuple<string, string>>();

        commands.Add(
            CommandLineOptions.SilentFlag,
            new Tuple<string, string>(string.Empty,
                                      Localizer.GetString("Help.Silent")));

        commands.Add(
            CommandLineOptions.LocaleFlag,
            new Tuple<string, string>(Localizer.GetString("Help.LocaleArgs"),
                                      Localizer.GetString("Help.Locale")));

        // The resource text is formatted with six flag names as its arguments, so the argument
        // help names flags without copying them into the resources.
        commands.Add(
            CommandLineOptions.ActivateFlag,
            new Tuple<string, string>(
                Localizer.GetFormattedString(
                    "Help.ActivateArgs", 
                    CommandLineOptions.TypeFlag,
                    CommandLineOptions.PackageFlag,
                    CommandLineOptions.FamilyFlag,
                    CommandLineOptions.NameFlag,
                    CommandLineOptions.VersionFlag,
                    CommandLineOptions.SerialNumberFlag),
                Localizer.GetString("Help.Activate")));

        commands.Add(
            CommandLineOptions.ActivateAllFlag,
            new Tuple<string, string>(
                Localizer.GetFormattedString(
                    "Help.ActivateAllArgs",
                    CommandLineOptions.SerialNumberFlag),
                    Localizer.GetString("Help.ActivateAll")));

        commands.Add(
            CommandLineOptions.AddServersFlag,
            new Tuple<string, string>(Localizer.GetString("Help.AddServersArgs"),
                                      Localizer.GetString("Help.AddServers")));

        commands.Add(
            CommandLineOptions.RemoveServersFlag,
            new Tuple<string, string>(Localizer.GetString("Help.RemoveServersArgs"),
                                      Localizer.GetString("Help.RemoveServers")));

        commands.Add(
            CommandLineOptions.ClearAllServersFlag,
            new Tuple<string, string>(string.Empty,
                                      Localizer.GetString("Help.ClearAllServers")));

        commands.Add(
            CommandLineOptions.EnableLoggingFlag,
            new Tuple<string, string>(
                Localizer.GetString("Help.EnableLoggingArgs"),
                Localizer.GetString("Help.EnableLogging")));

        commands.Add(
            CommandLineOptions.DisableLoggingFlag,
            new Tuple<string, string>(string.Empty,
                                      Localizer.GetString("Help.DisableLogging")));

        commands.Add(
            CommandLineOptions.ExportComputerIdFlag,
            new Tuple<string, string>(string.Empty,
                Localizer.GetString("Help.ExportComputerId")));

        commands.Add(
            CommandLineOptions.AddBlockedPackageFlag,
            new Tuple<string, string>(Localizer.GetString("Help.AddBlockedPackageArgs"),
                                      Localizer.GetString("Help.AddBlockedPackage")));

        commands.Add(
            CommandLineOptions.RemoveBlockedPackageFlag,
            new Tuple<string, string>(Localizer.GetString("Help.RemoveBlockedPackageArgs"),
                                      Localizer.GetString("Help.RemoveBlockedPackage")));

        commands.Add(
            CommandLineOptions.HelpFlag,
            new Tuple<string, string>(string.Empty,
                                      Localizer.GetString("Help.HelpContent")));
         
        return commands;
    }

    // Returns a dictionary mapping arguments to the flags they belong to.
    static Dictionary<string, string> GetFlagArgumentsMapping()
    {
        // Only these four argument names redirect to the activate entry; lookups are exact and
        // case-sensitive.
        Dictionary<string, string> commands = new Dictionary<string, string>();

        commands.Add(CommandLineOptions.TypeFlag, CommandLineOptions.ActivateFlag);
        commands.Add(CommandLineOptions.NameFlag, CommandLineOptions.ActivateFlag);
        commands.Add(CommandLineOptions.VersionFlag, CommandLineOptions.ActivateFlag);
        commands.Add(CommandLineOptions.SerialNumberFlag, CommandLineOptions.ActivateFlag);

        return commands;
    }

    private static int m_maxFlagWidth;
    private static int m_minRequiredDisplayWidth;
    /// <summary>
    /// Can be negative when the buffer is narrower than 24 columns; that still takes the unwrapped
    /// path.
    /// </summary>
    private static int m_displayColumnWidth;
    private static string m_formatString;
    /// <summary>
    /// Item1 holds the argument text, Item2 the description.
    /// </summary>
    private static Dictionary<string, Tuple<string, string>> m_helpEntries;
    private static Dictionary<string, string> m_flagArgumentsMap;
}
