/*
 * Pulls a quoted value out by plain text search. It finds the first occurrence of name, skips past
 * the next colon and returns the text between the following two double quotes, or null when name
 * is absent.
 */
using System;

namespace pbxmgr
{
  public static class Json
  {
    public static string GetValue(string msg, string name)
    {
      string retvalue = null;
      if (msg.Contains(name))
      {
        string fromName = msg.Substring(msg.IndexOf(name));
        string afterColon = fromName.Substring(fromName.IndexOf(":") + 1);
        string quoted = afterColon.Substring(afterColon.IndexOf("\"") + 1);
        retvalue = quoted.Substring(0, quoted.IndexOf("\""));
      }

      return retvalue;
    }
  }
}
