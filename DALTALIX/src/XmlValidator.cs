using System;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Xml.Schema;
using System.Xml.Xsl;
using DALTALIX.Log;



namespace DALTALIX
{
    /// <summary>
    /// This class is used to validate an xml document against an Xml schema (xsd)
    /// </summary>
    public class XmlValidator
    {
        #region Member Variables
        private XmlReaderSettings settings;       // validation settings
        #endregion

        #region Properties
        public ILogSource logger { get; set; }      // for logging outputs

        public int errorCnt
        {
            get;
            set;
        }
        public bool isValid { get; set; }             // if document is valid

        public string DocumentName { get; set; }        // document being validated

        #endregion
      


        #region Methods
        /// <summary>
        /// Constructor
        /// </summary>
        public XmlValidator()
        {
            this.DocumentName = string.Empty;
            this.logger = null;                         // use logger
            this.errorCnt = 0;                          // number of validation errors encountered
            this.isValid = true;                         // if document is valid

            this.settings = new XmlReaderSettings();
            this.settings.ValidationType = ValidationType.Schema;
        }

        /// <summary>
        /// reset state variables
        /// </summary>
        public void Reset()
        {
            this.isValid = true;
            this.errorCnt = 0;
        }

        /// <summary>
        /// load a schema from a xsd file and add it to the validation list
        /// we can have multiple schemas per validation
        /// but each schema must have a unique namespace
        /// </summary>
        /// <param name="fileName"></param>
        private void LoadXSD(string fileName)
        {
            if (this.logger != null)
                Service.Log.Write(LogSeverity.info, logger, "Loading schema from: {0}", fileName);

            using (StreamReader sr = new StreamReader(fileName))
            {
                XmlSchema schema = XmlSchema.Read(sr, new ValidationEventHandler(this.ValidationEventHandler));
                this.settings.Schemas.Add(schema);
            }
        }

        /// <summary>
        /// Load all the xsd files in a directory or load a single specific xsd
        /// </summary>
        /// <param name="path"></param>
        /// <returns>false if a schema could not be loaded</returns>
        public bool AddXSD(string path)
        {
            try
            {
                if (System.IO.Directory.Exists(path))
                {
                    foreach (string xsdfile in System.IO.Directory.GetFiles(path, "*.xsd"))
                        LoadXSD(xsdfile);
                    
                } else
                    LoadXSD(path);
             
            }
            catch (Exception e)
            {
                if (this.logger != null)
                    Service.Log.Write(LogSeverity.error, logger, e, "Failed to load xsd: {0}", path);
                return (false);
            }
            return (true);
        }

        private XmlTextReader textReader
        {
            get;
            set;
        }

        /// <summary>
        /// Validation event handler, return errors
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args">event argument, can  be warning or error </param>

        private void ValidationEventHandler(object sender, ValidationEventArgs args)
        {
            if (logger != null)

                Service.Log.Write(LogSeverity.error, logger, "{0}/{1}: {2} - {3}", textReader != null ? textReader.LineNumber : 0, textReader != null ? textReader.LinePosition : 0, DocumentName, args.Message);


            this.errorCnt++;
            this.isValid = false;
        }

        public void Validate(string xml)
        {

            this.isValid = true;

            try
            {
                // readit, not much to do except for call back from event handling

                using (StringReader sr = new StringReader(xml))
                {
                    using (this.textReader = new XmlTextReader(sr))
                    {
                        this.textReader.XmlResolver = null;
                        settings.ValidationEventHandler += new ValidationEventHandler(this.ValidationEventHandler);

                        using (XmlReader vReader = XmlReader.Create(this.textReader, this.settings))
                        {
                            while (vReader.Read()) ;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (this.logger != null)
                    Service.Log.Write(LogSeverity.error, logger, e, "{0}, Xml Validate error: ", DocumentName);

                this.isValid = false;
            }
            finally
            {
                this.textReader = null;
                this.settings.ValidationEventHandler -= new ValidationEventHandler(this.ValidationEventHandler);
            }


            if (this.logger != null)
                if (this.isValid)
                    Service.Log.Write(LogSeverity.info, logger, "{0}, Xml Validated", DocumentName);
                else
                    Service.Log.Write(LogSeverity.error, logger, "{0}, Xml is invalid: error count: {1}", DocumentName, errorCnt);
        }
        #endregion
    }

}
