/*
 * Captures the identity of one network configuration component in a plain object and writes it out
 * as an XML element. The first constructor asks the component interface for its id, instance GUID,
 * display name, characteristics, bind name, PnP device node id and class GUID. It then turns the
 * class GUID into a class name through SetupAPI and keeps the first failing HRESULT in error. The
 * other constructors build or copy an instance without native calls, and AddXml renders the stored
 * values, decoding Flags through CharacteristicsTags.
 */
using System;
using System.Text;
using System.Xml;

namespace DALTALIX.Diagnostics
{
	/// <summary>
	/// Binding Information of a Network Adapter
	/// </summary>
	public class BindingInfo : ICloneable
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BindingInfo"/> class.
		/// </summary>
		/// <param name="pncc">The network configuration component.</param>
		public BindingInfo(NetCfg.INetCfgComponent pncc)
		{
			int hr;
			string s;
			string displayName;
			Guid guid=new Guid();
			Guid cguid=new Guid();//Class Guid
			int counter=0;

			hr=(int)pncc.GetId(out s);

			// error starts at 0, so the error==0 test keeps only the first non-zero HRESULT; a
			// later failing call never overwrites an earlier one.
			if (hr!=0 && error==0) error=hr;
			
			hr=(int)pncc.GetInstanceGuid(ref guid);
			if (hr!=0 && error==0) error=hr;

			hr=(int)pncc.GetDisplayName(out displayName);
			if (hr!=0 && error==0) error=hr;


			hr=(int)pncc.GetCharacteristics(out counter);

			// GetId is queried a second time, and the s from this call is the value stored in Id.
			hr=(int)pncc.GetId(out s);
			if (hr!=0 && error==0) error=hr;

			string s1;
			hr=(int)pncc.GetBindName(out s1);
			if (hr!=0 && error==0) error=hr;

			string v;
			hr = (int)pncc.GetPnpDevNodeId(out v);
			// One specific HRESULT from GetPnpDevNodeId is left out of error, so a component that
			// returns it does not mark the whole object as failed.
			if (hr != 0 && error == 0 && hr != unchecked((int)0x80004001))
				error = hr;

			//get them from source

			Id=s;
			IdGuid=guid;
			DisplayName=displayName;
			Flags=counter;
			BindName=s1;
			PNPDevId = v;


			// ClassGuid and ClassName are assigned only when this call succeeds; when it fails
			// ClassName stays null.
			hr=(int)pncc.GetClassGuid(out cguid);
			if (hr!=0 && error==0) error=hr;

			if (hr==0)
			{
				ClassGuid=cguid;
				int nSize=0;
				StringBuilder s2=new StringBuilder();

				// The first call passes a zero-size buffer so SetupDiClassNameFromGuid reports the
				// needed length in nSize, and the second call repeats it with a builder of that
				// capacity; if nSize stays 0, ClassName becomes an empty string.
				DALTALIX.Native.Win32.setupapi.SetupDiClassNameFromGuid(ref cguid,s2,nSize,ref nSize);
					
				if (nSize>0)
				{
					s2=new StringBuilder(nSize);
					DALTALIX.Native.Win32.setupapi.SetupDiClassNameFromGuid(ref cguid,s2,nSize,ref nSize);
				}
				ClassName=s2.ToString();

			}

		}

		/// <summary>
		/// Builds an instance from supplied values without native calls; BindName and PNPDevId stay
		/// null and error stays 0, so AddXml leaves those three attributes out.
		/// </summary>
		public BindingInfo(string id,Guid guid,string name,int flags,Guid classGuid,string className)
		{

			Id=id;
			IdGuid=guid;
			DisplayName=name;
			Flags=flags;
			ClassGuid=classGuid;
			ClassName=className;
			
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BindingInfo"/> class.
		/// </summary>
		/// <param name="source">The source.</param>
		public BindingInfo(BindingInfo source)
		{
			// error is not copied, so a copy always reports 0 even when the source recorded a
			// failure.
			Id=source.Id;
			IdGuid=source.IdGuid;
			DisplayName=source.DisplayName;
			ClassGuid=source.ClassGuid;
			ClassName=source.ClassName;
			Flags=source.Flags;
			PNPDevId = source.PNPDevId;
			BindName = source.BindName;
		}
		
		/// <summary>
		/// Returns a member-by-member copy made by the copy constructor, so the clone also has
		/// error reset to 0.
		/// </summary>
		public object Clone()
		{
			BindingInfo obj=new BindingInfo(this);
			return obj;
		}

		/// <summary>
		/// Gets or sets the error.
		/// </summary>
		/// <value>The error.</value>
		public int error { set; get; }

		/// <summary>
		/// Gets or sets the id.
		/// </summary>
		/// <value>The id.</value>
		public string Id { set; get; }

		/// <summary>
		/// Gets or sets the id GUID.
		/// </summary>
		/// <value>The id GUID.</value>
		public Guid IdGuid { set; get; }

		/// <summary>
		/// Gets or sets the display name.
		/// </summary>
		/// <value>The display name.</value>
		public string DisplayName { set; get; }

		/// <summary>
		/// Gets or sets the class GUID.
		/// </summary>
		/// <value>The class GUID.</value>
		public Guid ClassGuid { set; get; }

		/// <summary>
		/// Gets or sets the name of the class.
		/// </summary>
		/// <value>The name of the class.</value>
		public string ClassName { set; get; }

		/// <summary>
		/// Gets or sets the flags.
		/// </summary>
		/// <value>The flags.</value>
		public int Flags { set; get; }

		/// <summary>
		/// Gets or sets the PNP dev id.
		/// </summary>
		/// <value>The PNP dev id.</value>
		public string PNPDevId { set; get; }

		/// <summary>
		/// Gets or sets the name of the bind.
		/// </summary>
		/// <value>The name of the bind.</value>
		public string BindName { set; get; }

		/// <summary>
		/// Appends a child element named elementName under parent and returns it. Guids use the "B"
		/// format, which wraps them in braces, and Flags is written as lowercase hex, so a Flags
		/// value of 20 is written as 0x14.
		/// </summary>
		public XmlNode AddXml(XmlNode parent, string elementName)
		{
			XmlNode node = XmlHelper.AddElement(elementName, string.Empty, parent, null);

			// Error is written only when non-zero, and BindName and PNPDevId only when non-empty,
			// so their absence means success or no value.
			if (this.error != 0) XmlHelper.AddAttributeAsInt("Error", this.error, node);
			XmlHelper.AddAttribute("ID", this.Id, node);
			XmlHelper.AddAttribute("DisplayName", this.DisplayName, node);
			XmlHelper.AddAttribute("Guid", this.IdGuid.ToString("B"), node);
			XmlHelper.AddAttribute("Flags", "0x" + this.Flags.ToString("x"), node);
			XmlHelper.AddAttribute("Flags_Str", TagList.Mask(BindingInfo.CharacteristicsTags, this.Flags), node);
			if (!System.String.IsNullOrEmpty(this.BindName)) XmlHelper.AddAttribute("BindName", this.BindName, node);
			if (!System.String.IsNullOrEmpty(this.PNPDevId)) XmlHelper.AddAttribute("PNPDevId", this.PNPDevId, node);
			XmlHelper.AddAttribute("ClassName", this.ClassName, node);
			XmlHelper.AddAttribute("ClassGuid", this.ClassGuid.ToString("B"), node);

			return node;
		}
		#region - Tags -
		/// <summary>
		/// Labels for each characteristics bit; AddXml passes this table with Flags to TagList.Mask
		/// to produce the Flags_Str attribute.
		/// </summary>
		public static TagList[] CharacteristicsTags = new TagList[]{
				new TagList(0x01, "Virtual"),
				new TagList(0x02, "Software Enumerated"),
				new TagList(0x04, "Physical"),
				new TagList(0x08, "Hidden"),
				new TagList(0x10, "No Service"),
				new TagList(0x20, "Not User Removable"),
				new TagList(0x40, "Multiport"),
				new TagList(0x80, "Has UI"),
				new TagList(0x100, "Single"),
				new TagList(0x400, "Filter"),
				new TagList(0x1000, "Dont Expose Lower"),
				new TagList(0x2000, "Hide Binding"),
				new TagList(0x4000, "NDIS Portocol"),
				new TagList(0x20000, "Fixed Binding"),
				new TagList(0x40000, "LW Filter"),
				};
		#endregion
	}
}
