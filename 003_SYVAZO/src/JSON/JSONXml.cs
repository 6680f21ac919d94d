/*
 * Converts a parsed JSON object or array into an XmlDocument so that XPath queries can run over
 * it, then maps the matching elements back to the JSON objects they came from. Public ToXml clears
 * the element-to-object map and builds a root element. It then passes each key or array item to
 * Add, which recurses through nested objects and arrays and turns each key into a legal element
 * name. SelectSingleNode and SelectNodes rebuild the document on every call, so the map always
 * refers to the elements of the document just queried. ToString serialises a freshly built
 * document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
//Xml -------------------
using SYVAZO.Utilities;

namespace SYVAZO.JSON
{
public class JSONXml
{
    public const string DefaultDocumentElementName="jsondoc";
    public const string DefaultArrayElementName="json";    
    /// <summary>
    /// Put in place of each character that cannot appear at its position in an element name, and
    /// returned on its own for a null or empty key.
    /// </summary>
    public const string Replacement="_";
    
    /// <summary>
    /// Root value; ToXml passes anything that is not a JSONObject to the array overload through an
    /// as-cast.
    /// </summary>
    protected object _json;
    /// <summary>
    /// Keyed by element instance. ToXml empties it, then adds an entry for each object element it
    /// builds.
    /// </summary>
    protected Dictionary<XmlElement,JSONObject> _objectMap=new Dictionary<XmlElement,JSONObject>();
    /// <summary>
    /// Name given to each top-level item of an array root; it is used as given, without going
    /// through MakeValidXmlElementName.
    /// </summary>
    protected string _arrayElementName=DefaultArrayElementName;

    public JSONXml(object json)
    {
        _json=json;
    }

    public JSONXml(JSONObject json) : this((object)json)
    {
    }

    public JSONXml(JSONArray json, string arrayElementName=DefaultArrayElementName) : this((object)json)
    {
        _arrayElementName=arrayElementName;
    }
    
    #region Static Stuff
    /// <summary>
    /// Accepts ASCII letters, underscore and the listed code point ranges, following the XML
    /// name-start rules; digits, '-' and '.' are allowed only after the first character, through
    /// ValidNameChar.
    /// </summary>
    static bool ValidNameStartChar(int c)
    {
        if (c.CompareTo('A')>=0 && c.CompareTo('Z')<=0) return true;
        if (c.CompareTo('a')>=0 && c.CompareTo('z')<=0) return true;
        if (c.CompareTo('_')==0) return true;
        if (
            (c>=0xC0 && c<=0xD6) || 
            (c>=0xD8 && c<=0xF6) || 
            (c>=0xF8 && c<=0x2FF) || 
            (c>=0x370 && c<=0x37D) || 
            (c>=0x37F && c<=0x1FFF) || 
            (c>=0x200C && c<=0x200D) || 
            (c>=0x2070 && c<=0x218F) || 
            (c>=0x2C00 && c<=0x2FEF) || 
            (c>=0x3001 && c<=0xD7FF) || 
            (c>=0xF900 && c<=0xFDCF) || 
            (c>=0xFDF0 && c<=0xFFFD) ||
            (c>=0x10000 && c<=0xEFFFF)
            ) return true;                                                            
        return false;
    }
    
    /// <summary>
    /// Widens the start set with digits, '-', '.', middle dot and two combining ranges.
    /// </summary>
    static bool ValidNameChar(int c)
    {
        if (ValidNameStartChar(c)) return true;
        if (c.CompareTo('-')==0) return true;
        if (c.CompareTo('.')==0) return true;
        if (c.CompareTo('0')>=0 && c.CompareTo('9')<=0) return true;
        if (
            (c==0xB7) || 
            (c>=0x0300 && c<=0x036F) || 
            (c>=0x203F && c<=0x2040)
           ) return true;                                                
        return false;
    }
    
    /// <summary>
    /// Null or empty is invalid; the first character passes the loop as well, because every start
    /// character is also a name character.
    /// </summary>
    public static bool IsValidXmlElementName(string elementName)
    {
        if (string.IsNullOrEmpty(elementName)) return false;
        if (!ValidNameStartChar(elementName[0])) return false;
        foreach(char c in elementName)
        {
            if (!ValidNameChar(c)) return false;
        }
        return true;
    }
    
    /// <summary>
    /// Replaces each offending character instead of dropping it. Example: in "1st name", '1' fails
    /// the start test and ' ' fails the name test, giving "_st_name".
    /// </summary>
    public static string MakeValidXmlElementName(string elementName, string replacement)
    {
        string valid="";
        if (string.IsNullOrEmpty(elementName)) return replacement;
        if (!ValidNameStartChar(elementName[0])) valid+=replacement;
        else valid+=elementName[0].ToString();
        
        for(int i=1;i<elementName.Length;i++)        
        {
            if (!ValidNameChar(elementName[i])) valid+=replacement;
            else valid+=elementName[i].ToString();
        }        
        return valid;
    }
    #endregion
    
    /// <summary>
    /// An array makes no element of its own: each item is added under the same name, so {"a":[1,2]}
    /// becomes &lt;a&gt;1&lt;/a&gt;&lt;a&gt;2&lt;/a&gt;, and nested arrays flatten the same way. An
    /// object becomes an element registered in _objectMap with one child per key; a scalar becomes
    /// text through ToString, and null leaves the element empty.
    /// </summary>
    protected void Add(XmlNode parentNode, string name, object value)
    {
        if (value is JSONArray array)
        {
            for(int i=0;i<array.Count;i++)
                Add(parentNode, name, array[i]);
                
            return;
        }
        XmlElement el=parentNode.OwnerDocument.CreateElement(name);
        parentNode.AppendChild(el);
        if (value is JSONObject json)
        {
            _objectMap.Add(el, json);
            IDictionaryEnumerator en=json.GetEnumerator();
            while(en.MoveNext())
            {
                Add(el, MakeValidXmlElementName(en.Key as string, Replacement), en.Value);
            }
            
        }
        else if (value!=null) el.InnerText=value.ToString();            
    }
    
    protected XmlDocument ToXml(JSONObject json, string documentElementLocalName=DefaultDocumentElementName)
    {
        XmlDocument doc=new XmlDocument();
        // The root name is sanitised too, so an empty name yields an element called "_".
        XmlElement root=doc.CreateElement(MakeValidXmlElementName(documentElementLocalName, Replacement));
        doc.AppendChild(root);    
        IDictionaryEnumerator en=json.GetEnumerator();
        while(en.MoveNext())
        {
            Add(root, MakeValidXmlElementName(en.Key as string, Replacement), en.Value);
        }
        
        return doc;
    }
    
    protected XmlDocument ToXml(JSONArray json, string documentElementLocalName=DefaultDocumentElementName)
    {
        XmlDocument doc=new XmlDocument();
        XmlElement root=doc.CreateElement(MakeValidXmlElementName(documentElementLocalName, Replacement));
        doc.AppendChild(root);
        // The whole array goes through Add, so each item becomes a sibling under root named
        // _arrayElementName.
        Add(root, _arrayElementName, json);
        return doc;
    }
    
    public XmlDocument ToXml(string documentElementLocalName=DefaultDocumentElementName)
    {
        // Cleared first because its keys are element instances from the previous document, which
        // can never match again.
        _objectMap.Clear();
        if (_json is JSONObject json)
            return ToXml(json, documentElementLocalName);
        else
            return ToXml(_json as JSONArray, documentElementLocalName);
    }
    
    public JSONObject SelectSingleNode(string xPath)
    {
        // The XPath runs relative to the root element of a freshly built document. Only a matched
        // element that came from a JSONObject is returned, so hits on scalar elements, text or
        // attributes give null.
        XmlNode node=ToXml().DocumentElement.SelectSingleNode(xPath);
        XmlElement element=node as XmlElement;
        if (element==null || !_objectMap.ContainsKey(element)) return null;
        return _objectMap[element];
    }
    
    public JSONArray SelectNodes(string xPath)
    {
        JSONArray array=new JSONArray();
        XmlNodeList nodes=ToXml().DocumentElement.SelectNodes(xPath);
        foreach(XmlNode node in nodes)
        {
            // A non-object match adds a null placeholder, so the result keeps one entry per
            // matched node, in node order.
            if (node is XmlElement element && _objectMap.ContainsKey(element))
                array.Put(_objectMap[element]);            
            else
                array.Put((string)null);                
        }
        return array;
    }

    public override string ToString()
    {
        using (Utf8StringWriter sw = new Utf8StringWriter())
        {
            using (XmlWriter xw = XmlWriter.Create(sw))
            {
                ToXml().WriteTo(xw);
                // Flushing before reading the builder makes sure output still buffered in the
                // XmlWriter is included.
                xw.Flush();
                return sw.GetStringBuilder().ToString();
            }
        }
    }

    public string ToString(string documentElementLocalName)
    {
        using (Utf8StringWriter sw = new Utf8StringWriter())
        {
            using (XmlWriter xw = XmlWriter.Create(sw))
            {
                ToXml(documentElementLocalName).WriteTo(xw);
                xw.Flush();
                return sw.GetStringBuilder().ToString();
            }
        }
    }
}
}
