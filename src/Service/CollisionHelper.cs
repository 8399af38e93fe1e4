/*
 * Turns a numeric collision code into a descriptive message and a resolve decision. Create logs
 * the code and loads the matching collision record with the Reload option. It takes the record's
 * name, resolve type and reason group, and builds a formatted text from them, the caller's info
 * and an optional prefix. The private constructor means instances come only from Create.
 * Exception() then packs that message and code into a SevLogicException for throwing.
 */
using System;
using Briraria.Delo.Common;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo.Sev.Service
{
  public class CollisionHelper
  {
    private int _code;
    private int _resolveType;
    private string _message;

    private CollisionHelper()
    {
    }

    public int ResolveType
    {
      get { return _resolveType; }
    }

    public string Message
    {
      get { return _message; }
    }

    /// <summary>
    /// Each call builds a new exception, and the resolve type is stored in its Data under a fixed
    /// key so a catcher can read the decision without keeping the helper.
    /// </summary>
    public SevLogicException Exception()
    {
      var exception = new SevLogicException(_message, _code);
      exception.Data["SevLogicException.ResolveType"] = _resolveType;
      return exception;
    }

    public static CollisionHelper Create(int code, string info)
    {
      return Create(code, null, info);
    }

    public static CollisionHelper Create(int code, string prefix, string info)
    {
      AppTrace.Err("Возникла ошибка СЭВ: {0}. Info: {1}", code, info);
      var helper = new CollisionHelper();
      helper._code = code;
      var col = EntityHelper.Load<SEV_COLLISION_Entity>(new SEV_COLLISION_Ref(code), LoadOptions.Reload);
      string name;
      int reasonNum;
      if (col != null)
      {
        name = col.COLLISION_NAME;
        helper._resolveType = col.RESOLVE_TYPE;
        reasonNum = col.REASON_NUM;
      }
      else
      {
        // With no record for the code, the name is generic, the resolve type comes from the record
        // with code 1, and the reason number is 0, which falls to the default reason text.
        name = "Неизвестная ошибка";
        helper._resolveType = EntityHelper.Load<SEV_COLLISION_Entity>(new SEV_COLLISION_Ref(1)).RESOLVE_TYPE;
        reasonNum = 0;
      }
      string resolveType;
      // Values outside 1 to 5 give a text that carries the raw number, so a resolve type of 7
      // yields the unknown-decision text ending in 7.
      switch (helper._resolveType)
      {
        case 1:
          resolveType = "Отказать в регистрации";
          break;
        case 2:
          resolveType = "Регистрировать сообщение из ПП СЭВ";
          break;
        case 3:
          resolveType = "Продолжить регистрацию";
          break;
        case 4:
          resolveType = "Создать связку с документом, не зарегистрированным в системе";
          break;
        case 5:
          resolveType = "Разрешить редактирование";
          break;
        default:
          resolveType = "Неизвестный код решения " + helper._resolveType;
          break;
      }

      string infoExtra = "";
      string infoMain = "";
      // For group 2 the info is quoted and placed right after the name; for any other group it
      // follows after a space without quotes. With info X and group 2, infoExtra is a space plus
      // "X" in quotes and infoMain stays empty. Null or empty info leaves both empty.
      if (reasonNum == 2) //Не существует элемента справочника
      {
        infoExtra = info;
        if (!string.IsNullOrEmpty(infoExtra))
          infoExtra = " \"" + infoExtra + "\"";
      }
      else
      {
        infoMain = info;
        if (!string.IsNullOrEmpty(infoMain))
          infoMain = " " + infoMain;
      }

      string reason;
      switch (reasonNum)
      {
        case 1:
          reason = "Некорректность формата сообщения СЭВ.";
          break;
        case 2:
          reason = "Несогласованность значений элементов справочников.";
          break;
        case 3:
          reason = "Нарушение правил регистрации сообщения СЭВ.";
          break;
        case 4:
          reason = "Неопределенность связанного документа.";
          break;
        case 5:
          reason = "Повторность документа.";
          break;
        default:
          reason = "Неизвестная причина возникновения коллизии.";
          break;
      }
      // {4} is the group, {5} the reason, {0} the code, {1} the name, {2} and {3} the info (at
      // least one of them empty), and {6} the decision. A non-empty prefix comes first on its own
      // line.
      helper._message = (string.IsNullOrEmpty(prefix)?string.Empty:prefix + Environment.NewLine) + 
            string.Format("Обнаружено: [Группа {4}] {5}\r\n({0}) {1}{2}.{3}\r\nРешено: {6}.",
        code, name, infoExtra, infoMain, reasonNum, reason, resolveType);
      return helper;
    }
  }
}
