/*
 * Holds one bundle launch condition read from an XML element: the condition expression and the
 * message to show when it fails.
 */
using System;
using System.Xml.Linq;

namespace Wix.ManagedBA
{
    public class BundleCondition
    {
        public string Condition { get; private set; }
        public string Message { get; private set; }

        public BundleCondition(XElement element)
        {
            Condition = element.Attribute("Condition").Value;
            Message = element.Attribute("Message").Value;
        }
    }
}
