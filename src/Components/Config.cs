/*
 * Stores string settings as child elements of a settings element in config.xml, which is resolved
 * against the current directory. Save loads the file if it exists, adds or replaces the named
 * element and writes the file back; Load reads one value. Both methods swallow every exception
 * inside their try blocks, so failures are silent.
 */
using System;
using System.Xml;
using System.IO;

namespace FidoKeyManager.Components;

public class Config
{
    private const string _filename = "config.xml";

    public static void Save(string name, string value)
    {
        XmlDocument xmlDocument = new XmlDocument();
        var newSettingsNode = xmlDocument.CreateElement("settings");
        var newNode = xmlDocument.CreateElement(name);
        newNode.InnerText = value;
        newSettingsNode.AppendChild(newNode);

        try
        {
            if (File.Exists(_filename))
            {
                xmlDocument.Load(_filename);
            }
            var settingsNode = xmlDocument.SelectSingleNode("//settings");
            if (settingsNode == null)
            {
                // With no settings element, the prepared settings element, which already holds the
                // new value, is added as the root.
                xmlDocument.AppendChild(newSettingsNode);
            }
            else
            {
                var oldNode = xmlDocument.SelectSingleNode("//settings/" + name);
                if (oldNode == null)
                {
                    settingsNode.AppendChild(newNode);
                }
                else
                {
                    // An unchanged value returns before saving, so the file isn't rewritten.
                    if (oldNode.InnerText == value) return;
                    settingsNode.ReplaceChild(newNode, oldNode);
                }
            }
            xmlDocument.Save(_filename);
        }
        catch (Exception)
        {
        }
    }

    public static string Load(string name)
    {
        string value = "";
        XmlDocument xmlDocument = new XmlDocument();
        try
        {
            xmlDocument.Load(_filename);
            // A missing file, a missing element or any error leaves the result as an empty string.
            if (xmlDocument.SelectSingleNode("//settings/" + name) is XmlNode xmlNode)
            {
                value = xmlNode.InnerText;
            }
        }
        catch (Exception)
        {
        }
        return value;
    }
}
