// Stand-in for the programs the agent starts; one executable that acts after its own file name:
//   vault.exe  replaces the HashiCorp Vault server: sealed until the unseal key arrives, cert login,
//              KV v1 read and write of the secrets it is given (in memory);
//   Setup.exe  replaces the product's installer: appends the command line it got to Setup.exe.log;
//   any other  replaces the product's own programs (server, bot, OCR, studio): runs until killed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

static class Program
{
    static int Main(string[] args)
    {
        var self = Assembly.GetEntryAssembly().Location;
        switch (Path.GetFileNameWithoutExtension(self).ToLowerInvariant())
        {
            case "vault":
                new Vault(args).Run();
                return 0;
            case "setup":
                var line = string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
                File.AppendAllText(self + ".log", line + Environment.NewLine);
                return 0;
            default:
                Thread.Sleep(Timeout.Infinite);
                return 0;
        }
    }
}

class Vault
{
    readonly JavaScriptSerializer _json = new JavaScriptSerializer();
    readonly Dictionary<string, Dictionary<string, object>> _secrets = new Dictionary<string, Dictionary<string, object>>();
    readonly HashSet<string> _tokens = new HashSet<string>();
    readonly string _address, _unsealKey;
    bool _sealed = true;

    // Reads only what layout.sh writes: address = "host:port" and unseal_key = "...".
    public Vault(string[] args)
    {
        var config = File.ReadAllText(args.First(a => a.StartsWith("-config=")).Substring(8));
        _address = Regex.Match(config, "address\\s*=\\s*\"([^\"]+)\"").Groups[1].Value;
        _unsealKey = Regex.Match(config, "unseal_key\\s*=\\s*\"([^\"]*)\"").Groups[1].Value;
    }

    public void Run()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://" + _address + "/");
        listener.Start();
        Console.WriteLine("vault stand-in listening on " + _address);
        while (true)
        {
            var context = listener.GetContext();
            try { Handle(context.Request, context.Response); }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                try { Reply(context.Response, 500, new { errors = new[] { e.Message } }); } catch { }
            }
        }
    }

    void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url.AbsolutePath.TrimEnd('/');
        var body = new StreamReader(request.InputStream).ReadToEnd();
        var data = body.Trim().Length > 0 ? _json.Deserialize<Dictionary<string, object>>(body) : new Dictionary<string, object>();
        Console.WriteLine(request.HttpMethod + " " + path);

        if (path == "/v1/sys/unseal" && data.TryGetValue("key", out var key) && (string)key == _unsealKey)
            _sealed = false;
        if (path == "/v1/sys/unseal" || path == "/v1/sys/seal-status")
        {
            Reply(response, 200, new { type = "shamir", initialized = true, @sealed = _sealed, t = 1, n = 1, progress = 0 });
            return;
        }
        if (_sealed)
        {
            Reply(response, 503, new { errors = new[] { "Vault is sealed" } });
            return;
        }
        if (path == "/v1/auth/cert/login" && request.HttpMethod == "POST")
        {
            // Over plain HTTP no TLS client certificate reaches the server, so none can be
            // checked: every login gets a fresh token.
            var login = Guid.NewGuid().ToString();
            _tokens.Add(login);
            Reply(response, 200, new { auth = new { client_token = login, policies = new string[0], lease_duration = 0, renewable = false } });
            return;
        }
        if (path.StartsWith("/v1/secret/"))
        {
            // VaultSharp sends its token as "Authorization: Bearer <token>", the CLI as X-Vault-Token.
            var token = request.Headers["X-Vault-Token"] ?? (request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
            if (!_tokens.Contains(token))
                Reply(response, 403, new { errors = new[] { "permission denied" } });
            else if (request.HttpMethod == "GET")
            {
                if (_secrets.TryGetValue(path, out var secret))
                    Reply(response, 200, new { data = secret, lease_duration = 0, renewable = false });
                else
                    Reply(response, 404, new { errors = new string[0] });
            }
            else if (request.HttpMethod == "PUT" || request.HttpMethod == "POST")
            {
                _secrets[path] = data;
                Reply(response, 204, null);
            }
            else
                Reply(response, 405, new { errors = new[] { "unsupported method" } });
            return;
        }
        Reply(response, 404, new { errors = new string[0] });
    }

    void Reply(HttpListenerResponse response, int status, object content)
    {
        response.StatusCode = status;
        if (content != null)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(_json.Serialize(content));
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
        response.Close();
    }
}
