/*
 * Applies an XSL stylesheet with XslTransform, either from an XML file to an output file or from
 * an XML string to a returned string. Both methods reject null arguments before doing any work,
 * disable resolution of external resources while reading the input and during the transform, and
 * rethrow any failure as MigratorException with the arguments in its message.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using ForeignMigratorCore;

namespace DraveVio
{
    public class Transform
    {
        /// <summary>
        /// The constructor does nothing; both methods are static.
        /// </summary>
        public Transform()
        {
        }

        /// <summary>
        /// Transforms the passed XML using from XSL file, passed XML and returns the resulting xml as a String
        /// </summary>
        /// <param name="inputXMLFile">path to the XML that need to transform</param>
        /// <param name="outputXMLFile">path to the output XML</param>
        /// <param name="XSLFile">path to the xslt file that need to use for transformation</param>
        public static void XSLTransform(string inputXMLFile, string outputXMLFile, string XSLFile)
        {
            // These checks are outside the try, so they throw ArgumentNullException directly
            // rather than being wrapped.
            if (inputXMLFile == null) throw new ArgumentNullException("inputXMLFile");
            if (outputXMLFile == null) throw new ArgumentNullException("outputXMLFile");
            if (XSLFile == null) throw new ArgumentNullException("XSLFile");

            try 
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, loading the input does not fetch external DTDs or entities.
                xmlDoc.XmlResolver = null;
                // load the xml file with the XmlDocument class
                xmlDoc.Load(inputXMLFile);

                // create an XmlElement instance that uses the rootelement
                // as a parameter-value
                XmlElement root = xmlDoc.DocumentElement;
                // create an xpath-object
                XPathNavigator x = root.CreateNavigator();

                // create an XslTransform object
                XslTransform xslT = new XslTransform();
                // load the xsl-file
                xslT.Load(XSLFile);
                // create an XmlTextWriter object (to save the html-results)

                using (XmlTextWriter writer = new XmlTextWriter(outputXMLFile,
                                                             null))
                {
                    // set the formatting-property of the XmlTextWriter to indented
                    // this makes the output much more readable
                    writer.Formatting = Formatting.Indented;

                    // The transform reads from a navigator over the root element; the writer, created
                    // with a null encoding, writes UTF-8 and adds no encoding declaration, and the
                    // null resolver stops the stylesheet from loading other documents.
                    xslT.Transform(x, null, writer, null);
                    // close the writer
                    writer.Close();
                }
            }
            catch (Exception e)
            {
                // The inner exception keeps the original failure; the message carries the three
                // paths.
                throw new MigratorException(string.Format("Transform::XSLTransform error. inputXMLFile=({0}), outputXMLFile=({1}),XSLFile=({2})", inputXMLFile, outputXMLFile, XSLFile), e);
            }
        }

        /// <summary>
        /// Transforms the passed XML using from XSL file, passed XML and returns the resulting xml as a String
        /// </summary>
        /// <param name="xslDoc">path to the xslt file that need to use for transformation</param>
        /// <param name="xmlSrc">Content of the XML that need to transform</param>
        /// <param name="argList">List of arguments which can use in xslt</param>
        /// <returns>Returns the resulting xml of transformation as a String</returns>
        public static string DoTransformInMemory(string xslDoc, string xmlSrc, XsltArgumentList argList)
        {
            // xslDoc is given to Load(string), which takes it as a URI or file path, not as
            // stylesheet text.
            if (xslDoc == null) throw new ArgumentNullException("xslDoc");
            if (xmlSrc == null) throw new ArgumentNullException("xmlSrc");

		    try
		    {
                    XmlReaderSettings readerSettings = new XmlReaderSettings();
                    // DTDs in the source are parsed, but with a null resolver no external DTD or
                    // entity is fetched.
                    readerSettings.DtdProcessing = DtdProcessing.Parse;
                    readerSettings.XmlResolver = null;

                    // create an xpath-object
			        XPathDocument document = new XPathDocument( XmlReader.Create(new StringReader(xmlSrc), readerSettings) );

                    // create an XslTransform object
                    XslTransform xslT = new XslTransform();
                    // load the xsl-string
                    xslT.Load(xslDoc);

                    MemoryStream backstream = new MemoryStream();

                    // create a StreamWriter object
                    StreamWriter writer = new StreamWriter(backstream, new UTF8Encoding(false));

                    xslT.Transform(document, argList, writer, null);
                    // Flushing first moves buffered text into the stream; without it ToArray could
                    // miss the end of the output.
                    writer.Flush();

                    // ToArray copies the whole buffer no matter where the stream position is.
                    string result = Encoding.UTF8.GetString(backstream.ToArray());

                    writer.Close();

                    return result;
            }
            catch (Exception e)
            {
                // The message contains the whole source XML as well as the stylesheet location.
                throw new MigratorException(string.Format("Transform::DoTransformInMemory error. xslDoc=({0}), xmlSrc=({1})", xslDoc, xmlSrc), e);
            }
		    }
    }
}
