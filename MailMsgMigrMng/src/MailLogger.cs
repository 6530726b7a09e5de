/*
 * Static pass-through from the mail code to ForeignMigratorCore.Logger.Logger and
 * ForeignMigratorCore.Msc. Most methods forward their arguments unchanged. Admin writes each
 * message at two levels, and the AdminString overloads first resolve a localized text through
 * Translator and then go through Admin. The Exception overloads of Error keep only the exception
 * message. HandleException delegates to Msc; CAccountMng.AddFromPleskDump calls it with
 * throwFurther false and writeLog true.
 */
using System;
using ForeignMigratorCore.Logger;

namespace MailMsgMigrMng
{
	/// <summary>
	/// Имитирует обращения к логгеру по подобию ЕРМ.
	/// </summary>
	public class MailLogger
	{
		/// <summary>
		/// Публичное сообщение -> в лог, как публичное, и как дебажное
		/// </summary>
		/// <param name="message">
		/// сообщение
		/// </param>
		public static void Admin( string message )
		{
			// The same text is written both as an admin entry and as a debug entry, so the debug
			// log also contains every admin message.
			ForeignMigratorCore.Logger.Logger.Admin(message);
            ForeignMigratorCore.Logger.Logger.Debug(message);
		}

		/// <summary>
		/// Публичное сообщение -> в лог, как публичное, и как дебажное
		/// </summary>
		/// <param name="message">
		/// сообщение
		/// </param>
		/// <param name="detail">
		/// подробности
		/// </param>
		public static void Admin(string message, string detail)
		{
			ForeignMigratorCore.Logger.Logger.Admin(message, detail);
			ForeignMigratorCore.Logger.Logger.Debug(message, detail);
		}

		/// <summary>
		/// Публичное сообщение из ресов -> в лог, как публичное, и как дебажное
		/// </summary>
		/// <param name="messageId">
		/// ID локализованного сообщения
		/// </param>
		public static void AdminString( string messageId )
		{
			// messageId is a resource key; Translator.GetString supplies the text, which then goes
			// through Admin to both levels.
			Admin(Translator.GetString(messageId));
		}

		/// <summary>
		/// Публичное сообщение из ресов с параметрами -> в лог, как публичное, и как дебажное
		/// </summary>
		/// <param name="messageId">
		/// ID локализованного сообщения
		/// </param>
		public static void AdminString(string messageId, object[] o)
		{
			// Translator.Format fills the localized pattern with the values in o before it is
			// logged.
			Admin(Translator.Format(messageId, o));
		}

		/// <summary>
		/// Дебажное сообщение -> лог как дебажное
		/// </summary>
		/// <param name="message">
		/// сообщение
		/// </param>
		public static void Debug( string message )
		{
			ForeignMigratorCore.Logger.Logger.Debug(message);
		}

		/// <summary>
		/// Дебажное сообщение -> лог как дебажное
		/// </summary>
		/// <param name="message">
		/// сообщение
		/// </param>
		/// <param name="detail">
		/// подробности
		/// </param>
		public static void Debug(string message, string detail)
		{
			ForeignMigratorCore.Logger.Logger.Debug(message, detail);
		}

		/// <summary>
		/// Сообщение об ошибке -> лог как ошибка
		/// </summary>
		/// <param name="message">
		/// сообщение
		/// </param>
		public static void Error(string message)
		{
			ForeignMigratorCore.Logger.Logger.Error(message);
		}

		public static void Error(Exception e)
		{
			// Only e.Message reaches the log; the exception type and stack trace are not passed
			// on.
			ForeignMigratorCore.Logger.Logger.Error(e.Message);
		}

		public static void Error(string message, Exception e)
		{
			// The caller's text becomes the main message and the exception text becomes the
			// detail.
			ForeignMigratorCore.Logger.Logger.Error(message, e.Message);
		}

		/// <summary>
		/// Сообщение об ошибке -> лог как ошибка
		/// </summary>
		/// <param name="message">
		/// сообщение
		/// </param>
		/// <param name="detail">
		/// подробности
		/// </param>
		public static void Error(string message, string detail)
		{
			ForeignMigratorCore.Logger.Logger.Error(message, detail);
		}

		/// <summary>
		/// Предупреждение -> пишем в лог как warning
		/// </summary>
		/// <param name="message">
		/// сообщение
		/// </param>
		public static void Warning( string message )
		{
			ForeignMigratorCore.Logger.Logger.Warning(message);
		}

		/// <summary>
		/// Предупреждение -> пишем в лог как warning
		/// </summary>
		/// <param name="message">
		/// сообщение
		/// </param>
		/// <param name="detail">
		/// подробности
		/// </param>
		public static void Warning(string message, string detail)
		{
			ForeignMigratorCore.Logger.Logger.Warning(message, detail);
		}

		/// <summary>
		/// Информационное сообщение -> лог как info
		/// </summary>
		/// <param name="message">
		/// сообщение
		/// </param>
		public static void Info( string message )
		{
			ForeignMigratorCore.Logger.Logger.Info(message);
		}

		/// <summary>
		/// Информационное сообщение -> лог как info
		/// </summary>
		/// <param name="message">
		/// сообщение
		/// </param>
		/// <param name="detail">
		/// подробности
		/// </param>
		public static void Info(string message, string detail)
		{
			ForeignMigratorCore.Logger.Logger.Info(message, detail);
		}

		/// <summary>
		/// Регистрирует ошибку в логгере
		/// </summary>
		/// <param name="e">
		/// экземпляр Exception
		/// </param>
		public static void RegisterError(Exception e)
		{
			// The whole exception object is passed on, unlike the Error overloads, which pass only
			// its message.
			ForeignMigratorCore.Logger.Logger.RegisterError(e);			
		}

		/// <summary>
		/// Передаёт логгеру ошибку как игнорируемую
		/// </summary>
		/// <param name="e">
		/// экземпляр Exception
		/// </param>
		public static void IgnoreError(Exception e)
		{
			ForeignMigratorCore.Logger.Logger.IgnoreError(e);
		}

		/// <summary>
		/// Обрабатывает исключения через Msc.HandleException
		/// </summary>
		/// <param name="e">
		/// Ошибка
		/// </param>
		/// <param name="throwFurther">
		/// Кидать дальше?
		/// </param>
		/// <param name="writeLog">
		/// Писать в лог?
		/// </param>
		public static void HandleException(Exception e, bool throwFurther, bool writeLog)
		{
			// Whether the exception is logged or rethrown is decided inside Msc.HandleException by
			// the two flags.
			ForeignMigratorCore.Msc.HandleException(e, throwFurther, writeLog);
		}
	}
}
