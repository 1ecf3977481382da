using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using NationalInstruments.LicenseManagement.Activation;
using NationalInstruments.LicenseManagement.ClientInteraction;
using NationalInstruments.LicenseManagement.Engine;
using NationalInstruments.LicenseManagement.Engine.Common;
using NationalInstruments.LicenseManagement.EngineInterface;
using Version = NationalInstruments.LicenseManagement.ClientInteraction.Version;

internal partial class CommandLine
{
    /// <summary>
    /// The value the next non-flag argument fills. None means the next argument must be a flag.
    /// </summary>
    private enum ParserState
    {
        None,
        Locale,
        ActivationType,
        ActivationName,
        ActivationVersion,
        ActivationSerialNumber,
        AddServers,
        RemoveServers,
        DiskOnly,
        BypassGuestRestriction,
        EnableLogging,
        AddBlockedPackage,
        RemoveBlockedPackage,
        ProductName,
        ProductVersion
    }

    private enum ActivationType
    {
        None, // Only during parsing
        Package,
        Family,
        Component
    }

    /// <summary>
    /// Which of the two blocked-package values (server, then package) comes next.
    /// </summary>
    private enum BlockedPackage
    {
        None, // Only during parsing
        ServerName,
        Package
    }

    /// <summary>
    /// Used when starting the activation wizard silently.  It is possible to
    /// have more than one of these stored, but it is anticipated that the
    /// release wizard will only need to have one at a time.
    /// </summary>
    private class ActivationInfo
    {
        public string m_activationName;
        public string m_activationVersion;
        public string m_activationSerialNumber;
        public ActivationType m_activationType;
    }

    /// <summary>
    /// Fixed serial used for every entry under internal silent activation.
    /// </summary>
    private static string s_internalActivationSerialNumber = "INTERNAL-SERIAL-NUMBER";

    private static SourceOfActivation s_sourceOfActivation = SourceOfActivation.SoftwareRelease;

    private bool m_silent = false;
    private bool m_internalSilentActivate = false;
    private bool m_commaExists = false;
    private bool m_launchActivationWizard = false;
    private bool m_activateall = false;
    private bool m_activate = false;
    private bool m_diskOnly = false;
    private bool m_bypassGuestRestriction = false;
    private bool m_enableLogging = false;
    /// <summary>
    /// Used when the enable-logging flag gets no numeric value.
    /// </summary>
    private int m_enableLoggingDuration = 7;
    private string m_locale = string.Empty;
    private string m_activationName = string.Empty;
    private string m_activationVersion = string.Empty;
    private string m_activationSerialNumber = string.Empty;
    private string m_packageName = string.Empty;
    private string m_packageVersion = string.Empty;
    private string m_productName = string.Empty;
    private string m_productVersion = string.Empty;
    private string m_serverName = string.Empty;
    private ActivationType m_activationType = ActivationType.None;
    /// <summary>
    /// Created lazily by LoadClient; the culture is fixed at that first call.
    /// </summary>
    private Client m_client = null;

    private readonly List<ActivationInfo> m_activationInfos =
        new List<ActivationInfo>(new List<ActivationInfo>());

    public CommandLine()
    {
    }

    /// <summary>
    /// Parses and applies arguments in order; most settings reach the engine as they are read.
    /// Returns false on any error left by the last flag or value, or on help with other arguments.
    /// Returns true otherwise, including after help alone or an unknown locale.
    /// </summary>
    public bool Parse(string[] arguments)
    {
        string argument;
        Exception cultureException = null;
        CultureNotFoundException cultureNotFoundException = null;
        ArgumentException argumentException = null;
        Exception blockedException = null;
        bool argumentError = false;

        ParserState parserState = ParserState.None;
        // The command that an argument starting with a comma continues. It also carries a pending
        // EnableLogging.
        ParserState expectedCommaState = ParserState.None;
        BlockedPackage blockedPackageState = BlockedPackage.None;
        int i = -1;
        string command = string.Empty;

        // The engine is initialized with the Localizer locale in effect before any argument is
        // read. A later locale value changes Localizer only.
        LicensingEngine.Initialize(Localizer.Locale, false);

        foreach (string inputArgument in arguments)
        {
            i++; // increment counter to keep track of how many arguments have been parsed
            argument = inputArgument;

            // Check if this is the beginning of a command flag
            if (argument.StartsWith("/") || argument.StartsWith("-"))
            {
                // Flags are recognized only when no value is pending. While a command still
                // expects its value, an argument starting with "/" or "-" skips this block and is
                // taken as that value (for example "/name /x" sets the name to "/x").
                if (ParserState.None == parserState)
                {
                    // Every flag starts as an error until it or its value succeeds, so
                    // argumentError only reflects the most recent flag or value. An earlier
                    // failure can be cleared by a later success.
                    argumentError = true;

                    // remove the slash or -
                    argument = argument.Substring(1);

                    // A bare "/" or "-" is reported and stays an error.
                    if (string.IsNullOrWhiteSpace(argument))
                    {
                        WriteToConsole("Error.EmptyFlag");
                        continue;
                    }

                    // command keeps the latest flag, so the help shown at the end is for the last
                    // flag seen, not necessarily the one that failed.
                    argument = argument.ToLower();
                    command = argument;

                    // Repeating type, name, version or serial after it already holds a value
                    // closes the current entry into m_activationInfos. This lets several
                    // activations share one command line.
                    if(m_activate && IsActivationFlagSet(argument))
                    {
                        AggregateActivationInformation();
                    }

                    if (argument.Equals(CommandLineOptions.s_silentFlag.ToLower()))
                    {
                        argumentError = false;
                        // Silent as the only argument warns but is still honored.
                        if (arguments.Length == 1)
                        {
                            WriteToConsole("Warning.OnlyFlag", argument);
                        }
                        // i counts every argument including values, so this holds only at index 0
                        // of the whole array. Silent, internal silent activate and locale each
                        // require index 0, so at most one of them is honored.
                        if (0 == i)
                        {
                            m_silent = true;
                        }
                        else
                        {
                            WriteToConsole("Error.MustBeFirstArg", argument);
                        }
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_internalSilentActivateFlag.ToLower()))
                    {
                        argumentError = false;
                        if (arguments.Length == 1)
                        {
                            WriteToConsole("Warning.OnlyFlag", argument);
                        }
                        if (0 == i)
                        {
                            m_internalSilentActivate = true;
                            m_activate = true;
                            m_activationSerialNumber = s_internalActivationSerialNumber;
                        }
                        else
                        {
                            WriteToConsole("Error.MustBeFirstArg", argument);
                        }
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_localeFlag.ToLower()))
                    {
                        // Two arguments means the locale flag and its value with nothing else to
                        // do.
                        if (arguments.Length == 2)
                        {
                            WriteToConsole("Warning.OnlyFlag", argument);
                        }

                        if (0 == i)
                        {
                            parserState = ParserState.Locale;
                        }
                        else
                        {
                            WriteToConsole("Error.MustBeFirstArg", argument);
                        }
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_helpFlag.ToLower()))
                    {
                        // Help is valid only as the sole argument. Otherwise parsing stops at
                        // once, but effects of earlier flags (servers, logging, disk-only) have
                        // already been applied.
                        if (arguments.Length == 1)
                        {
                            CommandLineHelp.ShowHelp();
                            return true;
                        }
                        WriteToConsole("Error.SingleCommandError", CommandLineOptions.s_helpFlag);
                        return false;
                    }

                    if (argument.Equals(CommandLineOptions.s_productFlag))
                    {
                        parserState = ParserState.ProductName;
                        continue;
                    }
                    
                    if (argument.Equals(CommandLineOptions.s_productVersionFlag))
                    {
                        parserState = ParserState.ProductVersion;
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_activateAllFlag.ToLower()))
                    {
                        m_activateall = true;        
                        // In silent mode, activate-all stays an error until a serial number value
                        // follows. HasValidActivationInformation requires that serial.
                        argumentError = m_silent;
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_activateFlag.ToLower()))
                    {
                        m_activate = true;
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_typeFlag.ToLower()))
                    {
                        if (m_activate)
                        {
                            parserState = ParserState.ActivationType;
                        }
                        else
                        {
                            WriteToConsole("Error.Type");
                        }
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_nameFlag.ToLower()))
                    {
                        if (m_activate)
                        {
                            parserState = ParserState.ActivationName;
                        }
                        else
                        {
                            WriteToConsole("Error.Name");
                        }
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_versionFlag.ToLower()))
                    {
                        if (m_activate)
                        {
                            parserState = ParserState.ActivationVersion;
                        }
                        else
                        {
                            WriteToConsole("Error.Version");
                        }
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_serialNumberFlag.ToLower()))
                    {
                        // Internal silent activation always uses its fixed serial, so an explicit
                        // one is rejected.
                        if (m_internalSilentActivate)
                        {
                            WriteToConsole("Error.InternalActivation");
                        }
                        else if (!m_activate && !m_activateall)
                        {
                            WriteToConsole("Error.SerialNumber");
                        }
                        else
                        {
                            parserState = ParserState.ActivationSerialNumber;
                        }
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_addServersFlag.ToLower()))
                    {
                        parserState = ParserState.AddServers;
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_removeServersFlag.ToLower()))
                    {
                        parserState = ParserState.RemoveServers;
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_clearAllServersFlag.ToLower()))
                    {
                        argumentError = false;
                        LoadClient();
                        // Server changes reach the engine immediately and in argument order, so a
                        // clear after an add leaves the list empty.
                        LicensingEngine.ClearServerList();
                        WriteToConsole(CommandLineOptions.s_clearAllServersFlag);
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_diskOnlyFlag.ToLower()))
                    {
                        parserState = ParserState.DiskOnly;
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_bypassGuestRestrictionFlag.ToLower()))
                    {
                        parserState = ParserState.BypassGuestRestriction;
                        continue;
                    }

                    // Logging takes an argument, but it is optional so unless a value is provided, it needs some post processing
                    // to see if it should be enabled.
                    if (argument.Equals(CommandLineOptions.s_enableLoggingFlag.ToLower()))
                    {
                        // The duration value is optional. Setting only expectedCommaState lets a
                        // following non-flag argument be read as the duration, while a following
                        // flag is parsed normally.
                        m_enableLogging = true;
                        expectedCommaState = ParserState.EnableLogging;
                        argumentError = false;
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_disableLoggingFlag.ToLower()))
                    {
                        argumentError = false;
                        LoadClient();
                        LicensingEngine.EnableLogging(DateTime.MinValue);
                        WriteToConsole(CommandLineOptions.s_disableLoggingFlag);
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_exportComputerIdFlag.ToLower()))
                    {
                        try
                        {
                            // Written with Console.WriteLine directly, so the computer id is
                            // printed even in silent mode.
                            Console.WriteLine(LicensingEngine.ComputerId);
                            argumentError = false;
                        }
                        catch (Exception e)
                        {
                            cultureException = e;
                            WriteToConsole("Error.ComputerId");
                            HandleException(cultureException);
                        }
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_addBlockedPackageFlag.ToLower()))
                    {
                        parserState = ParserState.AddBlockedPackage;
                        blockedPackageState = BlockedPackage.ServerName;
                        continue;
                    }

                    if (argument.Equals(CommandLineOptions.s_removeBlockedPackageFlag.ToLower()))
                    {
                        parserState = ParserState.RemoveBlockedPackage;
                        blockedPackageState = BlockedPackage.ServerName;
                        continue;
                    }

                    WriteToConsole("Error.InvalidFlag", argument);
                    continue;
                }
            }

            // Handle several nested ifs!
            // at this point we couldn't parse a command flag, and there is no command state
            // to beging parsing, so either there was a syntax error or we're getting into
            // command states that may use commas as delimiters.
            // Changing how we parse "/server" to support commas as well as comma support for:
            //    /activate
            //    /addblockedpackage
            //    /removeblockedpackage
            // This section handles parsing two distinct scenarios
            // 1. Command flags with a comma should handle parsing the next portion of the argument
            //    the number of times the comma exists. i.e.  "server1, server2, server3" or ",server1"
            //    will take so the commands should look like "/server server1, server2, server3"
            // 2. Command flags without a comma that contain parameters in a specific order should have commas
            //    given on the command line if the additional metadata is not required (i.e. optional failure messages)
            //    for example, activate requries Name, Version, and SN.  /activate ,,serialnumber will activate the package
            //    to each currently assigned server in system.ini. Whereas /activate name,version,serialnumber will activate
            //    serialnumber for name/version on each currently assigned server.
            // If none of the arguments are commands with comma delimiters, this loop should execute once per argument
            // if they are comma separated commands, the inner switch statement will execute once per comma separated string
            do
            {
                // assume the command flag is not used or was not the last in the argument
                m_commaExists = false;

                // if the comma exists, then the commandline is mathmatically in error, but for the context of this section
                // of code, we want to be able to recognize the command as a continuation from the previous section of command
                // line code.  i.e. "/server server1,server2" the "server2" has no command flag but "server1" will cause the
                // following swtich statement to propably flag the error condition.  Instead, we are going to check for commas
                // and set the parserstate to whatever was last.  Then in the checks we need to add so the next part of the
                // command (and as many more) can be supported as many times until the comma stops being set after the switch statement.
                if (argument.StartsWith(","))
                {
                    // remove leading comma
                    argument = argument.Substring(1);

                    // check for a supported argument (comma)
                    if (expectedCommaState == ParserState.AddBlockedPackage ||
                        expectedCommaState == ParserState.RemoveBlockedPackage)
                    {
                        // set the current state to be the base state for the comma separated values
                        parserState = expectedCommaState;
                        // change the state within the base state (Should be ServerName) to indicate
                        // the next string is the package name in a list of package names.  i.e. if
                        // 1/2 of a comma separated pair has been parsed, then take the "package2" on right of
                        // the comma separator and parse it as an additional package name.
                        blockedPackageState = BlockedPackage.Package;
                    }
                    else if (expectedCommaState == ParserState.AddServers ||
                             expectedCommaState == ParserState.RemoveServers)
                    {
                        // see comments above, but ServerName can be comma separated, and since it is the
                        // only char argument associated with these commands, an additional blockedPackageState
                        // is not required to continue parsing when a comma separator is used
                        parserState = expectedCommaState;
                    }
                    // see #2 comments above.  At this point in the arguments, the command is a command with
                    // multiple comma separated values.  Recall that the commas require the preceeding commands
                    // need to be delimited by commas as well.  i.e. /activate ,,$ variable in build script to
                    // be replaced with a serial number.  The parameter is ,,SN so the name and version are ""
                    // empty strings, but we still need to retain the places in the string for the commas.  If the
                    // the name, value or SN are in the string, then they will get assigned in the switch statement.
                    // If they are not, then since the commas exists, there will be double delimiters (commas) 
                    // and we need to eat them here before we switch the parserState back to parserState.None
                    // since without this, the last command is not delimited with commas.  i.e. if the
                    // command string were "SN" then there is no comma required and the comma check for the
                    // next parserState will not be true and parserState will return back to parserState.None
                    // through the else block above.

                    // there is no command that supports starting with a comma (see comment above).
                    // This check is not valid as a switch statement below since expectedCommaState
                    // can be something not valid in the next switch statement
                    else
                    {
                        // continue re-tests m_commaExists (false), so parsing moves to the next
                        // argument.
                        WriteToConsole("Error.Comma");
                        continue;
                    }
                    
                    // A lone comma only re-arms the state. continue in a do-while re-tests
                    // m_commaExists, which is false here, so the next argument is read in that
                    // restored state.
                    if (argument.Length == 0)
                    {
                        // If the argument began with a comma, then this is a single command on the commandline
                        // i.e. "/type ,family" means DO NOT match family with packageServer1 like "/type ,,server1"
                        // use the previously parsed command.  Now reparse and set the parserState back to what it
                        // was in preparation for the comma.  This puts us back to end for loop waiting for the
                        // next argument to be passed to parser.
                        continue;
                    }

                    // done checking for comma in the char at the begining of string.
                    // at this point, the arg still has not been successfully parsed
                    // OR it is the MSB of the comma separated values to a command.
                    // fall through
                }
                else // this command does not have a comma delimiter
                {
                    // With no leading comma, any pending comma continuation is dropped. A pending
                    // EnableLogging is the exception: it turns this plain value into the logging
                    // duration.
                    parserState = expectedCommaState == ParserState.EnableLogging ? ParserState.EnableLogging : parserState;
                    expectedCommaState = ParserState.None;
                }

                switch (parserState)
                {
                    case ParserState.Locale:
                        parserState = ParserState.None;
                        if (!string.IsNullOrEmpty(argument))
                        {
                            m_locale = argument;
                            try
                            {
                                Localizer.Locale = new CultureInfo(argument);
                                argumentError = false;
                            }
                            catch (CultureNotFoundException e)
                            {
                                cultureNotFoundException = e;
                                WriteToConsole("Error.Locale", m_locale);
                                HandleException(cultureNotFoundException);
                                // An unknown culture stops parsing and reports success, so no
                                // later argument is acted on.
                                return true;
                            }
                            WriteToConsole("Locale", m_locale);
                        }
                        else
                        {
                            WriteToConsole("Error.LocaleEmpty");
                        }
                        break;
                    case ParserState.ActivationType:
                        parserState = ParserState.None;
                        argument = argument.ToLower();
                        // Only an unrecognized type is reported.
                        argumentError = true;
                        if (argument.Equals(CommandLineOptions.s_packageFlag.ToLower()))
                        {
                            m_activationType = ActivationType.Package;
                        }
                        else if (argument.Equals(CommandLineOptions.s_familyFlag.ToLower()))
                        {
                            m_activationType = ActivationType.Family;
                        }
                        else if (argument.Equals(CommandLineOptions.s_componentFlag.ToLower()))
                        {
                            m_activationType = ActivationType.Component;
                        }
                        else
                        {
                            WriteToConsole("Error.TypeInvalid", argument);
                        }
				        break;
                    case ParserState.ActivationName:
                        parserState = ParserState.None;
                        m_activationName = argument;
                        argumentError = false;
				        break;
                    case ParserState.ActivationVersion:
                        parserState = ParserState.None;
                        m_activationVersion = argument;
                        argumentError = false;
                        break;
                    case ParserState.ActivationSerialNumber:
                        parserState = ParserState.None;
				        m_activationSerialNumber = argument;
				        argumentError = false;
				        break;
			        case ParserState.AddServers:
                    case ParserState.RemoveServers:
				    {
					    // Recorded so the in-loop continuation and a later argument with a leading
					    // comma both return to this command.
					    expectedCommaState = parserState;

					    // Remove preceeding comma from server string in case they passed in "/server ,,server1"
					    if( argument.IndexOf(",") == 0 )
					    {
						    argument = argument.Substring( 1 );
					    }

					    if( argument.Contains(",") )
					    {
                            // if the comma is at the end of an argument, then the command will not pass the next
                            // argument to the parser, and this argument is required to be processed at this level
                            if( argument.EndsWith(",") )
                            {
                                // parserState is left as AddServers or RemoveServers, so
                                // "/addservers a, b" adds "a" now and takes the next argument "b"
                                // as another server.
                                m_commaExists = false;
                                // remove comma
                                m_serverName = argument.Substring(0, argument.Length - 1);
                            }
                            else
                            {
						        // For "a,b,c" this adds "a", and the loop runs again on "b,c",
						        // then on "c".
						        m_commaExists = true;
						        m_serverName = argument.Substring( 0, argument.IndexOf(","));
						        argument = argument.Substring( argument.IndexOf(",") + 1);
					        }
                        }
					    else
					    {
                            m_commaExists = false;
						    m_serverName = argument;
						    // Only a piece with no comma ends the server command.
						    parserState = ParserState.None;
					    }

					    LoadClient();
					    if( ParserState.AddServers == expectedCommaState )
					    {
						    if( LicensingEngine.TryAddToServerList( m_serverName ) )
						    {
							    WriteToConsole("AddServers", m_serverName );
                                argumentError = false;
						    }
						    else
						    {
							    WriteToConsole("Error.AddServer", m_serverName );
						    }
					    }
					    else
					    {
						    // Removal is reported and argumentError cleared whatever
						    // TryRemoveFromServerList returns.
						    LicensingEngine.TryRemoveFromServerList( m_serverName );
						    WriteToConsole("RemoveServers", m_serverName );
                            argumentError = false;
                        }
				    }
				    break;
			        case ParserState.DiskOnly:
					    parserState = ParserState.None;
					    argument = argument.ToLower();
					    // Accepts true/1/false/0 in any case. Any other value reports an error,
					    // leaves argumentError set and does not touch the engine.
					    if( argument.Equals( "true" ) || argument.Equals( "1" ) )
					    {
						    m_diskOnly = true;
					    }
					    else if( argument.Equals( "false" ) || argument.Equals( "0" ) )
					    {
						    m_diskOnly = false;
					    }
					    else
					    {
						    WriteToConsole("Error.DiskOnly");
						    break;
					    }
					    LoadClient();
					    LicensingEngine.SetDiskOnly( m_diskOnly );
					    WriteToConsole("DiskOnly", m_diskOnly );
					    argumentError = false;
					    break;
		            case ParserState.BypassGuestRestriction:
					    parserState = ParserState.None;
					    argument = argument.ToLower();
					    // Same accepted values and error handling as disk-only.
					    if( argument.Equals( "true" ) || argument.Equals( "1" ) )
					    {
						    m_bypassGuestRestriction	= true;
					    }
					    else if( argument.Equals( "false" ) || argument.Equals( "0" ) )
					    {
						    m_bypassGuestRestriction	= false;
					    }
					    else
					    {
						    WriteToConsole("Error.BypassGuestRestriction" );
						    break;
					    }
					    LoadClient();
					    LicensingEngine.SetBypassGuestRestriction( m_bypassGuestRestriction );
					    WriteToConsole("BypassGuestRestriction", m_bypassGuestRestriction );
					    argumentError = false;
					    break;
		            case ParserState.EnableLogging:
					    // int.TryParse writes 0 into the field on failure, so the default duration
					    // is lost. m_enableLogging is cleared below so the post-parse enable does
					    // not run with 0.
					    if( int.TryParse( argument, out m_enableLoggingDuration ) )
					    {
						    WriteToConsole("EnableLogging", m_enableLoggingDuration);
						    LoadClient();
						    LicensingEngine.EnableLogging( m_enableLoggingDuration );
						    argumentError = false;
					    }
					    else
					    {
						    WriteToConsole("Error.EnableLoggingDuration", argument );
					    }
					    parserState = ParserState.None;
					    m_enableLogging = false;
					    break;
                    case ParserState.AddBlockedPackage:
                    case ParserState.RemoveBlockedPackage:
                        switch (blockedPackageState)
                        {
                            case BlockedPackage.ServerName:
                                // The argument is stored whole, commas included. The package name
                                // comes from the next argument.
                                m_serverName = argument;
                                blockedPackageState = BlockedPackage.Package;
                                break;
                            case BlockedPackage.Package:
                                try
                                {
                                    try
                                    {

                                        m_packageName = argument;
                                        blockedPackageState = BlockedPackage.None;

                                        // The thrown message is the localized field label,
                                        // reported by the ArgumentException handler below.
                                        if (string.IsNullOrWhiteSpace(m_serverName))
                                        {
                                            throw new ArgumentException(Localizer.GetString("ServerName"));
                                        }
                                        if (string.IsNullOrWhiteSpace(m_packageName))
                                        {
                                            throw new ArgumentException(Localizer.GetString("PackageName"));
                                        }

                                        LoadClient();
                                        if (ParserState.AddBlockedPackage == parserState)
                                        {
                                            LicensingEngine.AddBlockedPackage(m_serverName, m_packageName);
                                            WriteToConsole("AddBlockedPackage", m_serverName, m_packageName);
                                            argumentError = false;
                                        }
                                        else if (ParserState.RemoveBlockedPackage == parserState)
                                        {
                                            LicensingEngine.RemoveBlockedPackage(m_serverName, m_packageName);
                                            WriteToConsole("RemoveBlockedPackage", m_serverName, m_packageName);
                                            argumentError = false;
                                        }
                                        else
                                        {
                                            WriteToConsole("Error.BlockedPackageState");
                                        }
                                    }
                                    catch (ArgumentException e)
                                    {
                                        argumentException = e;
                                        WriteToConsole("Error.InvalidParameter", argumentException.Message);
                                        HandleException(argumentException);
                                    }
                                    catch (Exception e)
                                    {
                                        blockedException = e;
                                        if (ParserState.AddBlockedPackage == parserState)
                                        {
                                            WriteToConsole("Error.BlockedPackage", Localizer.GetString("Block"));
                                        }
                                        else if (ParserState.RemoveBlockedPackage == parserState)
                                        {
                                            WriteToConsole("Error.BlockedPackage", Localizer.GetString("Unblock"));
                                        }
                                        else
                                        {
                                            WriteToConsole("Error.BlockedPackageState");
                                        }
                                        HandleException(blockedException);
                                    }
                                }
                                finally
                                {
                                    // This runs after success and after either failure. It records
                                    // the command so a following argument with a leading comma is
                                    // routed back here in Package state, and it empties both
                                    // names.
                                    expectedCommaState = parserState; // store the last known place
                                    parserState = ParserState.None;
                                    m_serverName = string.Empty;
                                    m_packageName = string.Empty;
                                }
                                break;
                        }
                        break; // add/remove blocked package
                    case ParserState.ProductName:
					    parserState = ParserState.None;
					    m_productName = argument;
					    argumentError = false;
					    break;
		            case ParserState.ProductVersion:
					    parserState = ParserState.None;
					    m_productVersion = argument;
					    argumentError = false;
					    break;
                    // Reached when a value arrives with no pending command.
                    default:
					    // If a command starts with a comma but comma is not the parserstate
					    // log this without a flag.
					    WriteToConsole("Error.InvalidParameter", argument);
					    // else is another potential when there is a comma separated value
					    // and fails to parse.  In that case, no comma command line parsing
					    // continues to next argument.
                        break;
                }
            }
            while ( m_commaExists == true );	// accomodate comma in command line i.e. /list server1,server2,server3

        } // foreach a




        // Closes the entry still being built. Activation runs only if the last flag or value
        // parsed without error.
        if (m_activate || m_activateall)
        {
            AggregateActivationInformation();

            if (!argumentError)
            {
                // Avoid a cascade of errors...We know there was a problem with what the user entered
                if (HasValidActivationInformation())
                {
                    DoActivation();
                }
            }
        }

        // Create the logging file.  This was delayed based on the 
        // interaction of the other command line options (i.e. /activate)
        if (m_enableLogging)
        {
            LoadClient();
            LicensingEngine.EnableLogging(m_enableLoggingDuration);
        }

        //check error state
        if (argumentError)
        {
            CommandLineHelp.ShowHelp(command);
            return false;
        }
        else
        {
            return true;
        }
    }

    public bool IsSilent()
    {
        return m_silent;
    }

    private void WriteToConsole(string resourceString, params object[] objects)
    {
        // Silent suppresses all output sent through here.
        if (!m_silent)
        {
            // With no arguments the resource is printed as is; otherwise it is a format string.
            if (objects.Length > 0)
            {
                Console.WriteLine(Localizer.GetFormattedString(resourceString, objects));
            }
            else
            {
                Console.WriteLine(Localizer.GetString(resourceString));
            }
        }
    }

    private void HandleException(Exception exception)
    {
        Logger.LogException(exception.Message);
    }

    private void WriteActivationResultsToConsole(ActivationResult results)
    {
        var allResults = new List<PackageActivationResult>();

        foreach (var packageResult in results.PackageActivationResults)
        {
            allResults.Add(packageResult);
        }

        if (allResults.Count > 0)
        {
            string nameString = Localizer.GetString("ActivationResultsOutput.PackageName");
            string versionString = Localizer.GetString("ActivationResultsOutput.PackageVersion");
            string statusString = Localizer.GetString("ActivationResultsOutput.PackageStatus");

            int nameStringLength = nameString.Length;
            int versionStringLength = versionString.Length;
            int statusStringLength = statusString.Length;

            int maxSize = Math.Max(nameStringLength, versionStringLength);
            // Labels padded to the longest plus one. Lengths 4, 7 and 6 give a width of 8.
            maxSize = Math.Max(maxSize, statusStringLength) + 1;

            String format = "{0}{1}";
            
            foreach(var x in allResults)
            {
                PackageActivationRequest lInfo = x.PackageActivationRequest;

                string formattedString = string.Format(format, nameString.PadRight(maxSize), lInfo.PackageName);
                Console.WriteLine(formattedString);
                
                formattedString = string.Format(format, versionString.PadRight(maxSize), lInfo.PackageVersion);
                Console.WriteLine(formattedString);
                
                formattedString = string.Format(format, statusString.PadRight(maxSize), x.PackageActivationResultStatus.ToString());
                Console.WriteLine(formattedString);
            }

            // The overall status is added only when there is more than one package.
            if (allResults.Count > 1)
            {
                Console.WriteLine(Localizer.GetFormattedString("ActivationResultsOutput.OverallStatus", results.Status.ToString()));
            }
        }
        else
        {
            WriteToConsole("Activate.NoResults");
        }
    }

    private List<PackageActivationRequest> GetPackageActivationRequestsFromLicenseInfos(
        IEnumerable<LicenseInfo> licenseInfos)
    {
        var activationRequests = new List<PackageActivationRequest>();
        foreach (var licenseInfo in licenseInfos)
        {
            var request = licenseInfo.CreatePackageActivationRequest();
            // Every request gets the same serial, which may be empty.
            request.SerialNumber = m_activationSerialNumber;
            activationRequests.Add(request);
        }
        return activationRequests;
    }

    /// <summary>
    /// The client is created once. Its culture comes from m_locale as it stands at the first call.
    /// </summary>
    private void LoadClient()
    {
        if (null == m_client)
        {
            CultureInfo cultureFromLocale = GetCultureFromLocale();
            m_client = Client.CreateClient(cultureFromLocale);
        }
    }

    private CultureInfo GetCultureFromLocale()
    {
        CultureInfo locale = null;
        if (m_locale != string.Empty)
        {
            int i;
			// A numeric locale is read as a culture id, for example "1033"; anything else is a
			// culture name.
			if( int.TryParse( m_locale, NumberStyles.Integer, CultureInfo.InvariantCulture, out i ) )
            {
                locale = new CultureInfo(i);
            }
            else
            {
                locale = new CultureInfo(m_locale);
            }
        }

        // TryParse (and the parsing code) doesn't detect invalid culture id's it just sets them
        // to neutral.  We don't want a netural culture, so we'll just turn it off.
        if (locale == null || locale.IsNeutralCulture)
        {
            locale = Thread.CurrentThread.CurrentCulture;
        }

        return locale;
    }

    private UserInfo CreateInternalUserInfo()
    {
        var machine = Environment.MachineName;
        var user = Environment.UserName;
        var domain = Environment.UserDomainName;
        var organization = Localizer.GetString("InternalUser.Organization");

        var userInfo = new UserInfo(machine, user, domain, organization, null, null);
        return userInfo;
    }

    private List<PackageActivationRequest> GetPackageActivationRequestsForAllLocalLicenses()
    {
        return GetPackageActivationRequestsFromLicenseInfos(
            LicensingEngine.GetLicenseInfosFromAllActivatableLicenses(false));
    }

    private Version GetFamilyVersion(string familyName)
    {
        // If caller didn't specify a version, we'll try to get the version from the name
        string version = familyName.Substring(familyName.LastIndexOf("_") + 1);

        // Making sure we get 6 characters, which should be YYMMDD and not contain any dots (which
        // we use to delimit a component version)
        if (version.Length == 6 && !version.Contains("."))
        {
            // Get version from string
            var familyVersion = new Version(version);
            // If version is all 0s we don't want to browse for it because it won't work
            // Checkout happens right after this and will not succeed if the version is randomly 000000. 
            if (0 == familyVersion.Major && 0 == familyVersion.Minor && 0 == familyVersion.Tiny)
            {
                throw new ArgumentException();
            }
            return familyVersion;
        }
        // Anything not exactly six characters without a dot is rejected, with no message.
        throw new ArgumentException();
    }

    private CheckoutRequest CreateCheckoutRequest(ActivationInfo activationInfo)
    {
        RequestType requestType;
        // Family entries may have an empty version; it is derived from the name below.
        var activationVersion = new Version(activationInfo.m_activationVersion);
        switch(activationInfo.m_activationType)
        {
            case ActivationType.Package:
                requestType = RequestType.Package;
                break;

            case ActivationType.Family:
                requestType = RequestType.Family;
                // Takes a family name like "OptimViewFamily_080000" and gets the encoded YYMMDD
                if (string.IsNullOrEmpty(activationInfo.m_activationVersion))
                {
                    activationVersion = GetFamilyVersion(activationInfo.m_activationName);
                }
                break;

            case ActivationType.Component:
                requestType = RequestType.BaseComponent;
                break;

            default:
                // Reached for ActivationType.None.
                throw new ArgumentException();
        }

        if (!string.IsNullOrEmpty(activationInfo.m_activationSerialNumber))
        {
            // user wants to activate using a serial number
        var serialNumberInfo = new SerialNumberInfo(activationInfo.m_activationName,
                                                    activationVersion,
                                                    activationInfo.m_activationSerialNumber);
            // m_client must already exist; DoActivation calls LoadClient first. The serial is
            // registered before the request is built.
            m_client.SetSerialNumber(serialNumberInfo);
        }

        var request = new CheckoutRequest(activationInfo.m_activationName, activationVersion, requestType);
        return request;
    }

    private void ActivateAll()
    {
        ActivationResult activationResults = null;
        WizardResponse wizardResponse = null;
        Exception exceptionInfo = null;

        try
        {
            if (m_silent)
            {
                var userAccountService = UserAccountServiceProvider.CreateUserAccountService();
                if (!userAccountService.UserLoggedIn)
                {
                    WriteToConsole("Error.NotLoggedIn");
                    // Thrown so the shared catch below logs it.
                    throw new InvalidOperationException();
                }

                var activationRequests = GetPackageActivationRequestsForAllLocalLicenses();
                var activationRequest =
                    new ActivationRequest(userAccountService.CurrentUserInfo, activationRequests, false);
                activationResults =
                    LicensingEngine.Activate(activationRequest, s_sourceOfActivation, TypeOfActivation.ActivateAll, false);
            }
            else
            {
                // Create and then start the dialog.
                Version fullVersion = new Version();
                var wizardInfo = new CustomWizardInfo(
                        WizardMode.ActivateReleaseAlways,
                        null,
                        fullVersion,
                        DemoStartMode.ActivateProducts);

                wizardResponse = null;
                // The wizard gets an empty request list and picks the products itself.
                m_client.StartLicensingWizard(new List<CheckoutRequest>(), wizardInfo, GetCultureFromLocale(), out wizardResponse);
            }
        }
        catch (Exception e)
        {
            // Every failure is logged and swallowed, so Parse's result is unaffected.
            exceptionInfo = e;
            // log to the file
            if (!m_silent)
            {
                WriteToConsole("Error.ActivateAll");
            }
            Logger.LogException(exceptionInfo.Message);
        }
    }

    // if added to the array, then make sure to add it to the parsing state
    private void ResetActivationInformation()
    {
        // Cleared so the next set of activation flags starts empty.
        m_activationName = string.Empty;
        m_activationVersion = string.Empty;
        m_activationSerialNumber = string.Empty;
        m_activationType = ActivationType.None;
    }

    /// <summary>
    /// Only a complete entry is stored and the fields reset. An incomplete one keeps accumulating
    /// until the next repeated flag or the end of parsing.
    /// </summary>
    private void AggregateActivationInformation()
    {
        // we just aggregated the information and we already have some allocated
        // commandline only supports one license, but API allows multiple
        if (false == IsInvalidActivationState(m_activationName,
                                              m_activationType,
                                              m_activationVersion,
                                              m_activationSerialNumber))
        {
            var actInfo = new ActivationInfo();
            actInfo.m_activationName = m_activationName;
            actInfo.m_activationVersion = m_activationVersion;
            // ResetActivationInformation empties m_activationSerialNumber after each entry.
            // Internal silent activation therefore substitutes the fixed serial here instead of
            // relying on the value set while parsing.
            actInfo.m_activationSerialNumber = m_internalSilentActivate ? s_internalActivationSerialNumber : m_activationSerialNumber;
            actInfo.m_activationType = m_activationType;
            m_activationInfos.Add(actInfo);
            ResetActivationInformation();
        }
    }

    private bool HasValidActivationInformation()
    {
        // Activate-all reads m_activationSerialNumber directly, not the stored entries.
        if (m_activateall && m_silent && string.IsNullOrEmpty(m_activationSerialNumber))
        {
            CommandLineHelp.ShowHelp(CommandLineOptions.s_activateAllFlag);
            return false;
        }

        // The activate flag needs at least one complete entry.
        if (m_activate && m_activationInfos.Count == 0)
        {
            CommandLineHelp.ShowHelp(m_internalSilentActivate ? CommandLineOptions.s_internalSilentActivateFlag : CommandLineOptions.s_activateFlag);
            return false;
        }

        foreach (var activationInfo in m_activationInfos)
        {
            if(IsInvalidActivationState(activationInfo.m_activationName, activationInfo.m_activationType,
                activationInfo.m_activationVersion, activationInfo.m_activationSerialNumber))
            {
                CommandLineHelp.ShowHelp(m_internalSilentActivate ? CommandLineOptions.s_internalSilentActivateFlag : CommandLineOptions.s_activateFlag);
                return false;
            }
        }

        return true;
    }

    private void DoActivation()
    {
        LoadClient();
        // Serial numbers are updated only after the client exists.
        Client.UpdateSerialNumbers();

        // Activate-all takes precedence when both activate flags were given.
        if (m_activateall)
        {
            ActivateAll();
        }
        else
        {
            Activate();
        }
    }

    private bool IsInvalidActivationState(string activationName, ActivationType activationType, 
        string activationVersion, string activationSerialNumber)
    {
        bool invalidName = string.IsNullOrEmpty(activationName);
        bool invalidType = activationType == ActivationType.None;
        // Family may omit the version, since it can come from the name. Package and Component need
        // one.
        bool versionNullOrEmpty = (activationType == ActivationType.Package || activationType == ActivationType.Component) && string.IsNullOrEmpty(activationVersion);
        // Silent mode has no wizard to ask for a serial, so one is required.
        bool silentActivationSansSerial = m_silent && string.IsNullOrEmpty(activationSerialNumber);
        return invalidName || invalidType || versionNullOrEmpty || silentActivationSansSerial;
    }

    private bool IsActivationFlagSet(string flag)
    {
        if (flag.Equals(CommandLineOptions.s_typeFlag))
        {
            return m_activationType != ActivationType.None;
        }
        if (flag.Equals(CommandLineOptions.s_nameFlag))
        {
            return !string.IsNullOrEmpty(m_activationName);
        }
        if (flag.Equals(CommandLineOptions.s_versionFlag))
        {
            return !string.IsNullOrEmpty(m_activationVersion);
        }
        if (flag.Equals(CommandLineOptions.s_serialNumberFlag))
        {
            return !string.IsNullOrEmpty(m_activationSerialNumber);
        }
        // Any other flag never triggers aggregation.
        return false;
    }
}
