/*
 * Applies an XSLT stylesheet held in a string to an XML document held in a string and returns the
 * transformed text. Both inputs are read through XmlTextReader, and the output is collected in a
 * StringWriter. Failures are logged with the transform name and rethrown to the caller.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Xml.Schema;
using DALTALIX.Log;

namespace DALTALIX
{
    public class XsltUtil
    {
        /// <summary>
        /// Transforms an xml string with an xslt string
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="xslt"></param>
        /// <param name="transformName"></param>
        /// <returns>the transformed text</returns>
        public static String TransformXml(String xml, String xslt, String transformName)
        {
            // A null or empty input throws ArgumentException naming the parameter before any
            // reader is created.
            if (String.IsNullOrEmpty(xml)) throw new ArgumentException("Param cannot be null or empty", "xml");
            if (String.IsNullOrEmpty(xslt)) throw new ArgumentException("Param cannot be null or empty", "xslt");

            using (StringReader xsltReader = new StringReader(xslt))
            {
                using (StringReader xmlReader = new StringReader(xml))
                {
                    using (XmlTextReader xsltTextReader = new XmlTextReader(xsltReader))
                    {
                        using (XmlTextReader xmlTextReader = new XmlTextReader(xmlReader))
                        {
                            // With XmlResolver null, the reader for the input document does not
                            // resolve external resources such as a DTD the XML refers to.
                            xmlTextReader.XmlResolver = null;
                            using (StringWriter sw = new StringWriter())
                            {
                                using (XmlTextWriter xmlWriter = new XmlTextWriter(sw))
                                {
                                    // A new XslCompiledTransform is compiled on every call;
                                    // nothing is cached between calls.
                                    XslCompiledTransform xslTransform = new XslCompiledTransform();
                                    try
                                    {
                                        //enabling script, document function to resolve document function
                                        XsltSettings xsett = new XsltSettings(true, true);

                                        // XsltSettings(true, true) enables the document() function
                                        // and embedded script blocks, and the XmlUrlResolver lets
                                        // the stylesheet resolve imports, includes and document()
                                        // URIs.
                                        xslTransform.Load(xsltTextReader, xsett, new XmlUrlResolver());

                                        // The result is written through xmlWriter into sw, which
                                        // the return below reads.
                                        xslTransform.Transform(xmlTextReader, xmlWriter);
                                    }
                                    catch (XmlException xex)
                                    {
                                        Service.Log.Write(LogSeverity.warning, LogCat.Any, xex, "Could not load XSL transform ({0}):{1}{1}{2}", transformName, Environment.NewLine, xex.Message);
                                        // A bare throw rethrows the same exception with its
                                        // original stack trace after the warning is logged. The
                                        // XmlException and XsltException handlers sit before the
                                        // general Exception handler because C# rejects a general
                                        // catch placed ahead of a more specific one.
                                        throw;
                                    }
                                    catch (XsltException xslt_ex)
                                    {
                                        // XsltException adds the line and position within the
                                        // stylesheet to the logged message.
                                        Service.Log.Write(LogSeverity.warning, LogCat.Any, xslt_ex, "Could not process the XSL ({0}):{1}{1}{2}{1} On Line {3} @ {4}", transformName, Environment.NewLine, xslt_ex.Message, xslt_ex.LineNumber, xslt_ex.LinePosition);
                                        throw;
                                    }
                                    catch (Exception gen_ex)
                                    {
                                        Service.Log.Write(LogSeverity.warning, LogCat.Any, gen_ex, "Exception: XSLT utils ({0}):{1}{1}{2}", transformName, Environment.NewLine, gen_ex.Message);
                                        throw;
                                    }
                                    
                                    // Returns the complete transformed text that accumulated in
                                    // the StringWriter.
                                    return sw.ToString();
                                }
                            }
                        }
                    }
                }
            }

        }
    }
}
