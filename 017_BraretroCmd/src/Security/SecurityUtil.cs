/*
 * Decides whether the configured domain and group rules let the current machine and user through,
 * and grants file-system rights to accounts. CheckPermissions requires both the domain check and
 * the group check to pass and treats any exception as a refusal. The access helpers resolve an
 * account name to a SID, read the existing ACL, add one allow rule and write it back, logging
 * failures instead of throwing.
 */
using Braretro.Common.Utility;
using Braretro.Common.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Braretro.Cmd.Security
{
    public static class SecurityUtil
	{
        public static bool CheckPermissions(ActiveDirectoryConfig config)
        {
            try
            {
                if (!_CheckDomainPermissions(config))
                {
                    return false;
                }
                if (!_CheckGroupPermissions(config))
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.All, "Exception while checking permissions: {0}", e);
            }
            return false;
        }

		static private bool _CheckDomainPermissions(ActiveDirectoryConfig config)
		{
			// Without domain rules, the domain imposes no restriction.
			if (config.DomainPermissions == null || config.DomainPermissions.Length == 0) 
            {
				return true;
			}

			string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            bool foundValid = false;
			// The default depends on both lists: when neither has an Allow rule, a host that
			// matches no Deny passes, but a single Allow rule in either list means a matching
			// Allow is required. Example: domain rules hold only Deny "a", group rules hold Allow
			// "g", host domain "b": the default is false, no rule matches, and the domain check
			// fails.
			if (!(
				config.GroupPermissions.Where(p => p.Permission == Permission.Allow).Any() ||
				config.DomainPermissions.Where(p => p.Permission == Permission.Allow).Any()
			))
			{
				// Only deny rules specified
				foundValid = true;
			}

			// A matching Deny returns at once; a matching Allow only records success, so a later
			// Deny for the same name still wins.
			foreach (var perm in config.DomainPermissions) 
            {
                if (StringExt.CaseInsensitiveEquals(perm.Name, domain))
                {
					if (perm.Permission == Permission.Allow)
					{
						foundValid = true;
					}
					else if (perm.Permission == Permission.Deny)
					{
						return false;
					}
				}
			}
			return foundValid;
		}

        static private bool _CheckGroupPermissions(ActiveDirectoryConfig config)
		{
			if (config.GroupPermissions == null || 
				config.GroupPermissions.Length == 0) {
				return true;
			}
			// Membership is tested against the Windows identity of the current process.
			var wp = new WindowsPrincipal(WindowsIdentity.GetCurrent());
			bool foundValid = false;
			if (!(
				config.GroupPermissions.Where(p => p.Permission == Permission.Allow).Any() ||
				config.DomainPermissions.Where(p => p.Permission == Permission.Allow).Any()
			))
			{
				// Only deny rules specified
				foundValid = true;
			}

			// Same default and precedence as the domain check. An exception from IsInRole skips
			// only that rule, so a Deny whose name cannot be checked does not deny.
			foreach (var perm in config.GroupPermissions) {
				try	{
					if (wp.IsInRole(perm.Name)) {
						switch(perm.Permission) {
						case Permission.Allow:
							foundValid = true;
							break;
						case Permission.Deny:
							return false;
						}
					}
				} catch (Exception e) {
                    LogManager.Current.Trace(LogManager.TraceLevel.All, "Exception checking group permission {0}: {1}", perm.Name, e.Message);
                }
			}
			return foundValid;
		}

		/// <summary>
		/// By default the rule is inherited by subfolders and files.
		/// </summary>
		public static void GiveAccessDirectory(string path, string account, FileSystemRights right,
			InheritanceFlags inheritanceFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit) {
			SecurityIdentifier identifier = GetSecurityIdentifierFromAccountName(account);
			GiveAccessDirectory(path, identifier, right, inheritanceFlags);
		}

        public static void GiveAccessDirectory(string path, SecurityIdentifier identifier, FileSystemRights right,
			InheritanceFlags inheritanceFlags) {
            try
            {
			    // Get a DirectorySecurity object that represents the 
			    // current security settings.
			    DirectorySecurity dSecurity = Directory.GetAccessControl(path);
                // Adds an allow rule to the ACL read above and writes the whole ACL back, keeping
                // the rules already there. Errors, including a null SID from a failed lookup, are
                // only logged, so the caller cannot tell whether access was granted.
                var rule = new FileSystemAccessRule(identifier, right,
					inheritanceFlags, PropagationFlags.None, AccessControlType.Allow);
			    dSecurity.AddAccessRule(rule);
 
			    // Set the new access settings.
			    Directory.SetAccessControl(path, dSecurity);
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.All, "Exception while setting permissions on {0}: {1}", path, e);
            }
		}

		public static void GiveAccessFile(string path, string account, FileSystemRights right) {
			SecurityIdentifier identifier = GetSecurityIdentifierFromAccountName(account);
			GiveAccessFile(path, identifier, right);
		}

        public static void GiveAccessFile(string path, SecurityIdentifier identifier, FileSystemRights right)
        {
            try
            {
                // Get a FileSecurity object that represents the 
                // current security settings.
                var fSecurity = File.GetAccessControl(path);
                var rule = new FileSystemAccessRule(identifier, right,
                    InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow);
                fSecurity.AddAccessRule(rule);

                // Set the new access settings.
                File.SetAccessControl(path, fSecurity);
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.All, "Exception while setting permissions on {0}: {1}", path, e);
            }
		}

		/// <summary>
		/// A name starting with .\ has each .\ replaced by the machine name and a backslash, so
		/// .\svc becomes MACHINE\svc. "LocalSystem", in any case, maps straight to the well-known
		/// SID, and other names are translated through NTAccount. Any failure, including a null
		/// name, is logged and yields null.
		/// </summary>
		public static SecurityIdentifier GetSecurityIdentifierFromAccountName(string accountName)
		{
			try
			{
				if (accountName.StartsWith(".\\")) {
					accountName = accountName.Replace(".\\", Environment.MachineName + "\\");
				}
				if (string.Equals(accountName, "LocalSystem", StringComparison.OrdinalIgnoreCase)) {
					return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
				}
				return (SecurityIdentifier)new NTAccount(accountName).Translate(typeof(SecurityIdentifier));
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.All, "Exception while looking up SID from account {0}: {1}", accountName, e);
                return null;
			}
		}
	}
}
