/*
 * Replaces the base handler's name-based collisions with numbered ones. Each Cxx override passes
 * its number to Collision, which builds a collision object from the code, prefix and detail, and
 * its ResolveType decides whether to throw or log. Anything not thrown is logged under a one-time
 * header and returns its resolution type. The string-based Collision throws, so the base bool?
 * overload cannot be used through this class.
 */
using Briraria.Delo.Common;
using System;
using System.Linq;

namespace Briraria.Delo.Sev.Service
{
    class SevCollisionHandler : BaseImportCollisionHandler
    {
        internal int Collision(int code, string info, bool mustThrow) => Collision(code, null, info, mustThrow);

        internal int Collision(int code, string prefix, string info, bool mustThrow)
        {
            var col = CollisionHelper.Create(code, prefix, info);
            // Resolution types 1 and 2 throw even when mustThrow is false; for example, type 2
            // with mustThrow false never reaches the mustThrow check.
            switch (col.ResolveType)
            {
                case 1:
                case 2:
                    throw col.Exception();
            }
            if (mustThrow)
            {
                // Under mustThrow, a collision with a known resolution (or code 37) raises its own
                // exception; any other resolution is reported as an invalid resolution method.
                if (code == 37 || col.ResolveType is 3 or 4 or 5)
                    throw col.Exception();
                throw AppTrace.Err("Не допустимый способ разрешения коллизи СЭВ: " + code);
            }
            // Only resolution types other than 1 and 2 get here, and that type is what the caller
            // receives.
            Log(col.Message);
            return col.ResolveType;
        }

        internal override int Collision(string collisionName, string msg, bool mustThrow) => throw new InvalidOperationException("SevCollisionHandler не имеет реализации для работы без кодов ошибок.");

        internal override void Log(string message)
        {
            // The header is written only while the log is still empty, so it comes before the
            // first entry.
            if (CollisionLog.Length == 0) CollisionLog.Append("Протокол автоматической регистрации сообщения СЭВ.\r\n");
            base.Log(message);
        }

        internal override int C21(string msg, bool mustThrow) => Collision(21, msg, mustThrow);

        internal override int C23(string msg, bool mustThrow) => Collision(23, msg, mustThrow);

        internal override int C24(string msg, bool mustThrow) => Collision(24, msg, mustThrow);

        internal override int C25(string msg, bool mustThrow) => Collision(25, msg, mustThrow);

        internal override int C26(string msg, bool mustThrow) => Collision(26, msg, mustThrow);

        internal override int C39(string msg, bool mustThrow) => Collision(39, msg, mustThrow);

        internal override int C43(string msg, bool mustThrow) => Collision(43, msg, mustThrow);

        internal override int C50(string msg, bool mustThrow) => Collision(50, msg, mustThrow);

        internal override int C53(string msg, bool mustThrow) => Collision(53, msg, mustThrow);

        internal override int C54(string msg, bool mustThrow) => Collision(54, msg, mustThrow);

        internal override int C55(string msg, bool mustThrow) => Collision(55, msg, mustThrow);
    }
}
