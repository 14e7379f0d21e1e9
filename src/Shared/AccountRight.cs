/*
 * Reads and grants LSA user rights for an account identified by a binary SID, by calling into
 * advapi32. Each operation opens a policy handle on the local machine through an empty system
 * name, uses it, and closes it in a finally block. The SID byte array stays pinned while native
 * code holds its address. GetPrivileges reports any failure as an empty array, while SetPrivilege
 * turns a nonzero NTSTATUS into a Win32Exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Shared
{
	#region Class "AccountRight" for handling account user rights.
	internal static class AccountRight
	{
		/// <summary>
		/// The code sets only Length and leaves every other member zeroed.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct LSA_OBJECT_ATTRIBUTES
		{
			/// ULONG->unsigned int
			public uint Length;

			/// HANDLE->void*
			public IntPtr RootHandle;

			/// PLSA_UNICODE_STRING->_LSA_UNICODE_STRING*
			public IntPtr ObjectName;

			/// ULONG->unsigned int
			public uint Attributes;

			/// PVOID->void*
			public IntPtr SecurityDescriptor;

			/// PVOID->void*
			public IntPtr SecurityQualityOfService;
		}

		/// <summary>
		/// Length and MaximumLength count bytes, not characters, and Buffer need not end with a
		/// terminator.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct LSA_UNICODE_STRING
		{
			/// USHORT->unsigned short
			public ushort Length;

			/// USHORT->unsigned short
			public ushort MaximumLength;

			/// PWSTR->WCHAR*
			public IntPtr Buffer;
		}

		/// Return Type: ULONG->unsigned int
		///SystemName: PLSA_UNICODE_STRING->_LSA_UNICODE_STRING*
		///ObjectAttributes: PLSA_OBJECT_ATTRIBUTES->_LSA_OBJECT_ATTRIBUTES*
		///DesiredAccess: ACCESS_MASK->unsigned int
		///PolicyHandle: PLSA_HANDLE->LSA_HANDLE*
		[DllImport("advapi32.dll")]
		private static extern uint LsaOpenPolicy(ref LSA_UNICODE_STRING SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, uint DesiredAccess, out IntPtr PolicyHandle);
  
		/// Return Type: ULONG->unsigned int
		///PolicyHandle: LSA_HANDLE->SAM_HANDLE->PVOID->void*
		[DllImport("advapi32.dll")]
		private static extern uint LsaClose(IntPtr PolicyHandle);
  
		/// Return Type: ULONG->unsigned int
		///PolicyHandle: LSA_HANDLE->SAM_HANDLE->PVOID->void*
		///AccountSid: PSID->void*
		///UserRights: PLSA_UNICODE_STRING->_LSA_UNICODE_STRING*
		///CountOfRights: ULONG->unsigned int
		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern uint LsaAddAccountRights(IntPtr PolicyHandle, IntPtr AccountSid, LSA_UNICODE_STRING[] UserRights, uint CountOfRights);
  
		/// Return Type: ULONG->unsigned int
		///PolicyHandle: LSA_HANDLE->SAM_HANDLE->PVOID->void*
		///AccountSid: PSID->void*
		///UserRights: PLSA_UNICODE_STRING*
		///CountOfRights: PULONG->ULONG*
		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern uint LsaEnumerateAccountRights(
				IntPtr PolicyHandle, 
				IntPtr AccountSid, 
				out IntPtr UserRights, 
				out uint CountOfRights);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern uint LsaFreeMemory(
			IntPtr Buffer);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern uint LsaNtStatusToWinError(
			uint ntStatus);

		/// <summary>
		/// Set account privileges of a SID.
		/// </summary>
		/// <param name="sid">SID value of account</param>
		/// <param name="privileges">Privileges to set</param>
		internal static void SetPrivileges(byte[] sid, string[] privileges)
		{
			// One pin serves every privilege. The first grant that throws ends the loop and leaves
			// later privileges ungranted, and finally still releases the pin.
			GCHandle gaSid = GCHandle.Alloc(sid, GCHandleType.Pinned);
			try
			{
				foreach (var privilege in privileges)
					SetPrivilege(gaSid.AddrOfPinnedObject(), privilege);
			}
			finally
			{
				gaSid.Free();
			}
		}

		internal static string[] GetPrivileges(byte[] sid)
		{
			// Starts as an empty array, so every failure path returns empty rather than null,
			// including exceptions swallowed by the outer catch.
			string[] ret = new string[0];
			try
			{
				var gaSid = GCHandle.Alloc(sid, GCHandleType.Pinned);
				try
				{
					var systemName = new LSA_UNICODE_STRING();
					var lsaObjAttr = new LSA_OBJECT_ATTRIBUTES();
					lsaObjAttr.Length = (uint)Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES));
					// 0x800 is the policy's lookup-names access, which is what enumerating an
					// account's rights requires.
					const uint accessMask = 0x800;
					IntPtr pPolicy;
					if (LsaOpenPolicy(ref systemName, ref lsaObjAttr, accessMask, out pPolicy) == 0)
					{
						try
						{
							IntPtr pUserRights;
							uint cCountOfUserRights;
							// A nonzero status leaves ret empty; any buffer pointer that came back
							// is still freed below.
							uint status = LsaEnumerateAccountRights(pPolicy, gaSid.AddrOfPinnedObject(), out pUserRights, out cCountOfUserRights);
							try
							{
								if (status == 0 && cCountOfUserRights > 0)
								{
									List<string> rights = new List<string>();
									IntPtr p = pUserRights;
									// The result is a contiguous array of LSA_UNICODE_STRING
									// records, stepped through by the struct size. Length is in
									// bytes and is halved for the character count, so 38 bytes
									// read as 19 characters.
									for (uint i = 0; i < cCountOfUserRights; i++, p += Marshal.SizeOf(typeof(LSA_UNICODE_STRING)))
									{
										LSA_UNICODE_STRING userRight = (LSA_UNICODE_STRING)Marshal.PtrToStructure(p, typeof(LSA_UNICODE_STRING));
										rights.Add(Marshal.PtrToStringUni(userRight.Buffer, userRight.Length / 2));
									}
									ret = rights.ToArray();
								}
							}
							finally
							{
								// Freed whether or not enumeration succeeded, as long as a pointer
								// was returned.
								if (pUserRights != IntPtr.Zero)
									LsaFreeMemory(pUserRights);
							}
						}
						finally
						{
							LsaClose(pPolicy);
						}
					}
				}
				finally
				{
					gaSid.Free();
				}
			}
			catch
			{}
			return ret;
		}

		/// <summary>
		/// Set account privilege of a SID.
		/// </summary>
		/// <param name="sid">SID value of account</param>
		/// <param name="privilege">Privilege to set</param>
		internal static void SetPrivilege(IntPtr sid, string privilege)
		{
			var systemName = new LSA_UNICODE_STRING();
			var lsaObjAttr = new LSA_OBJECT_ATTRIBUTES();
			lsaObjAttr.Length = (uint)Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES));
			// GENERIC_READ | GENERIC_WRITE, the access used for adding account rights.
			const uint accessMask = 0xC0000000;
			IntPtr pPolicy;
			uint status = LsaOpenPolicy(ref systemName, ref lsaObjAttr, accessMask, out pPolicy);
			if (status == 0)
			{
				try
				{
					var privileges = new LSA_UNICODE_STRING[1];
					privileges[0] = new LSA_UNICODE_STRING();
					privileges[0].Buffer = Marshal.StringToHGlobalUni(privilege);
					// Length excludes the two-byte terminator that StringToHGlobalUni writes, and
					// MaximumLength includes it; for "SeServiceLogonRight" (19 characters) that
					// gives 38 and 40.
					privileges[0].Length = (ushort)(privilege.Length * 2);
					privileges[0].MaximumLength = (ushort)(privileges[0].Length + 2);
					status = LsaAddAccountRights(pPolicy, sid, privileges, (uint)privileges.Length);
					Marshal.FreeHGlobal(privileges[0].Buffer);
				}
				finally
				{
					LsaClose(pPolicy);
				}
			}
			// A failed open or grant is reported to the caller as the matching Win32 error.
			if (status != 0)
				throw new Win32Exception((int)LsaNtStatusToWinError(status));
		}
	}
	#endregion


}
