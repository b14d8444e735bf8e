/*
 * Defines the fixed names of integration variables and helpers that work on the %name% tag syntax
 * used to refer to them. IsPredefinedVariableName finds the string constants by reflection, and
 * GetVariableWithTags uses it to decide whether to wrap a name in percent signs.
 * CorrectLegacyNames rewrites older <name> and %name% references to current names through a lookup
 * table. IsInternalVariable and GetReferencingVariables read names back out of text. All members
 * are static, and the only shared state is the two readonly tables.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Seagull.Integrations
{
	/// <summary>
	/// Every public string field here counts as a predefined name, because IsPredefinedVariableName
	/// scans the fields by reflection; adding a string constant registers it with no other change.
	/// </summary>
	public class VariableNames
	{
		#region Predefined variables

		/// <summary>
		/// The constant's identifier differs from its value; callers and the legacy table work with
		/// the value "InitialEventData".
		/// </summary>
		public const string OriginalEventData = "InitialEventData";
		public const string EventData = "EventData";
		public const string EventTime = "EventTime";
		public const string EventDate = "EventDate";
		public const string IntegrationFileName = "IntegrationFileName";
		public const string IntegrationFilePath = "IntegrationFilePath";
		public const string IntegrationFileFolder = "IntegrationFileFolder";
		public const string IntegrationFileNameWithoutExtension = "IntegrationFileNameWithoutExtension";
		public const string IntegrationName = "IntegrationName";
		public const string IntegrationDescription = "IntegrationDescription";
		public const string ConfigurationName = "ConfigurationName";
		public const string LastErrorMessage = "LastErrorMessage";
		public const string LastErrorIdentifier = "LastErrorIdentifier";

		/// <summary>
		/// Several constants below share the value "Response", and others share "EventData" or
		/// "FilePath". They are aliases of one variable name, not separate variables.
		/// </summary>
		public const string BTXMLCommandResponse = "Response";
		public const string CurrentTime = "CurrentTime";
		public const string CurrentTimeHour = "CurrentTimeHour";
		public const string CurrentTimeMinute = "CurrentTimeMinute";
		public const string CurrentTimeSeconds = "CurrentTimeSeconds";
		public const string CurrentDate = "CurrentDate";
		public const string CurrentDateMonth = "CurrentDateMonth";
		public const string CurrentDateDay = "CurrentDateDay";
		public const string CurrentDateYear = "CurrentDateYear";
		public const string DefaultPrinterName = "DefaultPrinterName";
		public const string ComputerName = "ComputerName";
		public const string UserName = "UserName";
		public const string ApplicationName = "ApplicationName";
		public const string SocketClientIPAddress = "SocketClientIPAddress";
		public const string SocketPort = "SocketPort";
		public const string DetectedFileName = "DetectedFileName";
		public const string DetectedFileNameWithoutExtension = "DetectedFileNameWithoutExtension";
		public const string DetectedFilePath = "DetectedFilePath";
		public const string DetectedFileFolder = "DetectedFileFolder";
		public const string FileName = "FileName";
		public const string FileNameWithoutExtension = "FileNameWithoutExtension";
		public const string FilePath = "FilePath";
		public const string FileFolder = "FileFolder";
		public const string FileStorageSite = "FileStorageSite";
		public const string SerialPortName = "SerialPortName";
		public const string EmailBody = "EmailBody";
		public const string EmailSubject = "EmailSubject";
		public const string EmailFrom = "EmailFrom";
		public const string EmailTo = "EmailTo";
		public const string EmailCC = "EmailCC";
		public const string EmailBCC = "EmailBCC";
		public const string EmailSender = "EmailSender";
		public const string EmailContentDescription = "EmailContentDescription";
		public const string EmailContentLocation = "EmailContentLocation";
		public const string EmailContentType = "EmailContentType";
		public const string EmailImportance = "EmailImportance";
		public const string EmailDateReceived = "EmailDateReceived";
		public const string EmailDateSent = "EmailDateSent";
		public const string EmailMimeVersion = "EmailMimeVersion";
		public const string EmailReplyTo = "EmailReplyTo";
		public const string CurrentEmailAttachmentName = "CurrentEmailAttachmentName";
		public const string EventResponse = "Response";
		public const string UserAgent = "UserAgent";
		public const string UserHostAddress = "UserHostAddress";
		public const string UserHostName = "UserHostName";
		public const string BodyContentType = "BodyContentType";
		public const string HttpMethod = "HttpMethod";
		public const string Url = "Url";
		public const string UrlHost = "UrlHost";
		public const string UrlAbsolutePath = "UrlAbsolutePath";
		public const string UrlAbsoluteUri = "UrlAbsoluteUri";
		public const string UrlPort = "UrlPort";
		public const string UrlPathAndQuery = "UrlPathAndQuery";
		public const string ClientAddress = "ClientAddress";
		public const string ClientPort = "ClientPort";
		public const string HttpUserName = "HttpUserName";
		public const string DatabaseConnectionString = "DatabaseConnectionString";
		public const string SerialPortContents = "EventData";
		public const string SerialPortContentsBytes = "SerialPortContentsBytes";
		public const string SocketContents = "EventData";
		public const string SocketContentsBytes = "SocketContentsBytes";
		public const string TransformOutput = "EventData";
		public const string WaitFileName = "FileName";
		public const string FileContents = "EventData";
		public const string FileContentsBytes = "FileContentsBytes";
		public const string ShellCommandOutput = "ShellCommandOutput";
		public const string ShellCommandErrors = "ShellCommandErrors";
		public const string ShellCommandExceptions = "ShellCommandExceptions";
		public const string CommandResponse = "Response";
		public const string CommandBTXML = "CommandLineBTXMLScript";
		public const string CommandLine = "CommandLine";
		public const string PrintResponse = "Response";
		public const string PrintBTXML = "PrintBTXMLScript";
		public const string BatchResponse = "Response";
		public const string PrintJobStatus = "PrintJobStatus";
		public const string PrintJobMessages = "PrintJobMessages";
		public const string SavedFilePath = "FilePath";
		public const string HTTPRequestRawResponse = "RawResponse";
		public const string HTTPRequestResponse = "Response";
		public const string StatusCode = "StatusCode";
		public const string DeployedIntegrationFile = "DeployedIntegrationFile";
		public const string DeploymentTimeStamp = "DeploymentTimeStamp";
		public const string RecordSetRecordCount = "RecordCount";
		public const string CurrentRecordSet = "CurrentRecord";
		/// <summary>
		/// These internal names already include their % delimiters and match the __internal...__
		/// pattern that IsInternalVariable checks.
		/// </summary>
		public const string InternalSaveTriggerEventFileInfo = "%__internal_save_trigger_event_file_info__%";
		public const string InternalActionSummaryVariable = "%__internal_ActionSummaryVariable_{271E0413-7AD2-4B56-BB47-701D8702C5E8}__%";
		public const string Internal_RuntimeOnly_UseDefaultInputVariable = "%__internal_RuntimeOnly_UseDefaultInputVariable_{A17CB4B3-E71D-44D4-B1AD-CE1DD0E9CEC1}__%";

		#endregion Predefined variables
		#region method
		/// <summary>
		/// Compares case-insensitively against every public string field's value, so "eventdata"
		/// matches EventData. The Dictionary and string[] fields are skipped by the type check.
		/// Null input matches nothing and returns false.
		/// </summary>
		public static bool IsPredefinedVariableName( string variableName )
		{
			foreach( FieldInfo fi in typeof( VariableNames ).GetFields() )
			{
				if( fi.FieldType == typeof( string ) )
				{
					// GetValue(null) works because constants are static fields and need no
					// instance.
					if( string.Equals( variableName, fi.GetValue( null ) as string, StringComparison.OrdinalIgnoreCase ) )
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Always wraps when checkPredefinedName is false. Otherwise only known names are wrapped:
		/// "EventData" becomes "%EventData%", while "MyVar" is returned unchanged.
		/// </summary>
		public static string GetVariableWithTags( string name, bool checkPredefinedName = true )
		{
			if( !checkPredefinedName
				|| IsPredefinedVariableName( name ) )
				return string.Format( "%{0}%", name );

			return name;
		}
		#endregion method

		#region LegacyCompatible

		/// <summary>
		/// Maps old display names to current variable names. The default comparer makes lookups
		/// case-sensitive, so "trigger contents" is not converted.
		/// </summary>
		public static readonly Dictionary<string, string> _LegacyCompatibleToNewNamesTable = new Dictionary<string, string>
		{
			{"Trigger File Name","FilePath"}, 
			{"Trigger Base File Name","FileNameWithoutExtension"},
			{"Trigger File Path","FileFolder"}, 
			{"Trigger Contents","EventData"}, 
			{"Original Trigger Contents","InitialEventData"},
			{"BTXML Command Response","Response"}, 
			{"E-mail Subject", "EmailSubject"}
		};

		/// <summary>
		/// Runs two passes with one evaluator. "&lt;Trigger Contents&gt;" becomes "%EventData%" in
		/// the first pass. In the second pass that result's inner name is not a table key, so it is
		/// left as is, while "%Trigger File Name%" becomes "%FilePath%". Unknown tokens keep their
		/// original text, including brackets or percent signs.
		/// </summary>
		public static string CorrectLegacyNames( string text )
		{
			if( string.IsNullOrEmpty( text ) )
				return text;

			MatchEvaluator evaluator = delegate( Match match ) //always use current name
				{
					// Group 2 is the text between the delimiters in both patterns, so one
					// evaluator serves both regexes.
					if( !_LegacyCompatibleToNewNamesTable.ContainsKey( match.Groups[2].Value ) )
						return match.Value;

					return string.Format( "%{0}%", _LegacyCompatibleToNewNamesTable[match.Groups[2].Value] );
				};

			// The character class excludes '<', '>' and '^', so bracketed text cannot span nested
			// or adjacent brackets.
			Regex outRegExp = new Regex( "(<)([^<^>]+)(>)" );
			string resultString = outRegExp.Replace( text, evaluator );

			// The lazy quantifier pairs percent signs left to right, so "%a%%b%" yields the tokens
			// "a" and "b".
			Regex inRegExp = new Regex( "(%)(.*?)(%)" );
			resultString = inRegExp.Replace( resultString, evaluator );

			return resultString;
		}

		#endregion LegacyCompatible

		/// <summary>
		/// Holds only InitialEventData; as a public readonly array its contents are visible to
		/// other code.
		/// </summary>
		public static readonly string[] OneLevelOnlyVariableNames = new string[] { OriginalEventData };

		/// <summary>
		/// Strips surrounding whitespace and then percent signs before testing, so both
		/// "%__internal_x__%" and "__internal_x__" return true. Null or blank input returns false.
		/// </summary>
		public static bool IsInternalVariable( string variableName )
		{
			if( string.IsNullOrWhiteSpace( variableName ) )
				return false;

			string tempName = variableName.Trim().Trim( '%' );
			return tempName.StartsWith( "__internal" ) && tempName.EndsWith( "__" );
		}
		/// <summary>
		/// Collects each distinct name found between percent-sign pairs. For example, "%A% and
		/// %B%%A%" gives {A, B}. Names that are empty or whitespace, such as the "%%" pair, are
		/// skipped. The set uses the default case-sensitive comparer, so "a" and "A" are kept
		/// separately.
		/// </summary>
		public static HashSet<string> GetReferencingVariables( string text )
		{
			var result = new HashSet<string>();

			if( string.IsNullOrWhiteSpace( text ) )
				return result;

			var regex = new Regex( "%(.*?)%" );

			foreach( Match match in regex.Matches( text ) )
			{
				string varName = match.Groups[1].Value;
				if( !string.IsNullOrWhiteSpace( varName ) )
				{
					result.Add( varName );
				}
			}

			return result;
		}
	}
}
