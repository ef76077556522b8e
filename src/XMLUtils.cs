using System;
using System.Xml;

namespace Device_Controller
{
    public static class XMLUtils
    {
        /// <summary>
        /// An EMV card profile is a card definition whose CardTemplate holds an EMV element; its
        /// text is the chip script. Any other definition, or one that isn't XML, gives String.Empty.
        /// </summary>
        public static string IsEMVCardProfile(string definition)
        {
            XmlDocument definitionXml = new XmlDocument();
            try
            {
                definitionXml.LoadXml(definition.Trim());
            }
            catch (XmlException)
            {
                return String.Empty;
            }

            XmlNode emvNode = definitionXml.SelectSingleNode("descendant::CardTemplate/EMV");
            if (emvNode == null)
            {
                return String.Empty;
            }

            return emvNode.InnerText;
        }
    }
}
