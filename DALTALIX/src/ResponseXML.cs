/*
 * Builds and reads the single "Response" element that reports results: writers set Success, an
 * optional Message, an ErrorCode and an optional nested response, and readers pull each value back
 * out. FailGeneralError is the implied code, because it is never written and ResponseErrorCode
 * returns it when a failed response carries no code. Readers treat null or empty input as success.
 */
using System;
using System.Xml;

namespace DALTALIX
{
    public static class ResponseXML
    {
        /// <summary>
        /// Creates construct to indicate a failure occured at this layer
        /// </summary>
        public static string FailureResponse(string msg,string nestedResponse = "")
        {
            // Uses FailGeneralError, so the result has Success false and no ErrorCode attribute.
            return ErrorCodeResponse(msg, (int)ReturnCodeCategory.FailGeneralError, nestedResponse);
        }

        /// <summary>
        /// Creates a response construct carrying a message and an error code.
        /// </summary>
        /// <param name="msg">Message to include</param>
        /// <param name="errorCode">Error code of the response</param>
        /// <returns>Response xml</returns>
        public static string ErrorCodeResponse( string msg, int errorCode, string nestedResponse = "")
        {
            XmlDocument doc;
            XmlNode response;
            XmlHelper.CreateDocument("Response", out doc, out response);

            // Success is true only for the Success code; every other code marks the response as
            // failed.
            XmlHelper.AddAttributeAsBool("Success", (errorCode == (int)ReturnCodeCategory.Success), response);

            if (!String.IsNullOrEmpty(msg))
            {
                XmlHelper.AddAttribute("Message", msg, response);
            }
            // FailGeneralError is omitted because readers use it as the default for a missing
            // ErrorCode.
            if (errorCode != (int)ReturnCodeCategory.FailGeneralError)
            {
                XmlHelper.AddAttributeAsInt("ErrorCode", errorCode, response);
            }

            if (!String.IsNullOrEmpty(nestedResponse))
            {
                // The nested response is stored as attribute text rather than as child elements.
                XmlHelper.AddAttribute("NestedResponse", nestedResponse, response);
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Creates construct to indicate success
        /// </summary>
        public static string SuccessResponse()
        {
            XmlDocument doc;
            XmlNode response;
            XmlHelper.CreateDocument("Response", out doc, out response);

            XmlHelper.AddAttributeAsBool("Success", true, response);
            return doc.OuterXml;
        }

        public static Boolean Response(string xml)
        {
            // An empty reply counts as success; text without a Response element counts as failure.
            if (String.IsNullOrEmpty(xml))
            {
                return true;
            }
            Boolean found;
            using (XmlReader responseReader = XmlHelper.FindElement(xml, "Response", out found))
            {
                if (found)
                {
                    return XmlHelper.ReadAttributeAsBool(responseReader, "Success", false);
                }
            }
            return false;
        }
        public static string ResponseMessage(string xml)
        {
            if (String.IsNullOrEmpty(xml))
            {
                return String.Empty;
            }
            Boolean found;
            using (XmlReader responseReader = XmlHelper.FindElement(xml, "Response", out found))
            {
                if (found)
                {
                    return XmlHelper.ReadAttributeAsString(responseReader, "Message", String.Empty);
                }
            }
            // Without a Response element the whole input is returned, so plain-text replies serve
            // as their own message.
            return xml;
        }
        public static int ResponseErrorCode(string xml)
        {
            if (String.IsNullOrEmpty(xml))
            {
                return (int)ReturnCodeCategory.Success;
            }
            Boolean found;
            using (XmlReader responseReader = XmlHelper.FindElement(xml, "Response", out found))
            {
                if (found)
                {
                    // A successful response yields Success whatever ErrorCode it carries. Example:
                    // ErrorCodeResponse("x", FailGeneralError) has Success false and no ErrorCode,
                    // so reading it back gives the default FailGeneralError.
                    if (XmlHelper.ReadAttributeAsBool(responseReader, "Success", false))
                    {
                        return (int)ReturnCodeCategory.Success;
                    }
                    return XmlHelper.ReadAttributeAsInt(responseReader, "ErrorCode", (int)ReturnCodeCategory.FailGeneralError);
                }
            }
            // Input without a Response element yields Success here.
            return (int)ReturnCodeCategory.Success;
        }

        public static string ResponseNestedMessage(string xml)
        {
            if (String.IsNullOrEmpty(xml))
            {
                return String.Empty;
            }
            Boolean found;
            using (XmlReader responseReader = XmlHelper.FindElement(xml, "Response", out found))
            {
                if (found)
                {
                    return XmlHelper.ReadAttributeAsString(responseReader, "NestedResponse", String.Empty);
                }
            }
            return String.Empty;
        }
    }
}
