/*
 * Reads an XML batch from disk, wraps it in a SOAP envelope's CDATA section, can save a copy of
 * that envelope to a folder, and posts it over TLS 1.2 with a client certificate loaded from a PFX
 * file. The response body comes back as a string with &lt; and &gt; turned back into angle
 * brackets, while exceptions in generaCFDI33_IF are returned as message strings instead of being
 * thrown.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace GenerarCFDI_IF
{
    public class Service
    {
        public static string sms(string msm)
        {
            return msm;
        }
        
        public static string generaCFDI33_IF(string rutaXML, string rutapfx, string passwordpfx, string endpoint, string soapAction, string rutaArchivoEnvio)
        {
            try
            {
                String xmlGenerado;
                using (StreamReader r = new StreamReader(rutaXML, Encoding.UTF8))
                {
                    xmlGenerado = r.ReadToEnd(); //Archivo xml recibido de ERP
                }

                XmlDocument doc = new XmlDocument();

                // The {0} placeholder sits inside CDATA, so LoadXml treats the batch text as
                // character data under root rather than as elements.
                string sTemplateRequest =
                  @"<?xml version=""1.0"" encoding=""utf-8""?>
                  <soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:tem=""http://tempuri.org/"">
                   <soapenv:Header/>
                   <soapenv:Body>
                      <tem:GenerarCFDI>
                         <!--Optional:-->
                         <tem:batchCFDI><![CDATA[<root>{0}</root>]]></tem:batchCFDI>
                      </tem:GenerarCFDI>
                   </soapenv:Body>
                </soapenv:Envelope>";

                string soapEnvelope = string.Format(sTemplateRequest, xmlGenerado);
                // A malformed envelope throws here and comes back as "Exception #2".
                doc.LoadXml(soapEnvelope);

                try
                {
                    try {
                        // A null or empty folder skips the copy; each copy gets a new GUID name,
                        // and a save failure is only logged, so sending still goes ahead.
                        if (rutaArchivoEnvio != null && !rutaArchivoEnvio.Equals(""))
                            doc.Save(Path.Combine(rutaArchivoEnvio, Guid.NewGuid() + ".xml"));
                    } catch (Exception ex) {
                        Console.WriteLine("Exception: " + ex.Message);
                    }


                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    // A missing file or wrong password surfaces as "Exception #1".
                    var clientCertificate = new X509Certificate2(rutapfx, passwordpfx);

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
                    request.Method = "POST";
                    // Milliseconds, so 45 seconds.
                    request.Timeout = 45000;
                    // envoltura SOAP Action
                    request.Headers.Add("SOAPAction", soapAction);

                    request.ContentType = "text/xml;charset=\"utf-8\"";
                    request.Accept = "text/xml";
                    request.ClientCertificates.Add(clientCertificate);

                    // Insert SOAP envelope
                    using (Stream stm = request.GetRequestStream())
                    {
                        doc.Save(stm);
                    }

                    // grab the response
                    using (WebResponse response = request.GetResponse())
                    {
                        using (StreamReader rd = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            String sourceData = rd.ReadToEnd();
                            // For example "&lt;Comprobante/&gt;" becomes "<Comprobante/>", while
                            // other entities such as &amp; stay escaped.
                            sourceData = sourceData?.Replace("&lt;", "<")?.Replace("&gt;", ">");
                            return sourceData;
                        }
                    }
                } catch (Exception ex) {
                    // GetResponse throws a WebException for HTTP error statuses, so those also
                    // arrive here as text.
                    return "Exception #1: " + ex.Message;
                }
            } catch (Exception ex) {
                return "Exception #2: " + ex.Message;
            }
        }
    }
}
