using System;
using System.Xml;
using System.IO;

namespace FidoKeyManager.Components;

public class Config
{
    /// <summary>
    /// This is a relative name, resolved against the current working directory.
    /// </summary>
    private const string _filename = "config.xml";

    /// <summary>
    /// The element is created before the try, so an invalid name throws to the caller, while file
    /// and XML errors are silently dropped. The node belongs to this XmlDocument, so it can still
    /// be inserted after Load replaces the content.
    /// </summary>
    public static void Save(string name, string value)
    {
        XmlDocument xmlDocument = new XmlDocument();
        var xmlnode = xmlDocument.CreateElement("settings");
        var xmlDimensionNode = xmlDocument.CreateElement(name);
        xmlDimensionNode.InnerText = value;
        xmlnode.AppendChild(xmlDimensionNode);

        try
        {
            if (File.Exists(_filename))
            {
                xmlDocument.Load(_filename);
            }
            var xmlWidthRootNode = xmlDocument.SelectSingleNode("//settings");
            if (xmlWidthRootNode == null)
            {
                xmlDocument.AppendChild(xmlnode);
            }
            else
            {
                var xmlWidthNode = xmlDocument.SelectSingleNode("//settings/" + name);
                if (xmlWidthNode == null)
                {
                    xmlWidthRootNode.AppendChild(xmlDimensionNode);
                }
                else
                {
                    // An unchanged value skips the file write entirely.
                    if (xmlWidthNode.InnerText == value) return;
                    xmlWidthRootNode.ReplaceChild(xmlDimensionNode, xmlWidthNode);
                }
            }
            xmlDocument.Save(_filename);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns "" when the file, the node or the read fails, so a missing setting looks the same as
    /// an empty one.
    /// </summary>
    public static string Load(string name)
    {
        string value = "";
        XmlDocument xmlDocument = new XmlDocument();
        try
        {
            xmlDocument.Load(_filename);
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
