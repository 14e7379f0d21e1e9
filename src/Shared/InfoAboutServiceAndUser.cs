/*
 * Gathers what the checker needs about one local user and one Windows service by walking the local
 * computer through the ADSI WinNT provider. Get visits each child entry once and compares names
 * case-insensitively. It fills a UserInfo when a User entry matches the user name and a
 * ServiceInfo when a Service entry matches the service name. Either output stays null when nothing
 * matches or an error stops the walk before reaching it. The two property helpers read
 * single-valued properties and tolerate missing ones.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using System.Security.Principal;


namespace Shared
{
	/// <summary>
	/// Gets service- and user-related details about service Exactive and its service account.
	/// </summary>
	internal static class InfoAboutServiceAndUser
	{
		private const string AdminsSidValue = "S-1-5-32-544"; // This is local here, so the short value will work.

		/// <summary>
		/// Returns null when the property is absent, has more than one value, or is not of type T.
		/// </summary>
		private static T GetProperty<T>(DirectoryEntry de, string name)
			where T : class
		{
			if (!de.Properties.Contains(name))
				return null;
			var values = de.Properties[name];
			if (values.Count != 1)
				return null;
			return values.Value as T;
		}

		/// <summary>
		/// Unlike GetProperty, an absent or multi-valued property gives default(T), such as 0,
		/// while a value that can't be cast gives null.
		/// </summary>
		private static T? GetPropertyValue<T>(DirectoryEntry de, string name)
			where T : struct
		{
			if (!de.Properties.Contains(name))
				return new T();
			var values = de.Properties[name];
			if (values.Count != 1)
				return new T();
			var o = values.Value;
			try
			{ return (T)o; } catch { return null; }
		}

		/// <summary>
		/// Gets the service and user install details.
		/// </summary>
		/// <param name="userName">Name of the expected user.</param>
		/// <param name="serviceName">Name of the expected service.</param>
		/// <param name="exactiveUser">Receives details about the Exactive user.</param>
		/// <param name="exactiveService">Receives details about the Exactive service.</param>
		internal static void Get(string userName, string serviceName, out UserInfo exactiveUser, out ServiceInfo exactiveService)
		{
			exactiveUser = null; exactiveService = null;
			try
			{
				// Exceptions at every level are swallowed, so whatever was found before a failure
				// is kept.
				using (var computer = new DirectoryEntry($"WinNT://{Environment.MachineName},computer"))
				{
					try
					{
						foreach (DirectoryEntry child in computer.Children)
						{
							try
							{
								// A matching user gets its flags, its binary SID, and whether any
								// of its groups is Administrators. Flags is always set, to 0 when
								// the property is missing or unreadable.
								if ("User".Equals(child.SchemaClassName, StringComparison.InvariantCultureIgnoreCase) &&
									child.Name.Equals(userName, StringComparison.InvariantCultureIgnoreCase))
								{
									exactiveUser = new UserInfo();
									exactiveUser.Name = child.Name;
									var flags = GetPropertyValue<int>(child, "UserFlags");
									exactiveUser.Flags = (UserFlags)(flags.HasValue ? flags.Value : 0);
									exactiveUser.Sid = GetProperty<byte[]>(child, "ObjectSid");
									// Groups returns ADSI group objects; each one is wrapped only
									// long enough to read its SID, and the loop stops at the first
									// Administrators match.
									var groups = child.Invoke("Groups", new object[0]) as IEnumerable;
									if (groups != null)
									{
										foreach (var group in groups)
										{
											using (var groupEntry = new DirectoryEntry(group))
											{
												var groupSid = GetProperty<byte[]>(groupEntry, "ObjectSid");
												// Comparing SIDs rather than group names keeps this
												// test independent of the system language.
												if (groupSid != null &&
													AdminsSidValue.Equals(new SecurityIdentifier(groupSid, 0).Value, StringComparison.InvariantCultureIgnoreCase))
												{
													exactiveUser.InAdminsGroup = true;
													break;
												}
											}
										}
									}
								}
								if ("Service".Equals(child.SchemaClassName, StringComparison.InvariantCultureIgnoreCase) &&
									child.Name.Equals(serviceName, StringComparison.InvariantCultureIgnoreCase))
								{
									exactiveService = new ServiceInfo();
									exactiveService.Name = GetProperty<string>(child, "Name");
									exactiveService.DisplayName = GetProperty<string>(child, "DisplayName");
									exactiveService.Path = GetProperty<string>(child, "Path");
									// Holds the configured logon account string of the service,
									// which Program passes to AnalyzeUserAccount.
									exactiveService.Account = GetProperty<string>(child, "ServiceAccountName");
								}
							}
							catch { }
							// Each child is disposed after inspection, also when reading it threw,
							// since the empty catch lets execution reach this line.
							child.Dispose();
						}
					}
					catch { }
				}
			}
			catch { }
		}
	}

	internal class UserInfo
	{
		internal string Name { get; set; }
		internal UserFlags? Flags { get; set; }
		internal byte[] Sid { get; set; }
		internal bool InAdminsGroup { get; set; }
	}

	internal class ServiceInfo
	{
		internal string Name { get; set; }
		internal string DisplayName { get; set; }
		internal string Path { get; set; }
		internal string Account { get; set; }
	}

	/// <summary>
	/// Unuseable is 0, so a default value means the account was not classified.
	/// </summary>
	internal enum AccountType
	{
		Unuseable = 0,
		FreeUser,
		ExactiveUser,
		LocalSystem,
		LocalService,
		NetworkService
	}

	internal enum DomainType
	{
		None = 0,
		Dot,
		LocalMachine,
		NtAuthority,
		Builtin,
		Foreign,
		Unuseable,
	}
}
