/*
 * The contract of a trigger's condition data: each trigger kind's class writes itself to text
 * and XML and reads itself back.
 */
using System;
using System.Text;
using System.Xml;

namespace DALTALIX.Triggers
{
    /// <summary>
    /// The condition data of one trigger kind.
    /// </summary>
    public interface ITriggerData : ICloneable
    {
        void AddToString(StringBuilder builder);
        void AddXml(XmlNode parent);
        void ReadXml(Trigger parent, XmlReader reader);
    }
}
