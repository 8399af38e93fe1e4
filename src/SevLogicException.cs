using System;
using System.Runtime.Serialization;
using Briraria.Delo.Common;

namespace Briraria.Delo.Sev
{
	/// <summary>
	/// Исключение для различных ошибок СЭВ
	/// </summary>
	[Serializable]
	public class SevLogicException : Exception
	{
		/// <summary>
		/// Ключ в контейнере исключения, по которому хранится доп информация
		/// </summary>
		public const string ADD_INFO_DATA_KEY = "SevLogicException.AddInfo";

		/// <summary>
		/// Ключ в контейнере исключения, хранящий информацию по тому как надо обработать исключение
		/// </summary>
		public const string RESOLVE_TYPE_DATA_KEY = "SevLogicException.ResolveType";

		#region Конструкторы

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="message">Сообщение об ошибке</param>
		public SevLogicException(string message, int code)
			: base(message)
		{
			// The code is kept in Data, not in a field, because the serialization constructor only
			// restores base state, and Data travels with it.
			Data["code"] = code;
		}

		/// <summary>
		/// Конструктор для сериализации.
		/// </summary>
		protected SevLogicException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		#endregion

		#region Свойства

		/// <summary>
		/// Код ошибки
		/// </summary>
		public int Code
		{
			// If the "code" entry is absent, unboxing null throws here instead of returning a
			// default.
			get { return (int)Data["code"]; }
		}

		#endregion

		#region Трассировка

		/// <summary>
		/// Создает исключение и добавляет в лог
		/// </summary>
		/// <param name="message">Сообщение об ошибке</param>
		/// <param name="code">Код ошибки</param>
		[Obsolete]
		public static SevLogicException Trace(string message, int code)
		{
			// Logs and returns without throwing; the caller must throw the result.
			AppTrace.Err("Возникла ошибка СЭВ: ({0}) {1}", code, message);
			return new SevLogicException(message, code);
		}

		/// <summary>
		/// Создает исключение и добавляет в лог
		/// </summary>
		/// <param name="message">Сообщение об ошибке</param>
		/// <param name="code">Код ошибки</param>
		[Obsolete]
		public static SevLogicException WFTrace(string message, int code)
		{
			// Behaves exactly like Trace.
			AppTrace.Err("Возникла ошибка СЭВ: ({0}) {1}", code, message);
			return new SevLogicException(message, code);
		}

		#endregion
	}
}
