/*
 * Turns import collisions either into an exception or into a log entry. Each Cxx method supplies a
 * fixed description and passes it to Collision, which joins it with the caller's detail text. When
 * mustThrow is false, that text goes through Log into CollisionLog and the discard code is
 * returned. When it is true, an exception is thrown and nothing is logged.
 */
using System.Linq;
using System.Text;

namespace Briraria.Delo.Sev.Service
{
    class BaseImportCollisionHandler
    {
        /// <summary>
        /// This class never clears it, so one instance's log holds every collision it has recorded,
        /// one line each.
        /// </summary>
        public StringBuilder CollisionLog = new StringBuilder();

        internal virtual void Log(string message)
        {
            CollisionLog.Append(message);
            CollisionLog.AppendLine();
        }

        internal virtual int Collision(string collisionName, string msg, bool mustThrow)
        {
            // A space goes between the name and the detail only when the detail is non-empty:
            // ("A", "b") gives "A b", while ("A", null) gives "A".
            msg = collisionName + (!string.IsNullOrEmpty(msg) ? " " : "") + msg;
            if (mustThrow)
                throw Common.LogicTrace.Err("Возникла коллизия при импорте данных:\r\n{0}", msg);
            else
                Log(msg);

            // Only the non-throwing path reaches this line, so each logged collision returns the
            // same discard code.
            return iqCollisionResolve_Discard;
        }

        /// <summary>
        /// The form of the import's callers: a collision marked optionalSkip stops the import
        /// (the callers go on past the others with continue, and dereference what it found missing).
        /// </summary>
        internal int Collision(string collisionName, string msg, bool? optionalSkip) => Collision(collisionName, msg, optionalSkip == true);

        /// <summary>
        /// The wrappers differ only in their fixed description; the SEV handler's overrides reuse
        /// the number in each name as the collision code.
        /// </summary>
        internal virtual int C21(string msg, bool mustThrow) => Collision("В паспорте отсутствуют данные связанного документа.", msg, mustThrow);

        internal virtual int C23(string msg, bool mustThrow) => Collision("Невозможно определить связанный документ по ссылке с несколькими авторами.", msg, mustThrow);

        internal virtual int C24(string msg, bool mustThrow) => Collision("Невозможно определить связанный документ по ссылке с автором гражданином.", msg, mustThrow);

        internal virtual int C25(string msg, bool mustThrow) => Collision("Невозможно определить связанный документ по ссылке без регистрационного номера и даты.", msg, mustThrow);

        internal virtual int C26(string msg, bool mustThrow) => Collision("Не найден элемент справочника \"Типы связок\".", msg, mustThrow);

        internal virtual int C39(string msg, bool mustThrow) => Collision("Отсутствуют данные об авторе документа.", msg, mustThrow);

        internal virtual int C43(string msg, bool mustThrow) => Collision("Не найден элемент справочника \"Регионы\".", msg, mustThrow);

        internal virtual int C50(string msg, bool mustThrow) => Collision("Ссылка на организацию, является элементом-вершиной в справочнике \"Список организаций\".", msg, mustThrow);

        internal virtual int C53(string msg, bool mustThrow) => Collision("Превышена допустимая длина значения реквизита.", msg, mustThrow);

        internal virtual int C54(string msg, bool mustThrow) => Collision("Невозможно однозначно идентифицировать гражданина.", msg, mustThrow);

        internal virtual int C55(string msg, bool mustThrow) => Collision("Несогласованные значения элементов справочника \"Граждане\").", msg, mustThrow);

        #region коды разрешения коллизий получателя
        const int iqCollisionResolve_Discard = 3; // игнорировать и ответить в протоколе
        #endregion
    }
}
