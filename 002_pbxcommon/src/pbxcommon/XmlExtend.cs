/*
 * Adds XmlNode extension helpers that read an attribute value or the inner text of the first XPath
 * match. When the node has no attributes, the attribute is missing or nothing matches, they return
 * the caller's default, which is an empty string unless given.
 */
using System.Xml;

namespace pbxcommon
{
  public static class XmlExtend
  {
    public static string GetAttribute(this XmlNode node, string name, string defaultValue = "")
    {
      if (node.Attributes != null)
      {
        var attribute = node.Attributes[name];
        if (attribute != null)
        {
          return attribute.Value;
        }

        return defaultValue;
      }

      return defaultValue;
    }

    /// <summary>
    /// 获取子标签innerText，子标签不存在时使用默认值
    /// </summary>
    public static string GetSingleNodeText(this XmlNode node, string xpath, string defaultValue = "")
    {
      var childNode = node.SelectSingleNode(xpath);
      if (childNode != null)
      {
        return childNode.InnerText;
      }

      return defaultValue;
    }

  }
}
