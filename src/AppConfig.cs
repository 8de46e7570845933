/*
 * Reads and writes key/value entries in an XML config file that sits in the application's base
 * directory. SaveConfig loads the fixed file, sets the value attribute of the first add element
 * whose key matches, and saves the file back. The ConfigGetValue overloads look up a key in the
 * fixed file or in a named file, and return an empty string when the key or file is missing or
 * fails to load.
 */
using System;
using System.Xml;

public class AppConfig
{
    public AppConfig()

    {
    }
    /// <summary>
    /// Matching covers add elements anywhere in the document. The file is rewritten even when no
    /// key matched, and no new entry is created.
    /// </summary>
    public static void SaveConfig(string keyname, string value)
    {
        XmlDocument doc = new XmlDocument();
        // A null resolver stops Load from fetching external DTDs or entities.
        doc.XmlResolver = null;
        string exeConfigPath = AppDomain.CurrentDomain.BaseDirectory + "DataBaseUpdate.exe.config";
        doc.Load(exeConfigPath);
        XmlNodeList node = doc.GetElementsByTagName("add");
        for (int i = 0; i < node.Count; i++)
        {
            XmlAttribute xa = node[i].Attributes["key"];
            if (xa != null && xa.Value == keyname)
            {
                xa = node[i].Attributes["value"];
                xa.Value = value;
                break;
            }
        }

        doc.Save(exeConfigPath);
    }



    /// <summary>根据Key键读取程序配置文件里appSettings节点里对应的值</summary>
    /// <param name="appKey">Key键</param>


    public static string ConfigGetValue(string appKey)
    {
        string stringPath = AppDomain.CurrentDomain.BaseDirectory + "DataBaseUpdate.exe.config";
        XmlDocument xDoc = new XmlDocument();
        xDoc.XmlResolver = null;
        try
        {
            //导入指定的xml文件       
            xDoc.Load(stringPath);
            XmlNode xNode;
            //查找<appSettings> 
            xNode = xDoc.SelectSingleNode("//appSettings");
            //查找<add key="appKey">  
            XmlElement xElem1;
            // The leading // searches the whole document rather than only below xNode. If
            // appSettings is absent, xNode is null, and the resulting exception lands in the catch
            // and returns "".
            xElem1 = (XmlElement)xNode.SelectSingleNode("//add[@key='" + appKey + "']");
            if (xElem1 != null) return xElem1.GetAttribute("value");
            else return "";
        }
        catch (Exception e)
        {
            // A missing file, malformed XML, or a key containing a quote that breaks the XPath all
            // end here as "".
            return "";
        }

    }

    /// <summary>
    /// Same lookup as the one-argument overload, but filename is appended directly to the base
    /// directory path.
    /// </summary>
    public static string ConfigGetValue(string appKey, string filename)
    {
        string stringPath = AppDomain.CurrentDomain.BaseDirectory + filename;
        XmlDocument xDoc = new XmlDocument();
        xDoc.XmlResolver = null;
        try
        {
            //导入指定的xml文件       
            xDoc.Load(stringPath);
            XmlNode xNode;
            //查找<appSettings> 
            xNode = xDoc.SelectSingleNode("//appSettings");
            //查找<add key="appKey">  
            XmlElement xElem1;
            xElem1 = (XmlElement)xNode.SelectSingleNode("//add[@key='" + appKey + "']");
            if (xElem1 != null) return xElem1.GetAttribute("value");
            else return "";
        }
        catch (Exception e)
        {
            return "";
        }
    }
}
