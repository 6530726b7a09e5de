/*
 * Describes panel version 8.6 as a migration source with fixed name, ID and description strings,
 * and reads the agent version from the agent's assembly. Detection compares the installed panel
 * version with 8.6, and GetAgent hands out a new agent only when detection succeeds.
 */
using System;

using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using Plesk86Agent;
using DraveVio;

namespace Plesk86MigratorPlatform
{

	public class Plesk86MigratorPlatformimpl : IMigratorPlatform
	{
		#region IMigratorPlatform Members

		public Plesk86MigratorPlatformimpl()
		{
		}

		public Version AgentVersion
		{
			get
			{
				return typeof(Plesk86AgentImpl).Assembly.GetName().Version;
			}
		}

		public string PlatformName
		{
			get
			{
				return "Plesk 8.6";
			}
		}

		public string PlatformID
		{
			get
			{
				return "{6350B4FD-A56E-4d26-A860-18F2B78DB5DA}";
			}
		}

		public bool PlatformDetected
		{
			get
			{
				Version thisVersion = new Version(8, 6);
				Version actualVersion = PsaUtils.getPSAVersion();
				// A null version means no installed panel version could be read, so detection
				// reports false without comparing.
				if (null == actualVersion)
				{
					Logger.Debug(string.Format("Plesk86MigrationPlatform::PlatformDetected: (false)"));
					return false;
				}
				Logger.Debug(string.Format("Plesk86MigrationPlatform::PlatformDetected: ({0})", thisVersion.Major == actualVersion.Major && thisVersion.Minor == actualVersion.Minor));
				// Only major and minor are compared, so 8.6.0 and 8.6.5 both match while 8.4 does
				// not.
				return (thisVersion.Major == actualVersion.Major && thisVersion.Minor == actualVersion.Minor);
			}
		}

		public IAgent GetAgent(Guid sessionKey)
		{
			// Detection runs again on every call, so an agent is returned only if the panel
			// matches at that moment.
			if (this.PlatformDetected)
			{
				Logger.Debug(string.Format("Plesk84MigrationPlatform::GetAgent"));
				return new Plesk86AgentImpl();
			}
			else
				throw new MigratorException(string.Format("Could not get Agent for Platform ({0})", this.PlatformName));
		}

		public string PlatformDescription
		{
			get
			{
				return "Migration from Plesk 8.6 for Windows";
			}
		}

		#endregion
	}
}
