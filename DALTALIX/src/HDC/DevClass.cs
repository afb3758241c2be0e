/*
 * Device setup classes as the framework lists them for scripts: the class name, its description,
 * its class GUID and whether a device of the class is present. ReadXml reads a DeviceClassList
 * reply, one DeviceClass element per class, the way Device.ReadXml reads a DeviceList.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace DALTALIX.HDC
{
	public static class DevClass
	{
		public class Info
		{
			public string sName;
			public string sDescription;
			public Guid gClassGuid;
			public bool bDevicePresent;

			public void ReadXml(XmlReader reader)
			{
				sName = XmlHelper.ReadAttributeAsString(reader, "Name", string.Empty);
				sDescription = XmlHelper.ReadAttributeAsString(reader, "Description", string.Empty);
				gClassGuid = XmlHelper.ReadAttributeAsGuid(reader, "ClassGuid", Guid.Empty);
				bDevicePresent = XmlHelper.ReadAttributeAsBool(reader, "Present", false);
			}

			/// <summary>
			/// Adds one Info per DeviceClass element under DeviceClassList; a reply without the
			/// list adds nothing.
			/// </summary>
			public static void ReadXml(string xml, List<Info> list)
			{
				bool found;

				using (XmlReader listReader = XmlHelper.FindElement(xml, "DeviceClassList", out found))
				{
					if (found)
					{
						using (XmlReader reader = listReader.ReadSubtree())
						{
							if (reader.ReadToDescendant("DeviceClass"))
							{
								do
								{
									Info info = new Info();
									info.ReadXml(reader);
									list.Add(info);
								} while (reader.ReadToNextSibling("DeviceClass"));
							}
						}
					}
				}
			}
		}
	}
}
