/*
 * Static logging wrapper that passes each message straight to UnityEngine.Debug, so callers in
 * this namespace log through one class.
 */
using UnityEngine;

namespace QuaroLia
{
  public class HDebug
  {
    public static void Log(object obj)
    {
      Debug.Log(obj);
    }

    public static void Log(string log)
    {
      Debug.Log(log);
    }

    public static void LogWarning(string log)
    {
      Debug.LogWarning(log);
    }

    public static void LogError(string log)
    {
      Debug.LogError(log);
    }

    /// <summary>
    /// The format string and its arguments go to Unity's formatter unchanged, so placeholders must
    /// match the argument count.
    /// </summary>
    public static void LogFormat(string log, params object[] strings)
    {
      Debug.LogFormat(log, strings);
    }

    public static void LogWarningFormat(string log, params object[] strings)
    {
      Debug.LogWarningFormat(log, strings);
    }

    public static void LogErrorFormat(string log, params object[] strings)
    {
      Debug.LogErrorFormat(log, strings);
    }
  }
}
