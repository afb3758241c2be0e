/*
 * Holds fixed lookup tables of registry identifiers, installer codes, file paths and assembly
 * identity strings that cleanup code reads to decide what to delete, and contains no logic of its
 * own. Every member is a public static field set when the class is first used, so callers read the
 * arrays directly and share one copy. Two-column tables pair an identifier with the tag "casa" in
 * their second column, while the one-column arrays list untagged identifiers. Nothing here checks
 * for or removes duplicates.
 */
using System;

namespace AgentCleanup
{
    /// <summary>
    /// Static data holder with no instance members; it is never constructed for its values, and all
    /// access goes through the type name.
    /// </summary>
    class RegistryData
    {
        /// <summary>
        /// Braced, hyphenated GUID strings. One entry is lowercase; Windows registry key names
        /// compare case-insensitively, but an ordinal string comparison against these values would
        /// not match across case.
        /// </summary>
        public static String[] clsids = new String[]
        {
        "{C7831C93-5757-4573-A3F6-44BB2255CADC}",
        "{461621C5-7889-4FB7-9818-5837DB45F8F1}",
        "{763370C4-268E-4308-A60C-D8DA0342BE32}",
        "{9059f30f-4eb1-4bd2-9fdc-36f43a218f4a}",
        "{A6BB0521-9525-4647-848E-62A02EF90C36}"
        };

        /// <summary>
        /// Forty-five 32-character hexadecimal strings with no braces or hyphens, unlike the braced
        /// GUIDs in clsids. They can be joined directly to a registry key path without
        /// reformatting.
        /// </summary>
        public static String[] installerfeatures = new String[]
        {
        "104CD7DDA9C23584892E0FAF713E8F0C",
        "1292347E68CE2A6429A18F5B45B82420",
        "1772DEBA365AE924788E85C7015CD39C",
        "184BE90124724C24985CFCDFFBEAA5CE",
        "1A19DFEA8F3B8034EBDB8935DEF2ACFE",
        "2779479AF2FAB604586E78D1C96998A3",
        "2B71AB1B9022BA346B8E0942ECB4305C",
        "3FAAB9A47CBD450438BF66025F6DD8C2",
        "48027BE3AD4311E45AC8D6CD18D79D01",
        "4B149B0925F25884A94F2DE951CF372F",
        "4FCBCC39384224D45A51E120B2CC666A",
        "56581F53A1B5BEC4094845609CC7751A",
        "5E42BC5E3B1E4ED42BE59B8BDFC5017B",
        "5EA5FD82FE29C0B4D878552A4FF501B3",
        "62C2226CB314ABB469C85410ED05950F",
        "6F5817F17F1C31449A04D5F6B42904FC",
        "7BE708DB64F428D4A9893020166E60AF",
        "818015DB33AB2894AA5138ED6009D8CC",
        "82A3CFDCF57DB4D4C8564C2DDF082D2C",
        "83DE66F9EF1C53B4EA3C4446B438D05D",
        "8AA2D622742E3F54CA620F6B2733E9F2",
        "8E5DD130A0711134E910645D7485878C",
        "8EC88EDED66EDB8439D9FA75AE33DA55",
        "8EE67F86642046E47BE3660864D0D8F3",
        "9677576C11478D8409E2FDA4C057EC90",
        "9A076A60F9921D8418B90D866570BC93",
        "9C5C82FF529DB2B488425C390FC09972",
        "9D2444B2AE922EB489A388409EEBE9EA",
        "9DDFDE7A513C3F44C9DD56D677FE5A66",
        "BCCCD4DCE39BD564C8A1F2A455990444",
        "C08B3956B64BD894DB02D9E835421A7C",
        "C0FA64DCBEF233941A53A6CF6C2530A6",
        "CCC66F36953B117458136CCFC8868DED",
        "D115F718BC449E04F8F979952F3B9636",
        "DA846438E8C3A704E93CE2E3DB610774",
        "DD0AD9485B78ED74D8D9D2658F937016",
        "E29932F327E4DB146ACCEF702AC29982",
        "E5123DB54E47DB845A4CAB8EB04922A0",
        "E9154ED6F2F604544859077326F9CCE4",
        "EB56B6C30C142C847930CF2DD26224D2",
        "EB5862839B6BE74478511EDA03006AF0",
        "EDDD201AE2BDAAE43A50F191C7A9354A",
        "F1301C707306F4C43B8025D77FC7190D",
        "F652E4EA8BCC2B946938881ED003AAF9",
        "FD9ECE5D71066DB4B956D6293B570CA3"  
        };

        /// <summary>
        /// A 2-by-2 table: each row is [code, tag], so index [i,0] is the code and [i,1] is "casa".
        /// Iterate with GetLength(0) for the row count (2 here); the Length property would give 4,
        /// the total cell count.
        /// </summary>
        public static String[,] installerfeatures_switch = new String[,]
        { {"046C0A9A6B693D745B19C5BBE542090A", "casa"},
        {"7EC0E72BF0AE5374783DAB8D6E570A02", "casa"}
        };

        /// <summary>
        /// Forty-five untagged codes in the same 32-character hexadecimal form as
        /// installerfeatures.
        /// </summary>
        public static String[] upgradecodes = new String[]
        {
        "008635C6D94DACB49A257746CED1F4E1", 
        "060D0AB51A28D1042B60BFC0C6489F84", 
        "06B90242764C13D47BA326BF46D924B1", 
        "0A27132BBCA8B0A42B1D657B36CC019B", 
        "0C3D0C9901AC745479BA2393DD0C743F", 
        "10E2DDD25F06DB347B62E58117ED71BC", 
        "1926C89E268F2DC48839265FD3C387E8", 
        "2D661C39D7AF088449B996DE7911BB38", 
        "35EB4A8680353684789F3D2D01C97874", 
        "41CE1801772C0674D8D1057E4BADEAB1", 
        "46106822560651343B18703F5DAB8FA7", 
        "46C14325FC01EEE4F82566F994BF65EF", 
        "48A57F660216AC646B77B40B9065447E", 
        "50462949AEEB41A46B57B458885F7365", 
        "550D92D2B9A40D340A86CA3EAA60C0A7", 
        "573F83372E6FC2F478FAE7D384ABACB6", 
        "6241BACED6AB50C44909BF575739D37B", 
        "64146B0CC8ACD4A49AFF2AE85FBC742A", 
        "658896A8234CA38418FEEADD1669D0C7", 
        "684D8D898F1120A448417167CF1CCF9B", 
        "7566D82D3F232FC41AEFFC966F9540D3", 
        "78877856A03F1B948AB1902BD21B97BF", 
        "7C4512DF12AAAF34F8BE3672CB722192", 
        "7CE597A15D9F7FD4AAF6CEFE479B7665", 
        "89B988FBF86D0804993D910D49A692D1", 
        "8FB981FB286D0804993D910D39A392D1", 
        "946AB1C6C71A86D478623AFC772154E0", 
        "94FDD4B38C441AD4F9E75ADF488CA432", 
        "98A8EDE7693854F44BE98CEC5230A4A7", 
        "9A5F1FA7E293D2D44889A02E2CF74505", 
        "A9B2CA070A8FEC84A8741490D24B868B", 
        "ADAFE2E60973E9F49B32B99056124BFE", 
        "AEFD54F956F8C8E4A99A8857851E4CCF", 
        "AF8597F4A4EA024469BF49FE2214CD1B", 
        "B4CF7139DD7E16D49898998828138068", 
        "BD102C3B049C79348AECF473EEBE36CA", 
        "C883DC73CC0F62D40BCAB35753F708B3", 
        "CCC023FF6F4F0454790F85D896EB1310", 
        "D3DFBB6F1D4437E439C18A4D95100ACA", 
        "DE2F5DC4CA75E184B8691BC355886DBB", 
        "E74C7EEC28E3640489AF2CCF3F1E8C82", 
        "F1C9196A5B584AA4DB0BB1117A18F7C3", 
        "F303C5D542764394C8E8E58C590F06FF", 
        "F57E49A3DA3E99747BF8D59C1188F624", 
        "FC5319B2641F458429621038988642DF" 
        };

        /// <summary>
        /// Same [code, tag] layout as installerfeatures_switch; both rows carry "casa", so a caller
        /// filtering on the tag selects every row.
        /// </summary>
        public static String[,] upgradecodes_switch = new String[,]
        { {"0A8B8DFD15AE202438C1C72D9BA036EA", "casa"},
        {"921F5C96A8877844397933C1A013A3D2", "casa"}
        };


        /// <summary>
        /// Twenty-one braced GUIDs kept apart from clsids. Code walking this array handles these
        /// separately from the five entries above.
        /// </summary>
        public static String[] classes_record = new String[]
        {
        "{037756D2-A0C1-32A2-BAC6-95571EABE0D5}", 
        "{0D159074-201E-3DFE-8AF7-486D52985157}", 
        "{26707CD8-663F-33B1-B0B5-375566AF9A2D}", 
        "{27F4DDFE-12C5-3DC8-B2D9-1858AF4AD544}", 
        "{2CADF0F7-2AFB-3041-9C90-F52FC508CA21}", 
        "{42674C40-F859-332B-9DB8-29E4C0426DD5}", 
        "{4F97697C-ED74-318A-95FF-2FB64BD16E66}", 
        "{57913583-E526-32FB-9E72-2C29C75ED268}", 
        "{5AA84D14-7736-354A-B63E-4459B081D2F8}", 
        "{64EDD42D-1BC4-38B1-B110-B263CF8A9E19}", 
        "{6608D96F-A306-36A1-9550-F31DA196DCEC}", 
        "{72C01D7A-8162-33E3-B01C-3D83418FFE47}", 
        "{79CDF695-7839-37D5-86C1-0250265AA678}", 
        "{9DFAEF73-C978-3360-8147-D03D9E82A17E}", 
        "{A3DEF046-CA6F-3680-9379-342B42D99CD5}", 
        "{B3836CBE-A27E-3857-BA30-21FCFD5A6EBE}", 
        "{B7ED0EEC-F570-34E4-9C99-1A6557A9E319}", 
        "{B9CBF591-7BDE-39B0-88A4-2A3834095136}", 
        "{D703C42B-613A-31CB-80F6-FEA52DBECF51}", 
        "{F5FE55C1-7B76-3FB4-B931-7FB44A1AF723}", 
        "{8C998A46-B020-3DE8-843B-7BA88EA7CE5A}" 
        };

        /// <summary>
        /// Two braced GUIDs, in the same format as clsids, kept in their own array.
        /// </summary>
        public static String[] typelibs = new String[]
        {
        "{2583D03B-8EE4-4355-B6C6-D435CF610E6B}", 
        "{FC7C887E-70BD-4ADB-8BED-8681D74F36D1}" 
        };


        /// <summary>
        /// Plain class names rather than GUIDs: one begins with a dot, one contains a space, and
        /// one is dotted. Any key path built from them must keep these characters exactly as
        /// written.
        /// </summary>
        public static String[] classes = new String[]
        {
        ".nal", 
        "NalLinkFile", 
        "NalUI Server", 
        "Novell.Zenworks.ZENAppVirtualization.ComEngine.ZAVCom"
        };

        /// <summary>
        /// A single plain name rather than a braced GUID, so it matches an entry by name and not by
        /// product code.
        /// </summary>
        public static String[] uninstallinfo = new String[]
        {
        "ZENworks"
        };

        /// <summary>
        /// Rows of [braced GUID, tag] in the same two-column layout as the other _switch tables;
        /// both rows are tagged "casa".
        /// </summary>
        public static String[,] uninstallinfo_switch = new String[,]
        { {"{A9A0C640-96B6-47D3-B591-5CBB5E2490A0}", "casa"},
        {"{B27E0CE7-EA0F-4735-87D3-BAD8E675A020}", "casa"}
        };

        /// <summary>
        /// Rows of [path, tag], where each path uses '|' in place of the directory separator.
        /// Consuming code must replace '|' with a backslash before using a path on disk. All nine
        /// rows share one directory and differ only in file name.
        /// </summary>
        public static String[,] casa_installer_assemblies = new String[,]
        { {"C:|Program Files|Novell|CASA|bin|AppModule.InterProcessComm.dll", "casa"},
        {"C:|Program Files|Novell|CASA|bin|AppModule.NamedPipes.dll", "casa"},
        {"C:|Program Files|Novell|CASA|bin|CASAManager.exe", "casa"},
        {"C:|Program Files|Novell|CASA|bin|launcher.exe", "casa"},
        {"C:|Program Files|Novell|CASA|bin|micasad.exe", "casa"},
        {"C:|Program Files|Novell|CASA|bin|Novell.CASA.CASAPol.dll", "casa"},
        {"C:|Program Files|Novell|CASA|bin|Novell.CASA.Common.dll", "casa"},
        {"C:|Program Files|Novell|CASA|bin|Novell.CASA.DataEngines.dll", "casa"},
        {"C:|Program Files|Novell|CASA|bin|Novell.CASA.miCASAWrapper.dll", "casa"}
        };

        /// <summary>
        /// Same nine file names and row order as casa_installer_assemblies, with the base directory
        /// under "Program Files (x86)". Index i names the same file in both tables, so code can
        /// pick one table by architecture and leave the rest of its logic unchanged.
        /// </summary>
        public static String[,] casa_installer_assemblies_64 = new String[,]
        { {"C:|Program Files (x86)|Novell|CASA|bin|AppModule.InterProcessComm.dll", "casa"},
        {"C:|Program Files (x86)|Novell|CASA|bin|AppModule.NamedPipes.dll", "casa"},
        {"C:|Program Files (x86)|Novell|CASA|bin|CASAManager.exe", "casa"},
        {"C:|Program Files (x86)|Novell|CASA|bin|launcher.exe", "casa"},
        {"C:|Program Files (x86)|Novell|CASA|bin|micasad.exe", "casa"},
        {"C:|Program Files (x86)|Novell|CASA|bin|Novell.CASA.CASAPol.dll", "casa"},
        {"C:|Program Files (x86)|Novell|CASA|bin|Novell.CASA.Common.dll", "casa"},
        {"C:|Program Files (x86)|Novell|CASA|bin|Novell.CASA.DataEngines.dll", "casa"},
        {"C:|Program Files (x86)|Novell|CASA|bin|Novell.CASA.miCASAWrapper.dll", "casa"}
        };

        /// <summary>
        /// Assembly identity string listing name, version, culture, token and architecture as
        /// comma-separated attributes with quoted values. Any parsing must strip the quotes, and
        /// attribute order is not fixed across these three strings.
        /// </summary>
        public static String casa_micasa_assembly = "Novell.Casa.MiCasa,Version=\"1.7.0.0\",Culture=\"neutral\",ProcessorArchitecture=\"MSIL\",PublicKeyToken=\"35ACCFBE728F56C2\"";

        /// <summary>
        /// Unlike casa_micasa_assembly, it lists PublicKeyToken before ProcessorArchitecture, so
        /// code that splits on commas must match attributes by name, not position.
        /// </summary>
        public static String casa_client_auth_assembly = "Novell.Casa.Client.Auth,Version=\"1.7.0.1\",Culture=\"neutral\",PublicKeyToken=\"ED0EB71059EA593B\",ProcessorArchitecture=\"MSIL\"";

        public static String casa_client_auth_assembly_ver_1_7_0 = "Novell.Casa.Client.Auth,Version=\"1.7.0.0\",Culture=\"neutral\",PublicKeyToken=\"ED0EB71059EA593B\",ProcessorArchitecture=\"MSIL\"";

    }
}
