/*
 * Checks from an elevated console whether the local account ExactiveUser and the account of the
 * Exactive Windows service are set up as expected, and reports the result as text and as the
 * process exit code. It looks up the service and the user through InfoAboutServiceAndUser.Get and
 * classifies the service's account with Account.AnalyzeUserAccount. It then grades the user's
 * flags, Administrators membership and the LSA rights returned by AccountRight.GetPrivileges. Once
 * the grade reaches 3 for a disabled account, no later check lowers it. The advice printed at the
 * end depends on how the service account was classified.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Principal;
using System.Threading;
using Shared;

namespace CheckExactiveAccount
{
	internal class Program
	{
		/// <summary>
		/// Printed when the service runs as ExactiveUser itself and a problem was found; like
		/// SwappedUser it starts with a newline to set it off from earlier output.
		/// </summary>
		private static readonly string ReinstallHelps = Environment.NewLine +
			"A reinstallation of Exactive Series software or applying the tool" + Environment.NewLine +
			"SwitchUserAccount with the current user account may solve this," + Environment.NewLine +
			"but local IT restrictions also may contradict this.";
		private static readonly string SwappedUser = Environment.NewLine +
			"The Exactive Series software Windows service is running under a different" + Environment.NewLine +
			"user account than \"ExactiveUser\". This is considered standard since Exactive Series software version 2.10.";
		/// <summary>
		/// Has no leading newline and is printed after either the missing-user message or
		/// SwappedUser, only when the service account is classified as FreeUser.
		/// </summary>
		private static readonly string ForeignUser = "The security of the account running the Windows service of Exactive" + Environment.NewLine +
			"Series software has not been probed and is under control of local IT.";

		//
		// Output: DOS batch ERRORLEVEL values:
		//	0: Account for ExactiveUser is installed as expected.
		//	1: Account for ExactiveUser does not exist.
		//	2: Account for ExactiveUser exists but is modified.
		//	3: Account for ExactiveUser exists but is disabled.
		//	10: Not run as administrator, or arguments were given.
		//
		private static void Main(string[] args)
		{
			// LCID 1033 (en-US) fixes the thread culture and UI culture, so formatting does not
			// follow the machine's regional settings.
			CultureInfo ci = new CultureInfo(1033);
			Thread.CurrentThread.CurrentCulture = ci;
			Thread.CurrentThread.CurrentUICulture = ci;

			int result = 0;
			// Elevation is checked before the arguments, so a non-admin call with arguments gets
			// only the elevation message; Environment.Exit ends the process at once with 10 in
			// both cases.
			if (!Account.IsElevated())
			{
				Console.Error.WriteLine("Please, run this program as administrator.");
				Environment.Exit(10);
			}
			if (args.Length != 0)
			{
				Console.Error.WriteLine("No arguments to this program are processed, please remove them from command line.");
				Console.Error.WriteLine("As return value, 0 will indicate a proper installation of ExactiveUser,");
				Console.Error.WriteLine("1 indicates a missing ExactiveUser, 2 indicates a modification, 3 a disabled account.");
				Environment.Exit(10);
			}


			UserInfo exactiveUser;
			ServiceInfo exactiveService;
			// Stays Unuseable when no service is found, which suppresses every
			// account-type-specific hint further down.
			var type = AccountType.Unuseable;
			InfoAboutServiceAndUser.Get(Account.ExactiveUserName, Account.ExactiveServiceName, out exactiveUser, out exactiveService);
			// A service with no account name, or one made only of blanks, is reported as absent;
			// the null-coalescing keeps Trim from running on a null Account.
			if (exactiveService == null || String.IsNullOrEmpty((exactiveService.Account ?? "").Trim()))
			{
				Console.WriteLine("No Windows service belonging to \"Exactive Series software\" is installed on this computer.");
			}
			else
			{
				string samName; SecurityIdentifier sid;
				var account = exactiveService.Account;
				// When the account can't be analyzed, the raw service account string is printed in
				// place of a resolved SAM name; type keeps whatever AnalyzeUserAccount set.
				var analyzable = Account.AnalyzeUserAccount(account, out samName, out sid, out type);
				if (!analyzable)
				{ samName = account; }
				Console.WriteLine("The service \"{0}\" is running with under the user account \"{1}\".", exactiveService.DisplayName, samName);
				Console.WriteLine();
			}
			// Exit code 1 ends the run here, so the flag and rights checks below never see a
			// missing user.
			if (exactiveUser == null || !exactiveUser.Flags.HasValue)
			{
				Console.WriteLine("This system does not have a user account named \"{0}\".", Account.ExactiveUserName);
				if (type == AccountType.FreeUser)
					Console.WriteLine(ForeignUser);
				Environment.Exit(1);
			}
			var userFlags = exactiveUser.Flags.Value;
			// All three bits must be set. For example, flags 0x10201 pass, while 0x0201 (no
			// non-expiring password) gives a 2.
			var requiredFlags = UserFlags.UF_SCRIPT | UserFlags.UF_NORMAL_ACCOUNT | UserFlags.UF_DONT_EXPIRE_PASSWD;
			if ((userFlags & requiredFlags) != requiredFlags)
				result = 2;
			var modifiedFlags = UserFlags.UF_ACCOUNTDISABLE | UserFlags.UF_LOCKOUT | UserFlags.UF_SMARTCARD_REQUIRED |
				UserFlags.UF_USE_DES_KEY_ONLY | UserFlags.UF_DONT_REQUIRE_PREAUTH | UserFlags.UF_PASSWORD_EXPIRED | UserFlags.UF_NO_AUTH_DATA_REQUIRED;
			// Disabled is tested first and wins with 3; only for an enabled account can the other
			// listed flags, such as lockout or an expired password, give a 2.
			if ((userFlags & UserFlags.UF_ACCOUNTDISABLE) != 0)
			{
				Console.WriteLine("The user account \"{0}\" is disabled.", Account.ExactiveUserName);
				result = 3;
			}
			else if ((userFlags & modifiedFlags) != 0)
			{	result = 2; }
			// The modification message is printed only for exactly 2, so a disabled account shows
			// just its disabled message here.
			if (result == 2)
			{ Console.WriteLine("The user account \"{0}\" has been modified in a way that may disable normal operation.", Account.ExactiveUserName); }
			// From here on Math.Max keeps a result of 3 from being lowered to 2.
			if (!exactiveUser.InAdminsGroup)
			{
				Console.WriteLine("The user account \"{0}\" is not in the local Administrators group.", Account.ExactiveUserName);
				result = Math.Max(result, 2);
			}
			// Case-insensitive set of the rights LSA reports for the user's SID; an empty set,
			// which is also what GetPrivileges returns on failure, fails the logon-as-service
			// test.
			var rights = new HashSet<string>(AccountRight.GetPrivileges(exactiveUser.Sid), StringComparer.InvariantCultureIgnoreCase);
			if (!rights.Contains("SeServiceLogonRight") || rights.Contains("SeDenyServiceLogonRight"))
			{
				Console.WriteLine("The user account \"{0}\" has been modified in a way that it does not allow a logon as a service.", Account.ExactiveUserName);
				result = Math.Max(result, 2);
			}
			else
			{
				// The expected set is logon as a service plus every deny-logon right, and removing
				// each held right leaves only the missing ones. For example, holding just
				// SeServiceLogonRight and SeDenyInteractiveLogonRight leaves three entries, so
				// result becomes at least 2.
				var expRights = new HashSet<string>(new List<string>()
				                                    {
					                                    "SeServiceLogonRight",
					                                    "SeDenyInteractiveLogonRight",
					                                    "SeDenyNetworkLogonRight",
					                                    "SeDenyBatchLogonRight",
					                                    "SeDenyRemoteInteractiveLogonRight"
				                                    }, StringComparer.InvariantCultureIgnoreCase);
				foreach (string s in rights)
					expRights.Remove(s);
				if (expRights.Count > 0)
				{
					Console.WriteLine("The user account \"{0}\" has been modified in a way access that offers the opportunity of logins not only by a Windows service.", Account.ExactiveUserName);
					result = Math.Max(result, 2);
				}
			}
			// result can only be 0, 2 or 3 here, so below 2 means nothing was found; otherwise the
			// hint depends on the service account's type.
			if (result < 2)
			{ Console.WriteLine("The user account \"{0}\" is installed as expected.", Account.ExactiveUserName); }
			else if (type == AccountType.ExactiveUser)
			{
				Console.WriteLine(ReinstallHelps);
			}
			else if (type != AccountType.Unuseable)
			{
				// LocalSystem, LocalService, NetworkService and FreeUser all get SwappedUser; only
				// FreeUser also gets ForeignUser.
				Console.WriteLine(SwappedUser);
				if (type == AccountType.FreeUser)
					Console.WriteLine(ForeignUser);
			}
			// The graded result becomes the exit code, so batch scripts can branch on ERRORLEVEL.
			Environment.Exit(result);
		}
	}
}
