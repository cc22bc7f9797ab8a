// Stand-in for the aqua server, which commands the agents and is not rebuilt here: a small SOAP endpoint
// for the calls of the agent's aquaAgentWebservice, serving what its data folder holds:
//   agents.txt             a line per agent: its code and the agent version the server accepts
//   tasks/*.xml            each a RanorexTaskWeb, handed out once, in name order
//   scripts/<guid>.xml     the scripts (RanorexScriptFileWeb[]) of a process element revision
//   abort-<id>             while it exists, updates of that process element execution are answered Abort
// Every call received is written to received/ and a line to stdout.
// Usage: aquaServer.exe <service URL on a loopback address> [data folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using aqua.ProcessEngine.WebServiceProxy;

namespace aquaServer
{
    /// <summary>
    /// Runs a background thread that takes each HTTP request from an HttpListener, loads its body
    /// as a SOAP envelope and reads the call's arguments with an XmlSerializer built from the
    /// parameters of the same-named aquaAgentWebservice method. It saves each request under a
    /// four-digit number taken from an interlocked counter, then passes the call to Call. Call
    /// rereads agents.txt each time and raises an exception if the first argument names no listed
    /// agent. Any exception from Call becomes a SOAP fault with status 500. Other calls get a
    /// Response wrapper that is empty for void methods or holds the result, and the lock on the
    /// handed-out set keeps two GetRanorexTask calls from returning the same file.
    /// </summary>
    public class Program
    {
        private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        private readonly string _dataDir;
        private readonly HashSet<string> _handedOutTasks = new HashSet<string>();
        private int _callCount;

        private Program(string _dataDir)
        {
            this._dataDir = Path.GetFullPath(_dataDir);
            Directory.CreateDirectory(Path.Combine(this._dataDir, "received"));
        }

        public static void Main(string[] args)
        {
            Start(args[0], args.Length > 1 ? args[1] : "data");
            Console.WriteLine("aqua server stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts answering the calls to the host and port of the URL.
        /// </summary>
        public static HttpListener Start(string _url, string _dataDir)
        {
            var server = new Program(_dataDir);
            var listener = new HttpListener();
            listener.Prefixes.Add(new Uri(_url).GetLeftPart(UriPartial.Authority) + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        server.Answer(listener.GetContext());
                    }
                    catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private void Answer(HttpListenerContext _context)
        {
            var request = new XmlDocument();
            request.Load(_context.Request.InputStream);
            var call = (XmlElement)request.GetElementsByTagName("Body", SoapNamespace)[0].FirstChild;
            var method = typeof(aquaAgentWebservice).GetMethod(call.LocalName);
            var args = (object[])Serializer(call.LocalName,
                method.GetParameters().Select(p => Tuple.Create(p.Name, p.ParameterType))).Deserialize(new XmlNodeReader(call));

            var number = Interlocked.Increment(ref _callCount);
            var file = Path.Combine(_dataDir, "received", string.Format("{0:D4}-{1}.xml", number, call.LocalName));
            request.Save(file);
            Console.WriteLine("{0:D4} {1} from {2}: {3}", number, call.LocalName, args[0], file);

            object result = null;
            string fault = null;
            try
            {
                result = Call(call.LocalName, args);
            }
            catch (Exception e)
            {
                fault = e.Message;
            }

            var response = new MemoryStream();
            using (var writer = XmlWriter.Create(response, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartElement("soap", "Envelope", SoapNamespace);
                writer.WriteStartElement("soap", "Body", SoapNamespace);
                if (fault != null)
                {
                    writer.WriteStartElement("soap", "Fault", SoapNamespace);
                    writer.WriteElementString("faultcode", "soap:Server");
                    writer.WriteElementString("faultstring", fault);
                    writer.WriteEndElement();
                }
                else if (method.ReturnType == typeof(void))
                {
                    Serializer(call.LocalName + "Response", new Tuple<string, Type>[0]).Serialize(writer, new object[0]);
                }
                else
                {
                    Serializer(call.LocalName + "Response", new[] { Tuple.Create(call.LocalName + "Result", method.ReturnType) })
                        .Serialize(writer, new[] { result });
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            _context.Response.StatusCode = fault == null ? 200 : 500;
            _context.Response.ContentType = "text/xml; charset=utf-8";
            _context.Response.Close(response.ToArray(), false);
        }

        private object Call(string _method, object[] _args)
        {
            var acceptedVersions = File.ReadAllLines(Path.Combine(_dataDir, "agents.txt"))
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length == 2).ToDictionary(fields => fields[0], fields => fields[1]);
            string acceptedVersion;
            if (!acceptedVersions.TryGetValue((string)_args[0], out acceptedVersion))
                throw new Exception("Agent not recognized: " + _args[0]);

            switch (_method)
            {
                case "CheckAgentVersion":
                    var accepted = acceptedVersion == (string)_args[1];
                    return new AgentVersionCheckResult
                    {
                        CheckResult = accepted,
                        ServerVersion = acceptedVersion,
                        Explanation = accepted ? null : "The server accepts agent version " + acceptedVersion + " only."
                    };
                case "GetRanorexTask":
                    lock (_handedOutTasks)
                    {
                        var next = Directory.GetFiles(Path.Combine(_dataDir, "tasks"), "*.xml").OrderBy(f => f, StringComparer.Ordinal)
                            .FirstOrDefault(f => !_handedOutTasks.Contains(f));
                        if (next == null)
                            return null;
                        _handedOutTasks.Add(next);
                        return Read(next, typeof(RanorexTaskWeb));
                    }
                case "GetRanorexScriptFilesContent":
                    return Read(Path.Combine(_dataDir, "scripts", _args[1] + ".xml"), typeof(RanorexScriptFileWeb[]));
                case "SendUpdateRanorex":
                    var executionId = ((RanorexProcessElementStatusUpdateWeb)_args[1]).ProcessElementExecutionId;
                    if (File.Exists(Path.Combine(_dataDir, "abort-" + executionId)))
                        return new ExecutionRequest { Type = ExecutionRequestType.Abort, ProcessElementExecutionId = executionId };
                    return null;
                default:
                    return null;
            }
        }

        private static object Read(string _file, Type _type)
        {
            using (var stream = File.OpenRead(_file))
                return new XmlSerializer(_type).Deserialize(stream);
        }

        /// <summary>
        /// The serializer of a call's or an answer's wrapper element, as the SOAP client writes and reads it.
        /// </summary>
        private static XmlSerializer Serializer(string _element, IEnumerable<Tuple<string, Type>> _members)
        {
            var mapping = new XmlReflectionImporter().ImportMembersMapping(_element, aquaAgentWebservice.Namespace,
                _members.Select(m => new XmlReflectionMember { MemberName = m.Item1, MemberType = m.Item2 }).ToArray(), true);
            return XmlSerializer.FromMappings(new[] { mapping })[0];
        }
    }
}
