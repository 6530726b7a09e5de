/*
 * Defines the migrator's exception hierarchy. MigratorException sits on ApplicationException, and
 * two abstract branches sit under it, one for failed connections to Windows hosts and one for Unix
 * hosts. Sealed leaf types name each specific failure. No leaf takes a message of its own; each
 * branch constructor passes an empty message and keeps the underlying error as the inner
 * exception, so callers tell failures apart by type. Catching a branch type handles every leaf
 * beneath it.
 */
#region Бібліотеки

using System;
using System.Runtime.Serialization;

#endregion

namespace ForeignMigratorCore
{
	[Serializable]
	public class MigratorException : ApplicationException
	{
		public MigratorException() { }

		public MigratorException(String message)
			: base(message) { }

		public MigratorException(String message, Exception innerException)
			: base(message, innerException) { }

		/// <summary>
		/// Rebuilds the exception from SerializationInfo when an instance is deserialized;
		/// serializable subclasses chain to it.
		/// </summary>
		protected MigratorException(
			SerializationInfo info,
			StreamingContext context)
			: base(info, context) { }
	}

	[Serializable]
	public abstract class ConnectionToWindowsHostException : MigratorException
	{
		public ConnectionToWindowsHostException() { }

		/// <summary>
		/// Passes an empty message, so the concrete type and the inner exception are what describe
		/// the failure.
		/// </summary>
		public ConnectionToWindowsHostException(Exception innerException)
			: base(String.Empty, innerException) { }

		protected ConnectionToWindowsHostException(
			SerializationInfo info,
			StreamingContext context)
			: base(info, context) { }
	}

	public sealed class WinAgentIsNotRunningException : ConnectionToWindowsHostException
	{
		public WinAgentIsNotRunningException(Exception innerException)
			: base(innerException) { }
	}

	/// <summary>
	/// Groups the two credential failures below, so a single catch covers both.
	/// </summary>
	[Serializable]
	public abstract class WrongUserCredentialsException : ConnectionToWindowsHostException
	{
		public WrongUserCredentialsException() { }
		protected WrongUserCredentialsException(
			SerializationInfo info,
			StreamingContext context)
			: base(info, context) { }
	}

	[Serializable]
	public sealed class InvalidUserLoginPasswordException : WrongUserCredentialsException
	{
		public InvalidUserLoginPasswordException() { }
		protected InvalidUserLoginPasswordException(
			SerializationInfo info,
			StreamingContext context)
			: base(info, context) { }
	}

	[Serializable]
	public sealed class UserIsNotAdministratorException : WrongUserCredentialsException
	{
		public UserIsNotAdministratorException() { }
		protected UserIsNotAdministratorException(
			SerializationInfo info,
			StreamingContext context)
			: base(info, context) { }
	}

	[Serializable]
	public sealed class WinAgentAlreadyUsedException : ConnectionToWindowsHostException
	{
		public WinAgentAlreadyUsedException() { }
		protected WinAgentAlreadyUsedException(
			SerializationInfo info,
			StreamingContext context)
			: base(info, context) { }
	}

	public sealed class WindowsHostIsUnavailableViaWNet : ConnectionToWindowsHostException
	{
		public WindowsHostIsUnavailableViaWNet(Exception innerException)
			: base(innerException) { }
	}

	/// <summary>
	/// Unix branch: like the Windows branch, its constructor with an inner exception sets an empty
	/// message and keeps the cause.
	/// </summary>
	public abstract class ConnectionToUnixHostException : MigratorException
	{
		public ConnectionToUnixHostException() { }
		public ConnectionToUnixHostException(Exception innerException)
			: base(String.Empty, innerException) { }
	}

	public sealed class UnableToDeployScoutToUnixHost : ConnectionToUnixHostException
	{
		public UnableToDeployScoutToUnixHost() { }
		public UnableToDeployScoutToUnixHost(Exception innerException)
			: base(innerException) { }
	}

	public sealed class UnableToDeployAgentToUnixHost : ConnectionToUnixHostException
	{
		public UnableToDeployAgentToUnixHost() { }
		public UnableToDeployAgentToUnixHost(Exception innerException)
			: base(innerException) { }
	}

	public sealed class UnableToConnctToUnixAgent : ConnectionToUnixHostException
	{
		public UnableToConnctToUnixAgent(Exception innerException)
			: base(innerException) { }
	}
}
