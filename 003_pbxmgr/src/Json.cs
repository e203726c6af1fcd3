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
        // Plain text search with no JSON parsing. The value is the first quoted string after the
        // first ':' following the first occurrence of name. A non-string value or a missing quote
        // throws.
        string tmpmsg = msg.Substring(msg.IndexOf(name));
        string tmpmsg2 = tmpmsg.Substring(tmpmsg.IndexOf(":") + 1);
        tmpmsg = tmpmsg2.Substring(tmpmsg2.IndexOf("\"") + 1);
        retvalue = tmpmsg.Substring(0, tmpmsg.IndexOf("\""));
      }

      return retvalue;
    }
  }
}
