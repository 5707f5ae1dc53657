/*
 * Discovers UPnP media renderers on the local network and drives them through their AVTransport
 * and RenderingControl services. DlnaDevices sends SSDP M-SEARCH multicasts from every
 * multicast-capable IPv4 interface, collects the LOCATION headers, fetches each description XML
 * and keeps the renderers in a lock-guarded shared list, raising Changed whenever that list
 * changes. DlnaControl turns each playback command into a SOAP POST to the device's control URL.
 * PlayAsync shares the file through DlnaServer on the address facing the TV, sets it as the
 * transport URI with DIDL-Lite metadata, starts playback and seeks once the TV reports PLAYING;
 * state and position are read back by asking the TV.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace CalvaVex;

/// <summary>A Smart TV that can play what this PC shares over the local network — no Google account,
/// no developer registration, no Chromecast: it's the UPnP/DLNA renderer almost every TV has had for the last
/// decade. Audio/subtitles don't translate (that's Chromecast's thing) — this is "the TV is just the
/// screen", which for a 4K movie is plenty.</summary>
internal sealed record DlnaDevice(string Name, string Location, Uri AvTransport, Uri? Rendering, string Id)
{
    /// <summary>Where this device announced itself from (for "share links and optimise are only for it" checks).</summary>
    public IPAddress? Address => IPAddress.TryParse(new Uri(Location).Host, out var ip) ? ip : null;
}

/// <summary>
/// Holds the discovered renderers; every member is static, so all windows share one list and one
/// rate limit.
/// </summary>
internal static class DlnaDevices
{
    /// <summary>Things answering the SSDP question — usually within a couple of seconds.</summary>
    public static event Action? Changed;
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while a search adds or
    /// replaces devices.
    /// </summary>
    public static IReadOnlyList<DlnaDevice> Found { get { lock (_lock) return _found.ToList(); } }
    static readonly List<DlnaDevice> _found = new();
    static readonly object _lock = new();
    /// <summary>
    /// A description fetch that hangs gives up after 6 seconds and is logged by AddFromLocation, so
    /// one silent device cannot stall the rest.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };
    static DateTime _last = DateTime.MinValue;
    static bool _searching;

    /// <summary>Ask the network (rate-limited).</summary>
    public static void Search(bool clear = false)
    {
        // A call made during a running search, or within 5 seconds of the last one, is dropped
        // entirely, including its clear request.
        if (_searching || DateTime.Now - _last < TimeSpan.FromSeconds(5)) return;
        _searching = true;
        _last = DateTime.Now;
        if (clear)
        {
            lock (_lock) _found.Clear();
            Changed?.Invoke();
        }
        // Runs in the background so the caller returns at once; results arrive through Changed as
        // each description is read.
        _ = Task.Run(async () =>
        {
            try
            {
                var locations = await SsdpSearch(TimeSpan.FromSeconds(4));
                App.Log($"DLNA: {locations.Count} answer(s)");
                // Descriptions are fetched one after another, so a slow device delays those behind
                // it by up to the HTTP timeout.
                foreach (var location in locations) await AddFromLocation(location);
            }
            catch (Exception e) { App.Log("DLNA search: " + e.Message); }
            finally { _searching = false; }
        });
    }

    /// <summary>Add one device from its LOCATION URL — the description XML that SSDP announces. The first
    /// device in it that offers AVTransport is taken.</summary>
    public static async Task<DlnaDevice?> AddFromLocation(string location)
    {
        try
        {
            var xml = await Http.GetStringAsync(location);
            var doc = XDocument.Parse(xml);
            var ns = (XNamespace)"urn:schemas-upnp-org:device-1-0";
            var baseStr = doc.Root?.Element(ns + "URLBase")?.Value;
            // A non-empty URLBase overrides the LOCATION URL as the base that relative control
            // URLs resolve against.
            var baseUrl = baseStr is { Length: > 0 } b ? new Uri(b) : new Uri(location);
            // Descendants walks root and embedded devices in document order, so the root wins if
            // both offer AVTransport.
            foreach (var device in doc.Descendants(ns + "device"))
            {
                var services = device.Element(ns + "serviceList")?.Elements(ns + "service").ToList() ?? new();
                // Finds the first service whose type contains the given fragment and resolves its
                // controlURL against baseUrl; a relative "/ctl/AV" keeps the description's host
                // and port.
                Uri? Service(string kind) =>
                    services.FirstOrDefault(s => (s.Element(ns + "serviceType")?.Value ?? "").Contains(kind)) is { } service
                    && service.Element(ns + "controlURL")?.Value is { } control
                        ? new Uri(baseUrl, control) : null;
                if (Service(":AVTransport:") is not { } av) continue; // not a renderer — a modem, a printer...
                var name = device.Element(ns + "friendlyName")?.Value?.Trim();
                // Without a UDN the LOCATION URL becomes the identity, so the same TV re-announced
                // elsewhere would be listed twice.
                var udn = device.Element(ns + "UDN")?.Value ?? location;
                // A blank friendlyName falls back to the host part of the LOCATION URL.
                var found = new DlnaDevice(string.IsNullOrWhiteSpace(name) ? new Uri(location).Host : name!,
                    location, av, Service(":RenderingControl:"), udn);
                // Removing by Id first keeps one entry per device, with the latest description
                // replacing the older one.
                lock (_lock) { _found.RemoveAll(d => d.Id == found.Id); _found.Add(found); }
                App.Log($"DLNA: found \"{found.Name}\""); Changed?.Invoke();
                return found;
            }
        }
        catch (Exception e) { App.Log($"DLNA: couldn't read {location}: {e.Message}"); }
        return null;
    }

    /// <summary>Which of our addresses the TV can reach (its own subnet, loopback for the self-test).</summary>
    public static IPAddress AddressFacing(DlnaDevice device)
    {
        // A loopback device gets loopback back, so a local self-test never routes through a real
        // interface.
        if (device.Address is { } a && IPAddress.IsLoopback(a)) return IPAddress.Loopback;
        try
        {
            // The OS picks the outgoing interface for this destination — no packet leaves (UDP connect only sets a route).
            using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // A LOCATION host that is a name rather than an IP gives a null Address, so the route
            // to the SSDP multicast group is used instead.
            sock.Connect(device.Address ?? IPAddress.Parse("239.255.255.250"), 1900);
            if (sock.LocalEndPoint is IPEndPoint ep) return ep.Address;
        }
        catch { }
        // If the socket throws, the first up, multicast-capable IPv4 address is used, and loopback
        // only when there is none.
        return LocalAddresses().FirstOrDefault() ?? IPAddress.Loopback;
    }

    /// <summary>
    /// Only up, non-loopback, multicast-capable interfaces count, and only their IPv4 addresses.
    /// </summary>
    static IEnumerable<IPAddress> LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.SupportsMulticast)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(u => u.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));

    static async Task<HashSet<string>> SsdpSearch(TimeSpan wait)
    {
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var target = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
        var clients = new List<UdpClient>();
        foreach (var local in LocalAddresses())
        {
            try
            {
                // Binding to each local address with port 0 sends the search out of every
                // interface and gets replies on that same socket.
                var udp = new UdpClient(new IPEndPoint(local, 0));
                clients.Add(udp);
                // Asks both for MediaRenderer devices and for AVTransport services, since TVs may
                // answer only one of the two.
                foreach (var st in new[] { "urn:schemas-upnp-org:device:MediaRenderer:1", "urn:schemas-upnp-org:service:AVTransport:1" })
                {
                    var msg = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\n" +
                        "HOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + st + "\r\n\r\n");
                    await udp.SendAsync(msg, msg.Length, target);
                }
            }
            catch (Exception e) { App.Log($"DLNA: can't search on {local}: {e.Message}"); }
        }
        var until = DateTime.UtcNow + wait;
        // Every socket listens in parallel until one shared deadline, so the whole wait is about
        // the given time, not that time per interface.
        await Task.WhenAll(clients.Select(async udp =>
        {
            while (DateTime.UtcNow < until)
            {
                var receive = udp.ReceiveAsync();
                // Whichever finishes first decides: if the delay wins, this socket stops
                // listening.
                if (await Task.WhenAny(receive, Task.Delay(until - DateTime.UtcNow)) != receive) break;
                try
                {
                    var reply = Encoding.ASCII.GetString((await receive).Buffer);
                    var loc = reply.Split("\r\n").FirstOrDefault(l => l.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase));
                    // "LOCATION:" is 9 characters, so the slice and Trim leave just the URL; the
                    // case-insensitive set folds repeated answers from one device.
                    if (loc != null) lock (found) found.Add(loc[9..].Trim());
                }
                catch { break; }
            }
        }));
        foreach (var udp in clients) udp.Dispose();
        return found;
    }
}

/// <summary>The UPnP conversation: SOAP over plain HTTP.</summary>
internal static class DlnaControl
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    const string Av = "urn:schemas-upnp-org:service:AVTransport:1";
    const string Rc = "urn:schemas-upnp-org:service:RenderingControl:1";

    /// <summary>
    /// Wraps the action in a SOAP envelope whose element is in the service namespace; args are
    /// inserted raw, so callers escape any text they pass.
    /// </summary>
    static async Task<XDocument> Soap(Uri control, string service, string action, string args)
    {
        var body = $"""
            <?xml version="1.0" encoding="utf-8"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/" s:encodingStyle="http://schemas.xmlsoap.org/soap/encoding/"><s:Body><u:{action} xmlns:u="{service}">{args}</u:{action}></s:Body></s:Envelope>
            """;
        using var req = new HttpRequestMessage(HttpMethod.Post, control)
        {
            Content = new StringContent(body, Encoding.UTF8, "text/xml")
        };
        req.Content.Headers.ContentType!.CharSet = "utf-8";
        // UPnP control expects the header value as "service#action" in double quotes.
        req.Headers.TryAddWithoutValidation("SOAPACTION", $"\"{service}#{action}\"");
        using var resp = await Http.SendAsync(req);
        var responseText = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            // The TV says why in the body (a UPnPError) — and only bubbling it up makes "No." debuggable.
            var why = XDocument.Parse(responseText).Descendants().FirstOrDefault(e => e.Name.LocalName == "errorDescription")?.Value;
            // The message becomes, for example, "the TV said no to Seek: Illegal seek target", or
            // "the TV said no to Seek (500)" when there is no errorDescription.
            throw new InvalidOperationException($"the TV said no to {action}" + (why != null ? ": " + why : $" ({(int)resp.StatusCode})"));
        }
        return XDocument.Parse(responseText);
    }

    static string Esc(string s) => System.Security.SecurityElement.Escape(s) ?? "";
    /// <summary>
    /// Clamps to zero and formats hours, minutes and seconds, dropping fractions: 3725.4 gives
    /// "01:02:05" and -3 gives "00:00:00".
    /// </summary>
    static string Time(double seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture);

    public static async Task PlayAsync(DlnaDevice d, string file, double startSeconds, bool picture)
    {
        var url = DlnaServer.Share(file, DlnaDevices.AddressFacing(d));
        var mime = DlnaServer.Mime(file);
        var size = new FileInfo(file).Length;
        // These flags are "this file, not speedable, range-capable, no good DLNA profile otherwise" — what a picky TV wants to see.
        var flags = picture ? "DLNA.ORG_OP=00;DLNA.ORG_CI=0;DLNA.ORG_FLAGS=00900000000000000000000000000000"
                            : "DLNA.ORG_OP=01;DLNA.ORG_CI=0;DLNA.ORG_FLAGS=01700000000000000000000000000000";
        var didl = "<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\">" +
            $"<item id=\"1\" parentID=\"0\" restricted=\"1\"><dc:title>{Esc(Path.GetFileNameWithoutExtension(file))}</dc:title>" +
            $"<upnp:class>{(picture ? "object.item.imageItem.photo" : "object.item.videoItem")}</upnp:class>" +
            $"<res protocolInfo=\"http-get:*:{mime}:{flags}\" size=\"{size}\">{Esc(url)}</res></item></DIDL-Lite>";
        // Failure here is ignored, so a TV that rejects Stop while idle does not block the new
        // file.
        try { await Soap(d.AvTransport, Av, "Stop", "<InstanceID>0</InstanceID>"); } catch { }
        // The DIDL-Lite is escaped once more because it travels as text inside the SOAP argument.
        await Soap(d.AvTransport, Av, "SetAVTransportURI", $"<InstanceID>0</InstanceID><CurrentURI>{Esc(url)}</CurrentURI><CurrentURIMetaData>{Esc(didl)}</CurrentURIMetaData>");
        await Soap(d.AvTransport, Av, "Play", "<InstanceID>0</InstanceID><Speed>1</Speed>");
        // Pictures never seek, and starts under one second just play from the beginning.
        if (!picture && startSeconds >= 1)
        {
            // Seeking a stream the TV hasn't buffered yet dies politely: wait until it says it's playing, then jump.
            for (int i = 0; i < 20; i++)
            {
                await Task.Delay(500);
                if (await StateAsync(d) == "PLAYING") break;
            }
            // After 20 polls of 500 ms, about 10 seconds, the seek is sent even if PLAYING never
            // appeared.
            await SeekAsync(d, startSeconds);
        }
    }
    public static Task PauseAsync(DlnaDevice d) => Soap(d.AvTransport, Av, "Pause", "<InstanceID>0</InstanceID>");
    public static Task ResumeAsync(DlnaDevice d) => Soap(d.AvTransport, Av, "Play", "<InstanceID>0</InstanceID><Speed>1</Speed>");
    public static Task StopAsync(DlnaDevice d) => Soap(d.AvTransport, Av, "Stop", "<InstanceID>0</InstanceID>");
    public static Task SeekAsync(DlnaDevice d, double seconds) => Soap(d.AvTransport, Av, "Seek", $"<InstanceID>0</InstanceID><Unit>REL_TIME</Unit><Target>{Time(seconds)}</Target>");
    public static async Task SetVolumeAsync(DlnaDevice d, double volume01)
    {
        // A device without RenderingControl returns quietly instead of throwing.
        if (d.Rendering == null) return; // not every TV implements the volume service — the remote still has +/-
        // Maps 0..1 onto 0..100: 0.456 becomes 46, and 1.3 is clamped to 100.
        await Soap(d.Rendering, Rc, "SetVolume", $"<InstanceID>0</InstanceID><Channel>Master</Channel><DesiredVolume>{(int)Math.Round(Math.Clamp(volume01, 0, 1) * 100)}</DesiredVolume>");
    }

    /// <summary>
    /// Returns the state string as the TV sends it, such as "PLAYING", or null when the reply lacks
    /// CurrentTransportState.
    /// </summary>
    public static async Task<string?> StateAsync(DlnaDevice d) =>
        (await Soap(d.AvTransport, Av, "GetTransportInfo", "<InstanceID>0</InstanceID>")).Descendants()
        .FirstOrDefault(e => e.Name.LocalName == "CurrentTransportState")?.Value;

    /// <summary>
    /// A RelTime of "00:01:30" gives 90 seconds; a missing or unparsable value gives null rather
    /// than throwing.
    /// </summary>
    public static async Task<double?> PositionAsync(DlnaDevice d) =>
        TimeSpan.TryParse((await Soap(d.AvTransport, Av, "GetPositionInfo", "<InstanceID>0</InstanceID>")).Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "RelTime")?.Value, System.Globalization.CultureInfo.InvariantCulture, out var t)
        ? t.TotalSeconds : null;
}
