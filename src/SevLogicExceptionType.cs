/*
 * Serializable severity levels with explicit negative values: Warning -1, Error -2, SystemError
 * -3.
 */
using System;

namespace Briraria.Delo.Sev
{
    [Serializable]
    public enum SevLogicExceptionType
    {
        Warning = -1,
        Error = -2,
        SystemError = -3
    }
}
