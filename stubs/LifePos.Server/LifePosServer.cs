// Stand-in for the LifePOS cloud API: a small working replacement, kept in memory and served on 127.0.0.1,
// that answers the requests the plugin's ApiClient sends, with what it has stored. Not LifePOS's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LifePos.Server;

public class LifePosServer : IDisposable
{
    private static readonly string[] Collections =
        { "outlets", "employees", "workplaces", "goods", "goods-categories", "uoms", "roles", "deals/sales" };
    private static readonly string[] Archivable = { "employees", "goods", "goods-categories", "uoms" };

    private static readonly Regex Route = new(
        @"^v5/orgs/(?<org>[^/]+)/(?<collection>deals/sales|[a-z-]+)(/(?<guid>[^/:]+))?(?<action>:[a-z-]+|/docs/money|/docs/money/refunds)?$");

    private readonly object _gate = new();
    private readonly HttpListener _listener = new();
    private readonly string _phone;
    private readonly string _password;
    private readonly string _organizationId;
    private readonly HashSet<string> _tokens = new();
    private readonly Dictionary<string, List<JsonObject>> _items = Collections.ToDictionary(c => c, _ => new List<JsonObject>());
    private readonly HashSet<JsonObject> _archived = new();
    private readonly Dictionary<JsonObject, List<JsonObject>> _moneyDocs = new();
    private readonly List<JsonObject> _refunds = new();
    private readonly List<JsonObject> _activationRequests = new();

    public LifePosServer(string phone, string password, string organizationId, int port = 0)
    {
        _phone = phone;
        _password = password;
        _organizationId = organizationId;
        _items["roles"].Add(new JsonObject { ["guid"] = Guid.NewGuid().ToString(), ["name"] = "Кассир" });
        Port = port != 0 ? port : FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        Task.Run(Serve);
    }

    public int Port { get; }
    public string Address => $"http://127.0.0.1:{Port}";
    public int PageSize { get; set; } = 3;

    public IReadOnlyList<JsonObject> Refunds => Copy(_refunds);
    public IReadOnlyList<JsonObject> ActivationRequests => Copy(_activationRequests);

    // What the LifePOS back office sees: every item of a collection, archived ones too.
    public IReadOnlyList<JsonObject> Items(string collection) => Copy(_items[collection]);

    public JsonObject Item(string collection, string guid)
    {
        lock (_gate)
            return (JsonObject)Find(collection, guid)?.DeepClone();
    }

    public void Archive(string collection, string guid)
    {
        lock (_gate)
            _archived.Add(Find(collection, guid));
    }

    // What the courier's phone app does: takes the money (in kopecks) and ends the sale with the status
    // "Paid", or "Closed" when the courier closes it so; a money document is added, without the sum of a kind not taken (null).
    public void PaySale(string saleGuid, int? cashKopecks, int? cardKopecks, bool closed = false)
    {
        lock (_gate)
        {
            var sale = Find("deals/sales", saleGuid);
            sale["status"] = closed ? "Closed" : "Paid";
            MoneyDocs(sale).Add(new JsonObject
            {
                ["guid"] = Guid.NewGuid().ToString(),
                ["sum_by_cash"] = Sum(cashKopecks),
                ["sum_by_card"] = Sum(cardKopecks),
                ["total_sum"] = Sum((cashKopecks ?? 0) + (cardKopecks ?? 0))
            });
        }
    }

    public void Dispose() => _listener.Close();

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            int status;
            JsonNode answer;
            lock (_gate)
                (status, answer) = Answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(answer?.ToJsonString() ?? "");
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }

    private (int, JsonNode) Answer(HttpListenerRequest request)
    {
        var path = request.Url.AbsolutePath.TrimStart('/');
        var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
        if (path == "v5/auth/sign-in-by-phone" && request.HttpMethod == "POST")
        {
            var account = JsonNode.Parse(body);
            if ((string)account["phone"] != _phone || (string)account["password"] != _password)
                return (401, Error("Unauthorized"));
            var token = Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            return (200, new JsonObject { ["token"] = token });
        }

        var authorization = request.Headers["Authorization"] ?? "";
        if (!authorization.StartsWith("Bearer ") || !_tokens.Contains(authorization.Substring(7)))
            return (401, Error("Unauthorized"));

        var route = Route.Match(path);
        if (!route.Success || route.Groups["org"].Value != _organizationId)
            return (404, Error("NotFound"));
        var collection = route.Groups["collection"].Value;
        var guid = route.Groups["guid"].Success ? route.Groups["guid"].Value : null;
        var action = route.Groups["action"].Value;
        if (!Collections.Contains(collection))
            return (404, Error("NotFound"));

        if (guid == null)
        {
            if (request.HttpMethod == "GET")
                return (200, Page(collection, request.QueryString["page_token"]));
            if (request.HttpMethod == "POST" && collection != "roles")
                return Create(collection, JsonNode.Parse(body).AsObject());
            return (405, Error("MethodNotAllowed"));
        }

        var item = Find(collection, guid);
        if (item == null)
            return (404, Error("NotFound"));
        switch (request.HttpMethod, action)
        {
            case ("GET", "") when Archivable.Contains(collection) || collection == "deals/sales":
                return (200, item.DeepClone());
            case ("POST", ":unarchive") when Archivable.Contains(collection):
                _archived.Remove(item);
                return (200, item.DeepClone());
            case ("POST", ":generate-activation-code") when collection == "workplaces":
                var activation = JsonNode.Parse(body).AsObject();
                activation["workplace"] = guid;
                activation["activation_code"] = Random.Shared.Next(100000, 1000000).ToString();
                _activationRequests.Add(activation);
                return (200, new JsonObject { ["activation_code"] = activation["activation_code"].DeepClone() });
        }

        if (collection != "deals/sales")
            return (405, Error("MethodNotAllowed"));
        switch (request.HttpMethod, action)
        {
            case ("DELETE", ""):
                _items[collection].Remove(item);
                return (200, new JsonObject());
            case ("PATCH", ""):
                return Patch(item, JsonNode.Parse(body).AsArray());
            case ("GET", "/docs/money"):
                return (200, new JsonObject { ["items"] = new JsonArray(MoneyDocs(item).Select(d => d.DeepClone()).ToArray()) });
            case ("POST", "/docs/money/refunds"):
                var refund = JsonNode.Parse(body).AsObject();
                refund["guid"] ??= Guid.NewGuid().ToString();
                refund["sale"] = guid;
                _refunds.Add(refund);
                return (200, refund.DeepClone());
        }

        return (405, Error("MethodNotAllowed"));
    }

    private (int, JsonNode) Create(string collection, JsonObject posted)
    {
        if (string.IsNullOrEmpty((string)posted["guid"]))
            posted["guid"] = Guid.NewGuid().ToString();
        if (Find(collection, (string)posted["guid"]) != null)
            return (409, Error("Duplicate"));
        var conflict = collection != "uoms" ? null : _items[collection].FirstOrDefault(u =>
            (string)u["name"] == (string)posted["name"] || (string)u["symbol"] == (string)posted["symbol"]);
        if (conflict != null)
            return (409, new JsonObject { ["code"] = "NotUnique", ["conflict_with"] = conflict.DeepClone() });
        _items[collection].Add(posted);
        return (200, posted.DeepClone());
    }

    // JSON Patch: "replace" at a path such as /opened_by/guid.
    private static (int, JsonNode) Patch(JsonObject sale, JsonArray operations)
    {
        foreach (var operation in operations)
        {
            var names = ((string)operation["path"]).Trim('/').Split('/');
            var target = sale;
            foreach (var name in names.Take(names.Length - 1))
                target = target[name] as JsonObject;
            if ((string)operation["op"] != "replace" || target == null || !target.ContainsKey(names.Last()))
                return (400, Error("InvalidPatch"));
            target[names.Last()] = operation["value"].DeepClone();
        }

        return (200, sale.DeepClone());
    }

    private JsonObject Page(string collection, string pageToken)
    {
        var visible = _items[collection].Where(i => !_archived.Contains(i)).ToList();
        var start = string.IsNullOrEmpty(pageToken) ? 0 : int.Parse(pageToken);
        var next = start + PageSize < visible.Count ? (start + PageSize).ToString() : null;
        return new JsonObject
        {
            ["items"] = new JsonArray(visible.Skip(start).Take(PageSize).Select(i => i.DeepClone()).ToArray()),
            ["next_page_token"] = next
        };
    }

    private JsonObject Find(string collection, string guid) =>
        _items[collection].FirstOrDefault(i => string.Equals((string)i["guid"], guid, StringComparison.OrdinalIgnoreCase));

    private List<JsonObject> MoneyDocs(JsonObject sale)
    {
        if (!_moneyDocs.TryGetValue(sale, out var docs))
            _moneyDocs[sale] = docs = new List<JsonObject>();
        return docs;
    }

    private IReadOnlyList<JsonObject> Copy(List<JsonObject> items)
    {
        lock (_gate)
            return items.Select(i => (JsonObject)i.DeepClone()).ToList();
    }

    private static JsonObject Sum(int? kopecks) => kopecks == null ? null : new() { ["value"] = kopecks, ["currency"] = "RUB" };

    private static JsonObject Error(string code) => new() { ["code"] = code };

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
