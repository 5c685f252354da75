/*
 * Stand-in for the vendor's three SOAP web services that Auto Update calls (UpdateService,
 * MessageService and ContractService, through the proxies in src/*WebService/Reference.cs), and
 * for the web server that the update files are downloaded from.
 *
 * Started as: Services.exe <port> <data folder>. It listens on http://localhost:<port>/ and
 * answers SOAP 1.1 requests on any path by the operation named in the request body:
 *   GetVersionSetInstalled(product, serialNo, version): the newest version of the product in the
 *     data folder, or the version asked about when there is none newer.
 *   GetUpdatesWithSerial(product, version, serialNo): the update node of that newest version
 *     when it is newer than the version asked about, otherwise no node. The node gets its
 *     version, the url its files are served from and each file's size in KB (when not given).
 *   GetMessage(productName, serialNo): the product's newest message (the last in its file), or
 *     no node when the product has none.
 *   GetContractExpiryDate(product, serialNo): always refused with a SOAP fault.
 * GET (or HEAD) /files/<product>/<version>/<file> serves a file of that update, and
 * /files/<product>/<version>/ (the update's url) that version's terms.
 *
 * Data folder:
 *   updates/<product>/<version>/update.xml  an <update> element with <file> children; the
 *                                           files' url attributes are names in that folder
 *   updates/<product>/<version>/<files>     the files to download
 *   updates/<product>/<version>/terms.txt   the terms of the update (none: not found)
 *   messages/<product>.xml                  <messages> with <message> children
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace BRAROZO.Updates.Services
{
    class Program
    {
        private const string _serviceNamespace = "http://www.vendor.example/updateservice";
        private const string _soapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        private static string _dataFolder;

        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: Services.exe <port> <data folder>");
                return 1;
            }

            _dataFolder = Path.GetFullPath(args[1]);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + args[0] + "/");
            listener.Start();

            Console.WriteLine("Listening on http://localhost:" + args[0] + "/, data folder " + _dataFolder);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(Answer, context);
            }
        }

        private static void Answer(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;

            try
            {
                if (context.Request.HttpMethod == "GET" || context.Request.HttpMethod == "HEAD")
                {
                    ServeFile(context);
                }
                else
                {
                    AnswerSoap(context);
                }

                context.Response.Close();
            }
            catch (Exception ex)
            {
                // A request that cannot be answered, or a client that went away, only drops the
                // connection.
                Console.Error.WriteLine("Error answering " + context.Request.Url + ": " + ex.Message);
                context.Response.Abort();
            }
        }

        #region Files

        private static void ServeFile(HttpListenerContext context)
        {
            string[] parts = context.Request.Url.AbsolutePath.Trim('/').Split(new char[] { '/' }, 4);
            string file = null;

            if (parts.Length == 3 && parts[0] == "files")
            {
                parts = new string[] { parts[0], parts[1], parts[2], "terms.txt" };
            }

            if (parts.Length == 4 && parts[0] == "files")
            {
                string folder = GetUpdateFolder(Uri.UnescapeDataString(parts[1]), Uri.UnescapeDataString(parts[2]));

                if (folder != null)
                {
                    file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(parts[3])));

                    if (!file.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(file))
                    {
                        file = null;
                    }
                }
            }

            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> " + (file ?? "not found"));

            if (file == null)
            {
                context.Response.StatusCode = 404;
                return;
            }

            using (FileStream stream = File.OpenRead(file))
            {
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength64 = stream.Length;
                if (context.Request.HttpMethod == "GET")
                {
                    stream.CopyTo(context.Response.OutputStream);
                }
            }
        }

        #endregion

        #region SOAP

        private static void AnswerSoap(HttpListenerContext context)
        {
            XmlDocument request = new XmlDocument();
            request.Load(context.Request.InputStream);

            XmlNamespaceManager names = new XmlNamespaceManager(request.NameTable);
            names.AddNamespace("soap", _soapNamespace);
            XmlElement call = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/*", names);

            string operation = call.LocalName;
            string baseUrl = "http://" + context.Request.Url.Authority + "/files/";

            switch (operation)
            {
                case "GetVersionSetInstalled":
                    {
                        string version = Parameter(call, "version");
                        string newest = GetNewestVersion(Parameter(call, "product"), version);
                        Console.WriteLine(operation + " " + Parameter(call, "product") + " " + version + " -> " + newest);
                        WriteResult(context, operation, newest, null);
                        break;
                    }
                case "GetUpdatesWithSerial":
                    {
                        string product = Parameter(call, "product");
                        string version = Parameter(call, "version");
                        XmlElement update = GetUpdate(product, version, baseUrl);
                        Console.WriteLine(operation + " " + product + " " + version + " -> " + (update == null ? "no update" : update.GetAttribute("version")));
                        WriteResult(context, operation, null, update);
                        break;
                    }
                case "GetMessage":
                    {
                        string product = Parameter(call, "productName");
                        XmlElement message = GetMessage(product);
                        Console.WriteLine(operation + " " + product + " -> " + (message == null ? "no message" : "message " + message.GetAttribute("id")));
                        WriteResult(context, operation, null, message);
                        break;
                    }
                case "GetContractExpiryDate":
                    Console.WriteLine(operation + " " + Parameter(call, "product") + " " + Parameter(call, "serialNo") + " -> refused");
                    WriteFault(context, "No licence contract found for product " + Parameter(call, "product") + ", serial number " + Parameter(call, "serialNo"));
                    break;
                default:
                    Console.WriteLine(operation + " -> unknown");
                    WriteFault(context, "Unknown operation: " + operation);
                    break;
            }
        }

        private static string Parameter(XmlElement call, string name)
        {
            foreach (XmlNode node in call.ChildNodes)
            {
                if (node.LocalName == name)
                {
                    return node.InnerText;
                }
            }

            return "";
        }

        /// <summary>
        /// Writes the response envelope of an operation: the text result, or the node inside the
        /// result element, or no result element for no node.
        /// </summary>
        private static void WriteResult(HttpListenerContext context, string operation, string text, XmlElement node)
        {
            XmlDocument response = NewEnvelope();
            XmlElement answer = response.CreateElement(operation + "Response", _serviceNamespace);
            response.DocumentElement.FirstChild.AppendChild(answer);

            if (text != null || node != null)
            {
                XmlElement result = response.CreateElement(operation + "Result", _serviceNamespace);
                answer.AppendChild(result);

                if (text != null)
                {
                    result.InnerText = text;
                }
                else
                {
                    result.AppendChild(response.ImportNode(node, true));
                }
            }

            Send(context, 200, response);
        }

        private static void WriteFault(HttpListenerContext context, string text)
        {
            XmlDocument response = NewEnvelope();
            XmlElement fault = response.CreateElement("soap", "Fault", _soapNamespace);
            response.DocumentElement.FirstChild.AppendChild(fault);
            fault.AppendChild(response.CreateElement("faultcode")).InnerText = "soap:Server";
            fault.AppendChild(response.CreateElement("faultstring")).InnerText = text;
            fault.AppendChild(response.CreateElement("detail"));

            Send(context, 500, response);
        }

        private static XmlDocument NewEnvelope()
        {
            XmlDocument response = new XmlDocument();
            response.AppendChild(response.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement envelope = response.CreateElement("soap", "Envelope", _soapNamespace);
            response.AppendChild(envelope);
            envelope.AppendChild(response.CreateElement("soap", "Body", _soapNamespace));
            return response;
        }

        private static void Send(HttpListenerContext context, int status, XmlDocument response)
        {
            byte[] body = new UTF8Encoding(false).GetBytes(response.OuterXml);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        #endregion

        #region Data

        /// <summary>
        /// The name of the product's newest version folder, or the version asked about when none
        /// is newer.
        /// </summary>
        private static string GetNewestVersion(string product, string version)
        {
            string newest = version;
            Version newestVersion = new Version(version);
            string productFolder = Path.Combine(_dataFolder, "updates", product);

            if (Directory.Exists(productFolder))
            {
                foreach (string folder in Directory.GetDirectories(productFolder))
                {
                    Version folderVersion;
                    if (Version.TryParse(Path.GetFileName(folder), out folderVersion) && newestVersion < folderVersion)
                    {
                        newest = Path.GetFileName(folder);
                        newestVersion = folderVersion;
                    }
                }
            }

            return newest;
        }

        /// <summary>
        /// The update node of the product's newest version when it is newer than the version asked
        /// about, with its version, url and file sizes filled in; null otherwise.
        /// </summary>
        private static XmlElement GetUpdate(string product, string version, string baseUrl)
        {
            string newest = GetNewestVersion(product, version);

            if (new Version(newest) <= new Version(version))
            {
                return null;
            }

            string folder = GetUpdateFolder(product, newest);
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(folder, "update.xml"));
            XmlElement update = doc.DocumentElement;

            update.SetAttribute("version", newest);
            update.SetAttribute("url", baseUrl + Uri.EscapeDataString(product) + "/" + newest + "/");

            foreach (XmlElement file in update.SelectNodes("file"))
            {
                string path = Path.Combine(folder, file.GetAttribute("url"));
                if (!file.HasAttribute("size") && File.Exists(path))
                {
                    file.SetAttribute("size", ((new FileInfo(path).Length + 1023) / 1024).ToString());
                }
            }

            return update;
        }

        /// <summary>
        /// The last message in the product's message file, or null when there is none.
        /// </summary>
        private static XmlElement GetMessage(string product)
        {
            string file = Path.Combine(_dataFolder, "messages", product + ".xml");

            if (!File.Exists(file))
            {
                return null;
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlNodeList messages = doc.DocumentElement.SelectNodes("message");

            return messages.Count == 0 ? null : (XmlElement)messages[messages.Count - 1];
        }

        private static string GetUpdateFolder(string product, string version)
        {
            string folder = Path.Combine(_dataFolder, "updates", product, version);

            return Directory.Exists(folder) ? folder : null;
        }

        #endregion
    }
}
