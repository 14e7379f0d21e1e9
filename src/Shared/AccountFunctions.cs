using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Shared
{
	/// <summary>
	/// Supports the linkage with local machine accounts and handles about Windows domains and account identification.
	/// </summary>
	internal static class Account
	{
		/// <summary>
		/// A null server name targets the local machine. Status 0 is success, 2221 becomes
		/// NoMatchingPrincipalException, and any other status is passed as the error code of
		/// PrincipalOperationException.
		/// </summary>
		internal static void DeleteLocalUser(string userName)
		{
			var err = NetUserDel(null, userName);
			if (err == 0)
				return;
			if (err == 2221)
				throw new NoMatchingPrincipalException($"User \"{userName}\" not found.");
			throw new PrincipalOperationException($"Cannot delete user account \"{userName}\".", (int)err);
		}

		internal static bool GetLocalUserFlags(string userName, out UserFlags flags)
		{
			// Reads the level-1 user record; on a nonzero status, flags is set to 0 and false is
			// returned.
			if (NetUserGetInfo(null, userName, 1, out IntPtr buff) != 0)
			{
				flags = 0;
				return false;
			}
			// The copy covers five pointers and three 32-bit fields, which reaches past the flags
			// field, and the native buffer is freed right after copying.
			byte[] buffer = new byte[IntPtr.Size * 5 + 3 * sizeof(uint)];
			Marshal.Copy(buff, buffer, 0, buffer.Length);
			NetApiBufferFree(buff);
			// Flags sit after four pointers and two 32-bit fields: offset 4*8+2*4 = 40 in a 64-bit
			// process and 4*4+2*4 = 24 in a 32-bit one.
			flags = (UserFlags)BitConverter.ToInt32(buffer, IntPtr.Size * 4 + 2 * sizeof(uint));
			return true;
		}

		internal static bool SetLocalUserFlags(string userName, UserFlags flags)
		{
			// Level 1008 carries only the flags value, so the int's four bytes are the whole
			// buffer; any nonzero status gives false with no further detail.
			byte[] data = BitConverter.GetBytes((int)flags);
			if (NetUserSetInfo(null, userName, 1008, data, IntPtr.Zero) == 0)
				return true;
			return false;
		}

		internal static bool IsElevated()
		{
			// Tests the current process token for the Administrators role, which a UAC-filtered
			// token of an admin does not pass.
			var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
			if (principal.IsInRole(WindowsBuiltInRole.Administrator))
				return true;
			return false;
		}

		/// <summary>
		/// Convert a string SID to an account name, optionally without the domain name.
		/// </summary>
		/// <param name="sidString">SID to translate (S-1 for local accounts, S-1-5-80 for services as well).</param>
		/// <param name="samName">Account name without domain name.</param>
		/// <param name="sid">SID as such.</param>
		/// <param name="removeDomain">Remove domain if it belongs to this host or is a Windows builtin.</param>
		internal static bool TranslateFromSid(string sidString, ref string samName, out SecurityIdentifier sid, bool removeDomain)
		{ try { sid = new SecurityIdentifier(sidString); } catch { sid = null; return false; }
			// samName changes only on success, so on failure callers keep their earlier value. A
			// malformed SID string returns false with sid null; a failed lookup returns false with
			// sid set.
			try
			{
				var accountName = ((NTAccount)sid.Translate(typeof(NTAccount))).Value;
				// Only the first backslash separates domain from name, so "NT AUTHORITY\SYSTEM"
				// becomes "SYSTEM".
				if (removeDomain && accountName.Contains('\\'))
					accountName = accountName.Substring(accountName.IndexOf('\\') + 1);
				samName = accountName;
				return true;
			}
			catch
			{
				return false;
			}
		}

		internal const string ExactiveUserName = "ExactiveUser";
		internal const string ExactiveServiceName = "Exactive";
		/// <summary>
		/// Filled once by the static constructor; each field stays null when its lookup failed, and
		/// a null never matches in the Equals calls that use it.
		/// </summary>
		private static readonly string LocalizedBuiltinName;
		private static readonly string LocalizedNtAuthorityName;
		private static readonly string LocalizedLocalSystemName;
		private static readonly string LocalizedLocalServiceName;
		private static readonly string LocalizedNetworkServiceName;

		/// <summary>
		/// Analyze the account.
		/// </summary>
		/// <param name="accountName">User account name or SID</param>
		/// <returns>DomainType, void user name and domain name.</returns>
		internal static DomainType DetermineDomain(string accountName, out string domainName, out string userName)
		{
			// Only zero or one backslash is accepted, so "a\b\c" is Unuseable.
			var domainAndUser = accountName.Split(new char[] { '\\' });
			if (domainAndUser.Length > 2)
			{ domainName = null; userName = null; return DomainType.Unuseable; }
			else if (domainAndUser.Length == 1)
			{ domainName = null; userName = accountName; return DomainType.None; }
			else
			{
				domainName = domainAndUser[0].Trim(); userName = domainAndUser[1].Trim();
				// Surrounding blanks make the name Unuseable instead of being ignored: "
				// PC\ExactiveUser" trims to "PC", which differs from the untrimmed part. An empty
				// domain, as in "\ExactiveUser", is Unuseable too.
				if (domainName == "" || domainName != domainAndUser[0] || userName != domainAndUser[1])
					return DomainType.Unuseable;
				if (domainName.Equals(".", StringComparison.Ordinal))
					return DomainType.Dot;
				// The machine name and the localized forms match case-insensitively, but the
				// English "NT AUTHORITY" and "BUILTIN" must match exactly.
				if (domainName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
					return DomainType.LocalMachine;
				if (domainName.Equals("NT AUTHORITY", StringComparison.Ordinal) ||
					domainName.Equals(LocalizedNtAuthorityName, StringComparison.OrdinalIgnoreCase))
					return DomainType.NtAuthority;
				if (domainName.Equals("BUILTIN", StringComparison.Ordinal) ||
					domainName.Equals(LocalizedBuiltinName, StringComparison.OrdinalIgnoreCase))
					return DomainType.Builtin;
				// Any other nonempty domain is Foreign.
				return DomainType.Foreign;
			}
		}

		/// <summary>
		/// Check an account name and return its type.
		/// </summary>
		/// <param name="accountName">User account name or SID.</param>
		/// <returns>Account type.</returns>
		internal static AccountType DetermineType(string accountName)
		{
			// Null is Unuseable here. A Builtin or Foreign domain can only lead to FreeUser,
			// because the checks below accept just local, dotted, unqualified or NT AUTHORITY
			// forms.
			if (accountName == null)
				return AccountType.Unuseable;
			var type = DetermineDomain(accountName, out var domainName, out var userName);
			if (type == DomainType.Unuseable)
				return AccountType.Unuseable;
			// ExactiveUser counts only in local form: ".\ExactiveUser", "PC\exactiveuser" on
			// machine PC, or plain "ExactiveUser". "NT AUTHORITY\ExactiveUser" falls through to
			// FreeUser.
			if ((type == DomainType.LocalMachine || type == DomainType.Dot || type == DomainType.None) &&
				ExactiveUserName.Equals(userName, StringComparison.InvariantCultureIgnoreCase))
				return AccountType.ExactiveUser;
			// Each service account is recognized by its English spelling with and without a space
			// and by the localized name from the static constructor, so "NT AUTHORITY\SYSTEM"
			// gives LocalSystem.
			if ((type == DomainType.Dot || type == DomainType.None || type == DomainType.LocalMachine ||
					type == DomainType.NtAuthority) &&
				(userName.Equals("LocalSystem", StringComparison.InvariantCultureIgnoreCase) ||
				 userName.Equals("Local System", StringComparison.InvariantCultureIgnoreCase) ||
				 userName.Equals("System", StringComparison.InvariantCultureIgnoreCase) ||
				 userName.Equals(LocalizedLocalSystemName, StringComparison.InvariantCultureIgnoreCase)))
				return AccountType.LocalSystem;
			if ((type == DomainType.Dot || type == DomainType.None || type == DomainType.LocalMachine ||
					type == DomainType.NtAuthority) &&
				(userName.Equals("LocalService", StringComparison.InvariantCultureIgnoreCase) ||
				 userName.Equals("Local Service", StringComparison.InvariantCultureIgnoreCase) ||
				 userName.Equals(LocalizedLocalServiceName, StringComparison.InvariantCultureIgnoreCase)))
				return AccountType.LocalService;
			if ((type == DomainType.Dot || type == DomainType.None || type == DomainType.LocalMachine ||
					type == DomainType.NtAuthority) &&
				(userName.Equals("NetworkService", StringComparison.InvariantCultureIgnoreCase) ||
				 userName.Equals("Network Service", StringComparison.InvariantCultureIgnoreCase) ||
				 userName.Equals(LocalizedNetworkServiceName, StringComparison.InvariantCultureIgnoreCase)))
				return AccountType.NetworkService;
			// Every other usable name, local or not, is FreeUser.
			return AccountType.FreeUser;
		}

		/// <summary>
		/// Work locale-sensitive account names into universal ones by their SID.
		/// </summary>
		/// <param name="accountType">Type of the account.</param>
		/// <param name="samName">There proper account name, otherwise unchanged.</param>
		/// <param name="sid">SID related to the name.</param>
		/// <returns>If translation was successful.</returns>
		internal static bool TranslateKnownServiceNames(AccountType accountType, ref string samName, out SecurityIdentifier sid)
		{
			// Maps each service account type to its well-known SID and translates that SID to the
			// account name in the machine's language, with the domain removed. Any other type
			// returns false, with sid null and samName untouched.
			switch (accountType)
			{
				case AccountType.LocalSystem:
					return TranslateFromSid("S-1-5-18", ref samName, out sid, true);
				case AccountType.LocalService:
					return TranslateFromSid("S-1-5-19", ref samName, out sid, true);
				case AccountType.NetworkService:
					return TranslateFromSid("S-1-5-20", ref samName, out sid, true);
			}
			sid = null;
			return false;
		}

		/// <summary>
		/// Overload that first classifies samName itself.
		/// </summary>
		private static bool TranslateKnownServiceNames(ref string samName, out SecurityIdentifier sid)
		{ return TranslateKnownServiceNames(DetermineType(samName), ref samName, out sid); }

		/// <summary>
		/// Analyze account and SID of the known and unknown accounts in detail.
		/// </summary>
		/// <param name="acct">Account name that may contain a SID.</param>
		/// <param name="samName">The SAM name of the account is returned.</param>
		/// <param name="sid">The SID of the account.</param>
		/// <param name="type">The account type.</param>
		/// <returns>Unsuccessful translation means that account or SID is unusable.</returns>
		internal static bool AnalyzeUserAccount(string acct, out string samName, out SecurityIdentifier sid, out AccountType type)
		{
			// acct must not be null, because DetermineDomain splits it before DetermineType's null
			// test runs.
			samName = null; sid = null; string dom, user;
			var domain = DetermineDomain(acct, out dom, out user);
			type = DetermineType(acct);
			if (type == AccountType.Unuseable)
				return false;
			// Service accounts resolve through their fixed SIDs, so English and localized
			// spellings both end up as the local-language name. If that translation fails, local
			// and dotted names continue below and the rest go to the generic path.
			if (domain == DomainType.None || 
				domain == DomainType.Dot || 
				domain == DomainType.LocalMachine ||
				domain == DomainType.NtAuthority)
			{
				if (TranslateKnownServiceNames(type, ref user, out sid))
				{ samName = user; return true; }
			}
			// Local and dotted names always return true here, even when no SID is found (sid
			// null). The name is round-tripped through its SID and the machine prefix is removed,
			// so ".\Tech" yields "Tech" in its stored casing.
			if (domain == DomainType.LocalMachine || domain == DomainType.Dot)
			{
				// Try as a local machine account.
				try
				{
					sid = (SecurityIdentifier)new NTAccount(user).Translate(typeof(SecurityIdentifier));
					try
					{ user = ((NTAccount)sid.Translate(typeof(NTAccount))).Value; } catch { }
					if (user.StartsWith(Environment.MachineName + "\\"))
						user = user.Substring(user.IndexOf('\\') + 1);
				}
				catch
				{ sid = null; }
				samName = user;
				return true;
			}
			// Look over all other identification forms.
			try
			{
				// Unqualified names, NT AUTHORITY names that are not service accounts, and BUILTIN
				// and foreign domains end up here. The name is resolved to a SID, and the fully
				// qualified name translated back from that SID replaces samName.
				var ntAct = new NTAccount(acct);
				samName = ntAct.Value;
				try
				{ 
					sid = (SecurityIdentifier)ntAct.Translate(typeof(SecurityIdentifier));
					string sidString = sid.Value;
					// This call also replaces sid with a new instance parsed from the same string.
					var translated = TranslateFromSid(sid.Value, ref samName, out sid, false);
					if (translated)
					{
						// Only SIDs under authority S-1-5 keep their type. Any other authority
						// marks the account Unuseable while still returning true; a failed back
						// translation marks it Unuseable and returns false.
						var arr = sidString.Split('-');
						if (arr.Length < 3 || arr[0] != "S" || arr[1] != "1" || arr[2] != "5")
							type = AccountType.Unuseable;
					}
					else
						type = AccountType.Unuseable;
					return translated;
				}
				catch { } 
			}
			catch { }
			// Reached when the name can't form an NTAccount or has no SID.
			type = AccountType.Unuseable;
			return false;
		}

		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
		private static extern UInt32 NetUserDel(string ServerName, string userName);

		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
		private static extern uint NetUserGetInfo(string ServerName, string userName, int level, out IntPtr buffer);

		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
		private static extern uint NetUserSetInfo(string ServerName, string userName, int level, byte[] buffer, IntPtr errorIndexPtr);

		[DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
		private static extern uint NetApiBufferFree(IntPtr buffer);

		/// <summary>
		/// Runs once, before any member of the class is used, and fills the localized names that
		/// DetermineDomain and DetermineType compare against; each lookup is independent and leaves
		/// its field null on failure. LocalSystem's SID S-1-5-18 translates with its domain, such
		/// as "NT AUTHORITY\SYSTEM", giving both the authority name and the account name. The
		/// Administrators group SID supplies the localized BUILTIN domain.
		/// </summary>
		static Account()
		{
			string name;
			SecurityIdentifier sid;
			try
			{
				name = null;
				if (!TranslateFromSid("S-1-5-18", ref name, out sid, false))
				{ LocalizedLocalSystemName = null; LocalizedNtAuthorityName = null; }
				else
				{
					// If the translated name has no backslash, arr[1] throws and the catch leaves
					// both names null.
					var arr = name.Split('\\');
					LocalizedNtAuthorityName = arr[0];
					LocalizedLocalSystemName = arr[1];
				}
			}
			catch { LocalizedLocalSystemName = null; LocalizedNtAuthorityName = null; }
			try
			{
				name = null;
				if (!TranslateFromSid("S-1-5-19", ref name, out sid, true))
				{ LocalizedLocalServiceName = null; }
				else
				{
					LocalizedLocalServiceName = name;
				}
			}
			catch { LocalizedLocalServiceName = null; }
			try
			{
				name = null;
				if (!TranslateFromSid("S-1-5-20", ref name, out sid, true))
				{ LocalizedNetworkServiceName = null; }
				else
				{
					LocalizedNetworkServiceName = name;
				}
			}
			catch { LocalizedNetworkServiceName = null; }
			try
			{
				name = null;
				if (!TranslateFromSid("S-1-5-32-544", ref name, out sid, false))
				{ LocalizedBuiltinName = null; }
				else
				{ LocalizedBuiltinName = name.Split('\\')[0]; }
			}
			catch { LocalizedBuiltinName = null; }
		}
	}

	/// <summary>
	/// Constants from LMAccess.h.
	/// </summary>
	[Flags]
	public enum UserFlags
	{
		UF_SCRIPT                                   = 0x0000001,
		UF_ACCOUNTDISABLE                           = 0x0000002,
		UF_HOMEDIR_REQUIRED                         = 0x0000008,
		UF_LOCKOUT                                  = 0x0000010,
		UF_PASSWD_NOTREQD                           = 0x0000020,
		UF_PASSWD_CANT_CHANGE                       = 0x0000040,
		UF_ENCRYPTED_TEXT_PASSWORD_ALLOWED          = 0x0000080,
		UF_TEMP_DUPLICATE_ACCOUNT                   = 0x0000100,
		UF_NORMAL_ACCOUNT                           = 0x0000200,
		UF_INTERDOMAIN_TRUST_ACCOUNT                = 0x0000800,
		UF_WORKSTATION_TRUST_ACCOUNT                = 0x0001000,
		UF_SERVER_TRUST_ACCOUNT                     = 0x0002000,
		/// <summary>
		/// The masks combine other bits: 0x3800 is the three trust-account bits
		/// 0x800|0x1000|0x2000, and 0x3B00 adds UF_NORMAL_ACCOUNT 0x200 and
		/// UF_TEMP_DUPLICATE_ACCOUNT 0x100.
		/// </summary>
		UF_MACHINE_ACCOUNT_MASK                     = 0x0003800,
		UF_ACCOUNT_TYPE_MASK                        = 0x0003B00,
		UF_DONT_EXPIRE_PASSWD                       = 0x0010000,
		UF_MNS_LOGON_ACCOUNT                        = 0x0020000,
		UF_SMARTCARD_REQUIRED                       = 0x0040000,
		UF_TRUSTED_FOR_DELEGATION                   = 0x0080000,
		UF_NOT_DELEGATED                            = 0x0100000,
		UF_USE_DES_KEY_ONLY                         = 0x0200000,
		UF_DONT_REQUIRE_PREAUTH                     = 0x0400000,
		UF_PASSWORD_EXPIRED                         = 0x0800000,
		UF_TRUSTED_TO_AUTHENTICATE_FOR_DELEGATION   = 0x1000000,
		UF_NO_AUTH_DATA_REQUIRED                    = 0x2000000,
		UF_PARTIAL_SECRETS_ACCOUNT                  = 0x4000000,
		UF_USE_AES_KEYS                             = 0x8000000
	}

}
