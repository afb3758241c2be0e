/*
 * Translates a named setting and its source XML into a policy group document plus the policy's
 * type, name, id and version. TranslateSetting picks a translator by case-insensitive type name;
 * most translators copy fragments out of the input with XmlReader, drop them into a fixed template
 * by replacing %%...%% tokens, then append the raw input as OriginalInput. The startup location
 * translator instead parses values into a BootLocation and builds the document node by node. Blank
 * names, ids and versions get defaults such as a new GUID or the current UTC timestamp, while the
 * file and registry translators return an error code for a missing id or version.
 */
using System;
using System.Xml;
using DALTALIX;
using DALTALIX.Policy;
using DALTALIX.Resource.Properties;

namespace DALTALIX {
	public static class PolicyTranslation {
		public const string SETTING_OWNER = "ZoneSettings";

		/// <summary>
		/// Setting type names TranslateSetting accepts, compared ignoring case.
		/// </summary>
		public const string SETTING_SECURITY = "Security";
		public const string SETTING_NETWORK_BOOT_LOCATION = "StartupLocation";
		public const string SETTING_ASSIGNED_BOOT_LOCATION = "AssignedStartupLocation";
		public const string SETTING_FILE_PROTECTION = "File Protection";
		public const string SETTING_REG_PROTECTION = "Registry Protection";
		public const string SETTING_NETWORK_ADAPTER_DEFINITION = "Network Adapter Definition";


		/// <summary>
		/// Each %%...%% token is replaced as plain text with String.Replace, so the resulting
		/// string must still parse as XML when LoadXml reads it. The list token's spelling must
		/// match the one TranslateNetworkAdapterDefinition replaces, or it stays in the output as
		/// text.
		/// </summary>
		private const string networkAdapterDefinitionDoc = @"<?xml version='1.0' encoding='utf-8'?>
<ESMPolicyGroup xmlns='http://www.novell.com/XSD/DALTALIX'
                xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'
                SessionTag='ZSettings'
                >
  <ESMPolicy xsi:type='TCNetworkAdapterDefinitionArray'
             ID='%%ID%%'
             Version='%%VERSION%%'
             Name='%%NAME%%'
             DateCreated='%%TIMESTAMP%%'
             DateModified='%%TIMESTAMP%%'
             ApplyAsDefaultPolicy='true'
             Inheritable='false'
             >
    %%NETWORK_ADAPTER_DEFINTION_LIST%%
  </ESMPolicy>
</ESMPolicyGroup>";

		/// <summary>
		/// CSD and ShowNotifyIcon take XmlConvert booleans; the two list tokens take the
		/// OverrideList and UninstallList elements copied whole from the input, or nothing.
		/// </summary>
		private const string securityDoc = @"<?xml version='1.0' encoding='utf-8'?>
<ESMPolicyGroup xmlns='http://www.novell.com/XSD/DALTALIX'
                xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'
                SessionTag='ZSettings'
                >
  <ESMPolicy xsi:type='TCSecurityPolicy'
             ID='%%ID%%'
             Version='%%VERSION%%'
             Name='%%NAME%%'
             DateCreated='%%TIMESTAMP%%'
             DateModified='%%TIMESTAMP%%'
             ApplyAsDefaultPolicy='true'
             CSD='%%CSD%%'
             ShowNotifyIcon='%%NOTIFYICON%%'
             Inheritable='false'
             >
    %%OVERRIDE_LIST%%
    %%UNINSTALL_LIST%%
  </ESMPolicy>
</ESMPolicyGroup>";

		/// <summary>
		/// The list tokens take the ProtectionList and ProcessList elements copied from the input.
		/// </summary>
		private const string fileProtectDoc = @"<?xml version='1.0' encoding='utf-8'?>
<ESMPolicyGroup xmlns='http://www.novell.com/XSD/DALTALIX'
                xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'
                SessionTag='ZSettings'
                >
  <ESMPolicy xsi:type='TCFileProtection'
             ID='%%ID%%'
             Version='%%VERSION%%'
             Name='%%NAME%%'
             DateCreated='%%TIMESTAMP%%'
             DateModified='%%TIMESTAMP%%'
             ApplyAsDefaultPolicy='true'
             Inheritable='false'
             >
    %%PROTECTION_LIST%%
    %%PROCESS_LIST%%
  </ESMPolicy>
</ESMPolicyGroup>";

		/// <summary>
		/// The single list token takes the RegKeyList element, or nothing when the input lacks one.
		/// </summary>
		private const string regProtectDoc = @"<?xml version='1.0' encoding='utf-8'?>
<ESMPolicyGroup xmlns='http://www.novell.com/XSD/DALTALIX'
                xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'
                SessionTag='ZSettings'
                >
  <ESMPolicy xsi:type='TCRegistryProtection'
             ID='%%ID%%'
             Version='%%VERSION%%'
             Name='%%NAME%%'
             DateCreated='%%TIMESTAMP%%'
             DateModified='%%TIMESTAMP%%'
             ApplyAsDefaultPolicy='true'
             Inheritable='false'
             >
    %%REG_KEY_LIST%%
  </ESMPolicy>
</ESMPolicyGroup>";

		/// <summary>
		/// Pairs each setting type with a tag number that TypeToPolicyType feeds to
		/// PolicyConst.PolicyTypeTag to get the policy type name.
		/// </summary>
		public static TagList[] SETTINGS_LIST = new TagList[] { 
            new TagList( 9, SETTING_SECURITY ),
            new TagList( 22, SETTING_NETWORK_BOOT_LOCATION ),
            new TagList( 23, SETTING_ASSIGNED_BOOT_LOCATION ),
            new TagList( 24, SETTING_FILE_PROTECTION ),
            new TagList( 25, SETTING_REG_PROTECTION ),
            new TagList( 27, SETTING_NETWORK_ADAPTER_DEFINITION )
        };

		/// <summary>
		/// Two lookups: setting name to tag number, then tag number to policy type. A first result
		/// of 0, the same value passed as the third argument, stops early with an empty string.
		/// </summary>
		public static string TypeToPolicyType( string type ) {
			int index = TagList.Find( SETTINGS_LIST, type, 0 );
			if ( index == 0 ) return string.Empty;
			return TagList.Find( PolicyConst.PolicyTypeTag, index );
		}

		/// <summary>
		/// Dispatches on type ignoring case; both startup location names share
		/// TranslateBootLocation, which tells them apart. An unknown type returns 50 with every out
		/// value empty; otherwise the translator's own code comes back, 0 on success.
		/// </summary>
		public static int TranslateSetting( string type, string sourceName, string sourceId, string sourceVersion,
			string xml,
			out string policyType, out string name, out string id, out string version, out string translatedXml ) {

			int err = 50;
			policyType = string.Empty; id = string.Empty;
			version = string.Empty; name = string.Empty;
			translatedXml = string.Empty;

			if ( string.Compare( type, SETTING_SECURITY, true ) == 0 ) {
				err = TranslateSecuritySetting( type, sourceName, sourceId, sourceVersion, xml,
					out policyType, out name, out id, out version, out translatedXml );
			} else if ( string.Compare( type, SETTING_NETWORK_BOOT_LOCATION, true ) == 0 ) {
				err = TranslateBootLocation( type, sourceName, sourceId, sourceVersion, xml,
					out policyType, out name, out id, out version, out translatedXml );
			} else if ( string.Compare( type, SETTING_ASSIGNED_BOOT_LOCATION, true ) == 0 ) {
				err = TranslateBootLocation( type, sourceName, sourceId, sourceVersion, xml,
					out policyType, out name, out id, out version, out translatedXml );
			} else if ( string.Compare( type, SETTING_FILE_PROTECTION, true ) == 0 ) {
				err = TranslateProtectedFiles( type, sourceName, sourceId, sourceVersion, xml,
					out policyType, out name, out id, out version, out translatedXml );
			} else if ( string.Compare( type, SETTING_REG_PROTECTION, true ) == 0 ) {
				err = TranslateProtectedReg( type, sourceName, sourceId, sourceVersion, xml,
					out policyType, out name, out id, out version, out translatedXml );
			} else if ( string.Compare( type, SETTING_NETWORK_ADAPTER_DEFINITION, true ) == 0 ) {
				err = TranslateNetworkAdapterDefinition( type, sourceName, sourceId, sourceVersion, xml,
					out policyType, out name, out id, out version, out translatedXml );
			}

			return err;
		}

		/// <summary>
		/// Tries XmlHelper.FindElementWithNS first and, when that reports no match, disposes its
		/// reader and retries with XmlHelper.FindElement. The caller owns the returned reader and
		/// disposes it whether or not result is true.
		/// </summary>
		private static XmlReader LocalFindElement( string xml, string elemName, out bool result ) {
			XmlReader r = XmlHelper.FindElementWithNS( xml, elemName, out result );
			if ( result == false ) {
				r.Dispose();
				r = XmlHelper.FindElement( xml, elemName, out result );
			}
			return r;
		}

		/// <summary>
		/// Fills a blank id with a new GUID in format N (32 hex digits, no hyphens), a blank
		/// version with the current UTC timestamp and a blank name with a fixed label, then copies
		/// the TCNetworkAdapterDefinitionArray element into the template.
		/// </summary>
		private static int TranslateNetworkAdapterDefinition( string type, string sourceName, string sourceId, string sourceVersion,
			string sourceXml, out string policyType, out string name, out string id, out string version,
			out string translatedXml ) {
			policyType = "TCNetworkAdapterDefinitionArray";
			sourceId = string.IsNullOrEmpty( sourceId ) ? Guid.NewGuid().ToString( "N" ) : sourceId;
			id = sourceId;
			translatedXml = string.Empty;


			// The stripped input is used both for the search below and as the stored
			// OriginalInput.
			sourceXml = XmlHelper.RemoveNameSpaceFromXml( "xmlns=\"http://www.novell.com/XSD/DALTALIX\"", sourceXml );

			string ts = XmlHelper.XmlDateTime( DateTime.UtcNow );
			version = sourceVersion.IsBlank() ? ts : sourceVersion;

			name = sourceName.IsBlank() ? "Adapter Settings" : sourceName;

			if ( string.IsNullOrEmpty( sourceId ) ) return 6;
			if ( string.IsNullOrEmpty( version ) ) return 6;

			string networkAdapterDefinitionList = string.Empty;

			if ( !string.IsNullOrEmpty( sourceXml ) ) {
				bool hr;
				// ReadOuterXml returns the element with its own tags, so a whole
				// TCNetworkAdapterDefinitionArray element ends up nested inside ESMPolicy; without
				// a match the token becomes empty.
				using (XmlReader r = LocalFindElement( sourceXml, "TCNetworkAdapterDefinitionArray", out hr )) {
					if ( hr == true ) {
						networkAdapterDefinitionList = r.ReadOuterXml();
					}
				}
			}

			string doc = networkAdapterDefinitionDoc.Replace( "%%ID%%", System.Security.SecurityElement.Escape( id ) )
				.Replace( "%%VERSION%%", System.Security.SecurityElement.Escape( version ) ).Replace( "%%NAME%%", System.Security.SecurityElement.Escape( name ) )
				.Replace( "%%TIMESTAMP%%", ts )
				.Replace( "%%NETWORK_ADAPTER_DEFINTION_LIST%%", networkAdapterDefinitionList );
			XmlDocument x = new XmlDocument();
			// LoadXml throws XmlException if the substituted text does not leave well-formed XML;
			// nothing here catches it.
			x.LoadXml( doc );

			// LastChild is the ESMPolicyGroup root, as the XML declaration is the first child, so
			// OriginalInput is placed under the root beside ESMPolicy.
			XmlHelper.AddElement( "OriginalInput", sourceXml, x.LastChild, null );
			translatedXml = x.OuterXml;

			return 0;
		}

		/// <summary>
		/// doCSD starts true, so with no input or no TCSecuritySettings element CSD is written as
		/// true; once the element exists a missing CSD attribute reads as false. ShowNotifyIcon is
		/// false in every missing case.
		/// </summary>
		private static int TranslateSecuritySetting( string type, string sourceName, string sourceId, string sourceVersion,
			string xml, out string policyType, out string name, out string id, out string version,
			out string translatedXml ) {
			policyType = string.Empty; id = string.Empty; name = string.Empty; translatedXml = string.Empty;
			bool doCSD = true;
			bool showIcon = false;
			string uninstallList = string.Empty;
			string overrideList = string.Empty;

			policyType = "TCSecurityPolicy";

			if ( !string.IsNullOrEmpty( xml ) ) {
				bool hr;
				using (XmlReader overrideReader = LocalFindElement( xml, "OverrideList", out hr )) {
					if ( hr == true ) {
						overrideList = overrideReader.ReadOuterXml();
					}
				}
				using (XmlReader uninstallReader = LocalFindElement( xml, "UninstallList", out hr )) {
					if ( hr == true ) {
						uninstallList = uninstallReader.ReadOuterXml();
					}
				}
				using (XmlReader secSettingsReader = LocalFindElement( xml, "TCSecuritySettings", out hr )) {
					if ( hr == true ) {
						doCSD = XmlHelper.ReadAttributeAsBool( secSettingsReader, "CSD", false );
						showIcon = XmlHelper.ReadAttributeAsBool( secSettingsReader, "ShowNotifyIcon", false );
					}
				}
			}

			// Unlike the file and registry translators, a blank id here is replaced with a new
			// GUID instead of returning an error.
			name = sourceName.IsBlank() ? "Security Settings" : sourceName;
			id = sourceId.IsBlank() ? Guid.NewGuid().ToString( "N" ) : sourceId;

			string ts = XmlHelper.XmlDateTime( DateTime.UtcNow );
			version = sourceVersion.IsBlank() ? ts : sourceVersion;

			// XmlConvert.ToString gives lowercase true or false, the form XML Schema booleans use;
			// one timestamp fills DateCreated, DateModified and, without a source version,
			// Version.
			string doc = securityDoc.Replace( "%%ID%%", System.Security.SecurityElement.Escape( id ) )
				.Replace( "%%VERSION%%", System.Security.SecurityElement.Escape( version ) ).Replace( "%%NAME%%", System.Security.SecurityElement.Escape( name ) )
				.Replace( "%%TIMESTAMP%%", ts )
				.Replace( "%%CSD%%", System.Xml.XmlConvert.ToString( doCSD ) )
				.Replace( "%%NOTIFYICON%%", System.Xml.XmlConvert.ToString( showIcon ) )
				.Replace( "%%OVERRIDE_LIST%%", overrideList )
				.Replace( "%%UNINSTALL_LIST%%", uninstallList );
			XmlDocument x = new XmlDocument();
			x.LoadXml( doc );

			XmlHelper.AddElement( "OriginalInput", xml, x.LastChild, null );
			translatedXml = x.OuterXml;

			return 0;
		}

		/// <summary>
		/// The type picks the policy type, default name and BootLocation root element; any type
		/// other than StartupLocation, compared ignoring case, is handled as the assigned variant.
		/// </summary>
		private static int TranslateBootLocation( string type, string sourceName, string sourceId, string sourceVersion,
			string xml, out string policyType, out string name, out string id, out string version,
			out string translatedXml ) {
			policyType = string.Empty; id = string.Empty; version = string.Empty; name = string.Empty; translatedXml = string.Empty;
			string rootElem;
			if ( string.Compare( type, SETTING_NETWORK_BOOT_LOCATION, true ) == 0 ) {
				policyType = "TCNetworkBootLocation";
				name = sourceName.IsBlank() ? "Network Boot Location Settings" : sourceName;
				rootElem = BootLocation.XML_NETWORK_BOOT_LOCATION;
			} else {
				policyType = "TCAssignedBootLocation";
				name = sourceName.IsBlank() ? "Assigned Boot Location Settings" : sourceName;
				rootElem = BootLocation.XML_ASSIGNED_BOOT_LOCATION;
			}

			BootLocation loc = new BootLocation(rootElem);

			// With no input only the cached-location flag is set; delay, location and environment
			// are not set here.
			if ( string.IsNullOrEmpty( xml ) ) {
				loc.UseCachedLocation = true;
			} else {
				loc.OriginalRequest = xml;
				//UseLastKnownLocation
				bool hr = false;
				// A missing UseLastKnownLocation element turns caching off, the reverse of the
				// empty-input case.
				using (XmlReader r = LocalFindElement( xml, BootLocation.XML_USE_LAST_KNOWN_LOCATION, out hr )) {
					if ( hr == true ) loc.UseCachedLocation = r.ReadElementContentAsBoolean();
					else loc.UseCachedLocation = false;
				}

				//Durations need to be setup to avoid long startups.
				int duration = 0;
				//Network Duration (Deprecated)
				using (XmlReader r = LocalFindElement( xml, BootLocation.XML_DURATION, out hr )) {
					if ( hr == true ) {
						// This element is in minutes: a value of 3 gives 180 seconds.
						duration = r.ReadElementContentAsInt();
						loc.BootDelaySeconds = duration * 60;
					}
				}

				//If no Network duration is present then look for the new tag
				if ( duration == 0 ) {
					// Also reached when the minutes element exists but holds 0, so the seconds
					// element then decides; without it the delay is 0.
					using (XmlReader r = LocalFindElement( xml, BootLocation.XML_BOOT_DELAY_SECONDS, out hr )) {
						if ( hr == true )
							loc.BootDelaySeconds = r.ReadElementContentAsInt();
						else
							loc.BootDelaySeconds = 0;
					}
				}

				//Validate
				if ( loc.BootDelaySeconds < 0 ) loc.BootDelaySeconds = 0;
				// Keeps the delay within 0 to 7200 seconds; a minutes value of 180 gives 10800,
				// which is cut to 7200.
				if ( loc.BootDelaySeconds > 7200 ) loc.BootDelaySeconds = 7200;

				//Find the location.
				using (XmlReader r = LocalFindElement( xml, "Location", out hr )) {
					if ( hr == true ) {
						// A missing ID or Name attribute falls back to the fixed default location
						// id or the resource default name, as does a missing Location element.
						loc.LocationId = XmlHelper.ReadAttributeAsString( r, "ID", "0725B020A60144F48115C12A3331CEC3" );
						loc.LocationName = XmlHelper.ReadAttributeAsString( r, "Name", DALTALIX.Resource.Properties.Resources.Default_Location );
					} else {
						loc.LocationId = "0725B020A60144F48115C12A3331CEC3";
						loc.LocationName = DALTALIX.Resource.Properties.Resources.Default_Location;
					}
				}

				//Find the network env
				using (XmlReader r = LocalFindElement( xml, "NetworkEnvironment", out hr )) {
					if ( hr == true ) {
						// Same fallback rule for the network environment, with its own fixed
						// default id and name.
						loc.NetworkEnvId = XmlHelper.ReadAttributeAsString( r, "ID", "0F9CAD85DC154433A50D72BA57FF25E4" );
						loc.NetworkEnvName = XmlHelper.ReadAttributeAsString( r, "Name", DALTALIX.Resource.Properties.Resources.Default_Network_Environment );
					} else {
						loc.NetworkEnvId = "0F9CAD85DC154433A50D72BA57FF25E4";
						loc.NetworkEnvName = DALTALIX.Resource.Properties.Resources.Default_Network_Environment;
					}
				}
			}

			// DateRecorded is taken once, so DateCreated, DateModified and the default version all
			// carry the same instant.
			id = sourceId.IsBlank() ? Guid.NewGuid().ToString( "N" ) : sourceId;
			loc.DateRecorded = DateTime.UtcNow;

			string ts = XmlHelper.XmlDateTime( loc.DateRecorded );
			version = sourceVersion.IsBlank() ? ts : sourceVersion;

			XmlDocument d;
			XmlNode root;
			XmlHelper.CreateDocument( "ESMPolicyGroup", out d, out root );
			XmlHelper.AddAttribute<string>( "SessionTag", "ZSettings", root );
			XmlNode policyNode = XmlHelper.AddElement( "ESMPolicy", null, root, null );

			// This overload takes the schema-instance namespace and local name type, giving the
			// attribute the templates write as xsi:type.
			XmlHelper.AddAttribute<string>( "http://www.w3.org/2001/XMLSchema-instance", "type", policyType, policyNode );
			XmlHelper.AddAttribute<string>( "ID", id, policyNode );
			XmlHelper.AddAttribute<string>( "Version", version, policyNode );
			XmlHelper.AddAttribute<string>( "Name", name, policyNode );
			XmlHelper.AddAttributeAsDate( "DateCreated", loc.DateRecorded, policyNode, false );
			XmlHelper.AddAttributeAsDate( "DateModified", loc.DateRecorded, policyNode, false );
			XmlHelper.AddAttributeAsBool( "ApplyAsDefaultPolicy", true, policyNode );
			XmlHelper.AddAttributeAsBool( "InheritFromHierarchy", false, policyNode );
			loc.ToXml( policyNode );

			translatedXml = d.OuterXml;

			return 0;
		}

		/// <summary>
		/// An empty sourceId or sourceVersion returns 6 before any XML is read, with translatedXml
		/// empty but policyType, name, id and version already set; no id is generated here.
		/// </summary>
		private static int TranslateProtectedFiles( string type, string sourceName, string sourceId, string sourceVersion,
			string sourceXml, out string policyType, out string name, out string id, out string version,
			out string translatedXml ) {
			policyType = "TCFileProtection";
			name = string.IsNullOrEmpty( sourceName ) ? "Unnamed File Protection" : sourceName;
			id = sourceId;
			translatedXml = string.Empty;

			string ts = XmlHelper.XmlDateTime( DateTime.UtcNow );
			version = sourceVersion.IsBlank() ? ts : sourceVersion;

			if ( string.IsNullOrEmpty( sourceId ) ) return 6;
			if ( string.IsNullOrEmpty( sourceVersion ) ) return 6;

			string processList = string.Empty;
			string protectionList = string.Empty;

			if ( !string.IsNullOrEmpty( sourceXml ) ) {
				bool hr;
				// Without a ProtectionList element the token becomes empty.
				using (XmlReader r = LocalFindElement( sourceXml, "ProtectionList", out hr )) {
					if ( hr == true ) {
						protectionList = r.ReadOuterXml();
					}
				}
				using (XmlReader r = LocalFindElement( sourceXml, "ProcessList", out hr )) {
					processList = r.ReadOuterXml();
				}
			}

			string doc = fileProtectDoc.Replace( "%%ID%%", System.Security.SecurityElement.Escape( id ) )
				.Replace( "%%VERSION%%", System.Security.SecurityElement.Escape( version ) ).Replace( "%%NAME%%", System.Security.SecurityElement.Escape( name ) )
				.Replace( "%%TIMESTAMP%%", ts )
				.Replace( "%%PROTECTION_LIST%%", protectionList )
				.Replace( "%%PROCESS_LIST%%", processList );
			XmlDocument x = new XmlDocument();
			x.LoadXml( doc );

			XmlHelper.AddElement( "OriginalInput", sourceXml, x.LastChild, null );
			translatedXml = x.OuterXml;

			return 0;
		}

		/// <summary>
		/// Follows the same rules as TranslateProtectedFiles, returning 6 for an empty id or source
		/// version; only the RegKeyList element is copied, via ReadOuterXml so its own tags are
		/// kept.
		/// </summary>
		private static int TranslateProtectedReg( string type, string sourceName, string sourceId, string sourceVersion,
			string sourceXml, out string policyType, out string name, out string id, out string version,
			out string translatedXml ) {
			policyType = "TCRegistryProtection";
			name = string.IsNullOrEmpty( sourceName ) ? "Unnamed Registry Protection" : sourceName;
			id = sourceId;
			translatedXml = string.Empty;

			string ts = XmlHelper.XmlDateTime( DateTime.UtcNow );
			version = sourceVersion.IsBlank() ? ts : sourceVersion;

			if ( string.IsNullOrEmpty( sourceId ) ) return 6;
			if ( string.IsNullOrEmpty( sourceVersion ) ) return 6;

			string regKeyList = string.Empty;

			if ( !string.IsNullOrEmpty( sourceXml ) ) {
				bool hr;
				using (XmlReader r = LocalFindElement( sourceXml, "RegKeyList", out hr )) {
					if ( hr == true ) {
						regKeyList = r.ReadOuterXml();
					}
				}
			}

			string doc = regProtectDoc.Replace( "%%ID%%", System.Security.SecurityElement.Escape( id ) )
				.Replace( "%%VERSION%%", System.Security.SecurityElement.Escape( version ) ).Replace( "%%NAME%%", System.Security.SecurityElement.Escape( name ) )
				.Replace( "%%TIMESTAMP%%", ts )
				.Replace( "%%REG_KEY_LIST%%", regKeyList );
			XmlDocument x = new XmlDocument();
			x.LoadXml( doc );

			XmlHelper.AddElement( "OriginalInput", sourceXml, x.LastChild, null );
			translatedXml = x.OuterXml;

			return 0;
		}
	}// PolicyTranslation
}
