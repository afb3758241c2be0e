/*
 * Handles the Rsd user password, which is passed around as an "RsdUserPassword" XML string whose
 * attributes hold the password, hint, a result flag and a configuration value. The whole XML
 * string, not just the password, is cached in the static m_pw and stored encrypted through
 * ServiceStore. GetUserPassword and GetUserHint read only the cache. SaveUserPassword with the
 * "rsd" configuration must fill it first, or UserPasswordExists loading RsdEncrpytPassword.xml.
 */
using System;
using DALTALIX.Utility;
using System.Security.Principal;
using DALTALIX;
using DALTALIX.Store;       //ServiceStore
using DALTALIX.Interface;
using DALTALIX.Auth ;
using DALTALIX.Log;
using System.Xml;

using DALTALIX.DriverIO.SES;


namespace DALTALIX
{
    public class SesUserPassword
    {
        /// <summary>
        /// Cached RsdUserPassword XML; empty means nothing is loaded. Being static, it is shared by
        /// every caller in the process.
        /// </summary>
        private static String m_pw = String.Empty;


        public static void SaveRsdEncryptPassword(string s)
        {

            Boolean xmlFound;
            using (XmlReader file = XmlHelper.FindElement(s, "RsdUserPassword", out xmlFound))
            {
                if (xmlFound)
                {
                    string userPw = XmlHelper.ReadAttributeAsString(file, "SesRsdPasswordText", null);
                    string userHint = XmlHelper.ReadAttributeAsString(file, "SesRsdHintText", null);
                    string valueResult = XmlHelper.ReadAttributeAsString(file, "SesRsdReturnValue", null);
                    string userConfig = XmlHelper.ReadAttributeAsString(file, "SesUserPwConfig", null);
                    using (ServiceStore ss = new ServiceStore("SaveUserPassword"))
                    {
                        // Stores the full input only when it contains an RsdUserPassword element;
                        // the cache is not updated here.
                        ss.WriteEncryptedFile("RsdEncrpytPassword.xml", s);
                    }
                }
            }
        }
        public static void SaveUserPassword(string s)
        {

            Boolean xmlFound;
            using (XmlReader file = XmlHelper.FindElement(s, "RsdUserPassword", out xmlFound))
            {
                if (xmlFound)
                {
                    string userPw = XmlHelper.ReadAttributeAsString(file, "SesRsdPasswordText", null);
                    string userHint = XmlHelper.ReadAttributeAsString(file, "SesRsdHintText", null);
                    string valueResult = XmlHelper.ReadAttributeAsString(file, "SesRsdReturnValue", null);
                    string userConfig = XmlHelper.ReadAttributeAsString(file, "SesUserPwConfig", null);
                    // Both checks compare exact, case-sensitive strings. With "user" the XML goes
                    // to UserPassword.xml; with "rsd" it is only cached in memory; any other
                    // value, or a result other than "true", is ignored.
                    if (valueResult == "true" && userConfig == "user")
                    {
                        using (ServiceStore ss = new ServiceStore("SaveUserPassword"))
                        {
                            ss.WriteEncryptedFile("UserPassword.xml", s);
                        }
                    }

                    if (valueResult == "true" && userConfig == "rsd")
                    {
                            m_pw = s;
                    }


                }
            }
        }

        public static string GetUserPassword()
        {
            string szUserPw=string.Empty;
            if (!String.IsNullOrEmpty(m_pw))
            {
                Boolean found;
                using (XmlReader file = XmlHelper.FindElement(m_pw, "RsdUserPassword", out found))
                {
                    if (found)
                    {

                         // Parses the cached XML on each call; a missing password attribute
                         // returns null rather than empty.
                         szUserPw = XmlHelper.ReadAttributeAsString(file, "SesRsdPasswordText", null);
                    }
                }
            }
            else
            {
                Service.Log.Write(DALTALIX.Log.LogSeverity.Error, LogCat.AccessControl, "Unable to GetUserPassword() due to empty string");
            }
            return szUserPw;
        }
        public static string GetUserHint()
        {
            string szUserHint= string.Empty;
            if (!String.IsNullOrEmpty(m_pw))
            {
                Boolean found;
                using (XmlReader file = XmlHelper.FindElement(m_pw, "RsdUserPassword", out found))
                {
                    if (found)
                    {
                         // Unlike the password, a missing hint yields an empty string.
                         szUserHint = XmlHelper.ReadAttributeAsString(file, "SesRsdHintText", String.Empty); 
                    }
                }
            }
            else
            {
                Service.Log.Write(DALTALIX.Log.LogSeverity.Error, LogCat.AccessControl, "Unable to GetUserHint() due to empty string");
            }
            return szUserHint;
        }
        public static void DeleteUserPassword()
        {
            // The cache is cleared before the file is deleted, so reads stop returning the
            // password even if the delete throws. UserPassword.xml is not removed here.
            m_pw = String.Empty;
            using (ServiceStore ss = new ServiceStore("SaveRSDEncryptPassword"))
            {
                ss.DeleteEncyrptedFile("RsdEncrpytPassword.xml");
            }
        }

        public static Boolean UserPasswordExists()
        {
            if (!string.IsNullOrEmpty(m_pw))
            {
                return true;
            }
            using (ServiceStore ss = new ServiceStore("SaveRSDEncryptPassword"))
            {
                String decrpted = String.Empty;
                // A return value of 0 is taken as a successful read. The XML is cached only when
                // its password is non-empty, so a file with only a hint reports false and leaves
                // the cache empty.
                if (ss.ReadEncryptedFile("RsdEncrpytPassword.xml", out decrpted) == 0)
                {
                    Boolean found;
                    using (XmlReader file = XmlHelper.FindElement(decrpted, "RsdUserPassword", out found))
                    {
                        if (found)
                        {
                            string sUserPassword = XmlHelper.ReadAttributeAsString(file, "SesRsdPasswordText", null);
                            if (!string.IsNullOrEmpty(sUserPassword))
                            {
                                m_pw = decrpted;
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }


    }
}
