/*
 * Pairs an ID reference with an order number and writes it as an IDItem element. Missing order
 * values fall back to int.MaxValue, which sorts last. Merge combines two references to the same ID
 * by keeping the lower order. A non-empty list is written under a NetworkEnvironmentRelationList
 * element, and an empty list writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Base;
using DALTALIX.Log;
using DALTALIX.Utils;

namespace DALTALIX
{
    public class OrderedIDRef
    {

        public OrderedIDRef()
        {
            // int.MaxValue matches the fallback in ReadXml, so an unset order reads back
            // unchanged.
            Order = int.MaxValue;
            ID = String.Empty;
        }

        public OrderedIDRef(int order, string idRef)
        {
            Order = order;
            ID = idRef;
        }

        public OrderedIDRef(OrderedIDRef source)
        {
            Order = source.Order;
            ID = source.ID;
        }

        public int Order { get; set; }
        public String ID { get; set; }

        public XmlNode AddXml(XmlNode parent)
        {
            XmlNode elem = XmlHelper.AddElement("IDItem", null, parent, null);

            XmlHelper.AddAttribute<string>("IDRef", ID, elem);
            XmlHelper.AddAttributeAsInt("Order", Order, elem);

            return elem;
        }

        /// <summary>
        /// Expects the reader on an IDItem element and reads only its attributes; child content is
        /// not consumed.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            ID = XmlHelper.ReadAttributeAsString(reader, "IDRef", String.Empty);
            Order = XmlHelper.ReadAttributeAsInt(reader, "Order", int.MaxValue);
        }

        /// <summary>
        /// Returns the first reference whose ID matches by Helper.IdEqual, or null when none does.
        /// </summary>
        public static OrderedIDRef Find(List<OrderedIDRef> list, string id)
        {
            foreach (OrderedIDRef x in list)
            {
                if (Helper.IdEqual(x.ID, id))
                    return x;
            }
            return null;
        }

        public const string XML_NETWORK_ENV_REF_LIST = "NetworkEnvironmentRelationList";

        /// <summary>
        /// Copy the first reference and keep the smaller of the two orders
        /// </summary>
        public static OrderedIDRef Merge(OrderedIDRef idRefA, OrderedIDRef idRefB)
        {
            // Example: A with order 5 and B with order 2 give A's ID with order 2. Neither input
            // is changed.
            OrderedIDRef merge = new OrderedIDRef(idRefA);

            if (merge.Order > idRefB.Order)
                merge.Order = idRefB.Order;

            return merge;
        }

        public static void AddXmlList(List<OrderedIDRef> list, XmlNode parentNode)
        {
            // An empty list adds no wrapper element at all.
            if (list.Count > 0)
            {
                XmlNode root = XmlHelper.AddElement(XML_NETWORK_ENV_REF_LIST, null, parentNode, null);

                foreach (OrderedIDRef myid in list)
                {
                    myid.AddXml(root);
                }
            }
        }
    }
}
