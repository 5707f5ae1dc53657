/*
 * A stand-in DLNA TV, not part of the program: the TV the casting tests talk to. It is a small
 * HTTP server on 127.0.0.1 at a free port that serves a UPnP MediaRenderer description
 * (AVTransport, RenderingControl, ConnectionManager) and answers the SOAP actions the program
 * sends: SetAVTransportURI, Play, Pause, Stop, Seek, GetTransportInfo, GetPositionInfo and
 * SetVolume. Like a TV, it fetches the media address it is given, before it answers, and turns
 * down what a TV turns down with a UPnP error (Play with nothing loaded, Pause when not playing, a
 * seek unit other than REL_TIME). Every action it gets is kept, with its arguments, in Actions.
 * The position moves only by Seek; no time passes here. Like many TVs, it answers AbsTime with
 * NOT_IMPLEMENTED: the position is its RelTime.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace DlnaTv;

/// <summary>A pretend TV on 127.0.0.1, started by the constructor and stopped by Dispose.</summary>
public sealed class StandInTv : IDisposable
{
    const string Av = "urn:schemas-upnp-org:service:AVTransport:1";
    const string Rc = "urn:schemas-upnp-org:service:RenderingControl:1";
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    readonly List<Received> _received = [];
    readonly object _lock = new();

    /// <summary>One SOAP action as the TV got it: the service, the action and its arguments by name.</summary>
    public sealed record Received(string Service, string Action, IReadOnlyDictionary<string, string> Args);

    public string Name { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    /// <summary>The description's address, as a TV announces it over SSDP.</summary>
    public string Location => $"http://127.0.0.1:{Port}/description.xml";
    public Uri AvTransport => new($"http://127.0.0.1:{Port}/ctl/AVTransport");
    public Uri Rendering => new($"http://127.0.0.1:{Port}/ctl/RenderingControl");

    /// <summary>NO_MEDIA_PRESENT, STOPPED, PLAYING or PAUSED_PLAYBACK.</summary>
    public string State { get; private set; } = "NO_MEDIA_PRESENT";
    public TimeSpan Position { get; private set; }
    public int Volume { get; private set; } = 50;
    public string? CurrentUri { get; private set; }
    /// <summary>The HTTP status of the last media fetch (0 when it got no answer), and the bytes it read.</summary>
    public int MediaStatus { get; private set; }
    public long MediaBytes { get; private set; }

    /// <summary>Every action so far, oldest first.</summary>
    public IReadOnlyList<Received> Actions { get { lock (_lock) return _received.ToList(); } }

    public StandInTv(string name = "Stand-in TV")
    {
        Name = name;
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    /// <summary>Puts media on the screen as if it had been chosen on the TV itself, fetched as SetAVTransportURI fetches.</summary>
    public void Load(string uri) => SetUri(uri);

    public void Dispose()
    {
        _listener.Stop();
        _http.Dispose();
    }

    async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    /// <summary>One request a connection: the description on GET, an action on POST.</summary>
    async Task ServeAsync(TcpClient client)
    {
        using var connection = client;
        try
        {
            var stream = client.GetStream();
            var head = await ReadHeadAsync(stream);
            var lines = head.Split("\r\n");
            var parts = lines[0].Split(' ');
            var length = lines.Select(l => l.Split(':', 2)).Where(h => h.Length == 2 && h[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                .Select(h => int.Parse(h[1].Trim(), CultureInfo.InvariantCulture)).FirstOrDefault();
            var body = new byte[length];
            await stream.ReadExactlyAsync(body);

            var (code, xml) = parts[0] == "GET" && parts[1] == "/description.xml" ? (200, Description())
                : parts[0] == "POST" && parts[1] is "/ctl/AVTransport" or "/ctl/RenderingControl" ? Act(Encoding.UTF8.GetString(body))
                : (404, "");
            var bytes = Encoding.UTF8.GetBytes(xml);
            var reply = $"HTTP/1.1 {code} {(code == 200 ? "OK" : code == 404 ? "Not Found" : "Internal Server Error")}\r\n" +
                        $"Content-Type: text/xml; charset=\"utf-8\"\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(reply));
            await stream.WriteAsync(bytes);
        }
        catch (Exception) { /* the caller went away; a TV carries on */ }
    }

    static async Task<string> ReadHeadAsync(NetworkStream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (head.Count < 4 || head[^4] != '\r' || head[^3] != '\n' || head[^2] != '\r' || head[^1] != '\n')
        {
            if (await stream.ReadAsync(one) == 0) throw new EndOfStreamException();
            head.Add(one[0]);
        }
        return Encoding.ASCII.GetString(head.ToArray(), 0, head.Count - 4);
    }

    string Description()
    {
        XNamespace ns = "urn:schemas-upnp-org:device-1-0";
        XElement Service(string kind, string id) => new(ns + "service",
            new XElement(ns + "serviceType", $"urn:schemas-upnp-org:service:{kind}:1"),
            new XElement(ns + "serviceId", $"urn:upnp-org:serviceId:{kind}"),
            new XElement(ns + "controlURL", $"/ctl/{id}"),
            new XElement(ns + "eventSubURL", $"/evt/{id}"),
            new XElement(ns + "SCPDURL", $"/{id}.xml"));
        return new XDocument(new XElement(ns + "root",
            new XElement(ns + "specVersion", new XElement(ns + "major", 1), new XElement(ns + "minor", 0)),
            new XElement(ns + "device",
                new XElement(ns + "deviceType", "urn:schemas-upnp-org:device:MediaRenderer:1"),
                new XElement(ns + "friendlyName", Name),
                new XElement(ns + "manufacturer", "Stand-in"),
                new XElement(ns + "modelName", "Stand-in TV"),
                new XElement(ns + "UDN", "uuid:" + Guid.NewGuid()),
                new XElement(ns + "serviceList", Service("AVTransport", "AVTransport"),
                    Service("RenderingControl", "RenderingControl"), Service("ConnectionManager", "ConnectionManager"))))).ToString();
    }

    /// <summary>Carries out one SOAP action and gives the status and the envelope to answer with.</summary>
    (int, string) Act(string envelope)
    {
        var call = XDocument.Parse(envelope).Descendants(Soap + "Body").Elements().First();
        var args = call.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
        var service = call.Name.NamespaceName;
        var action = call.Name.LocalName;
        lock (_lock) _received.Add(new Received(service, action, args));

        string Arg(string name) => args.TryGetValue(name, out var v) ? v : "";
        (int, string) Ok(params (string Name, object Value)[] outs) => (200, Envelope(new XElement(XName.Get(action + "Response", service),
            new XAttribute(XNamespace.Xmlns + "u", service), outs.Select(o => new XElement(o.Name, o.Value)))));
        (int, string) No(int code, string why) => (500, Envelope(new XElement(Soap + "Fault",
            new XElement("faultcode", "s:Client"), new XElement("faultstring", "UPnPError"),
            new XElement("detail", new XElement(XName.Get("UPnPError", "urn:schemas-upnp-org:control-1-0"),
                new XElement(XName.Get("errorCode", "urn:schemas-upnp-org:control-1-0"), code),
                new XElement(XName.Get("errorDescription", "urn:schemas-upnp-org:control-1-0"), why))))));

        lock (_lock)
            switch (service, action)
            {
                case (Av, "SetAVTransportURI"):
                    return SetUri(Arg("CurrentURI")) ? Ok() : No(716, "Resource not found");
                case (Av, "Play"):
                    if (CurrentUri is null) return No(701, "Transition not available");
                    State = "PLAYING";
                    return Ok();
                case (Av, "Pause"):
                    if (State != "PLAYING") return No(701, "Transition not available");
                    State = "PAUSED_PLAYBACK";
                    return Ok();
                case (Av, "Stop"):
                    State = CurrentUri is null ? "NO_MEDIA_PRESENT" : "STOPPED";
                    Position = TimeSpan.Zero;
                    return Ok();
                case (Av, "Seek"):
                    if (Arg("Unit") != "REL_TIME") return No(710, "Seek mode not supported");
                    if (CurrentUri is null) return No(701, "Transition not available");
                    if (!TimeSpan.TryParse(Arg("Target"), CultureInfo.InvariantCulture, out var to) || to < TimeSpan.Zero)
                        return No(711, "Illegal seek target");
                    Position = to;
                    return Ok();
                case (Av, "GetTransportInfo"):
                    return Ok(("CurrentTransportState", State), ("CurrentTransportStatus", "OK"), ("CurrentSpeed", "1"));
                case (Av, "GetPositionInfo"):
                    var at = Position.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
                    return Ok(("Track", CurrentUri is null ? 0 : 1), ("TrackDuration", "NOT_IMPLEMENTED"), ("TrackMetaData", ""),
                        ("TrackURI", CurrentUri ?? ""), ("RelTime", at), ("AbsTime", "NOT_IMPLEMENTED"), ("RelCount", 2147483647), ("AbsCount", 2147483647));
                case (Rc, "SetVolume"):
                    if (!int.TryParse(Arg("DesiredVolume"), NumberStyles.None, CultureInfo.InvariantCulture, out var volume) || volume > 100)
                        return No(402, "Invalid Args");
                    Volume = volume;
                    return Ok();
                default:
                    return No(401, "Invalid Action");
            }
    }

    static string Envelope(XElement content) =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", Soap.NamespaceName),
            new XAttribute(Soap + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
            new XElement(Soap + "Body", content)).ToString(SaveOptions.DisableFormatting);

    /// <summary>Takes the media address and reads the start of it, as a TV does before playing; false when it is no web address.</summary>
    bool SetUri(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var address) || address.Scheme is not ("http" or "https")) return false;
        CurrentUri = uri;
        State = "STOPPED";
        Position = TimeSpan.Zero;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            request.Headers.Range = new RangeHeaderValue(0, 65535);
            using var response = _http.Send(request);
            MediaStatus = (int)response.StatusCode;
            using var media = response.Content.ReadAsStream();
            // A TV that was sent the whole file reads only as much as it asked for.
            var buffer = new byte[16384];
            long read = 0;
            for (int n; read < 65536 && (n = media.Read(buffer)) > 0;) read += n;
            MediaBytes = read;
        }
        catch (Exception) { MediaStatus = 0; MediaBytes = 0; }
        return true;
    }
}
