// Stand-in for the Microsoft identity platform's sign-in service: an HTTPS proxy on 127.0.0.1 that serves login.microsoftonline.com's token endpoint itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ROAM.OAuth
{
	static class SignIn
	{
		static readonly Dictionary<string, DateTime> lastIssued = new Dictionary<string, DateTime>();
		static X509Certificate2 cert;

		static void Main(string[] args)
		{
			cert = X509Certificate2.CreateFromPemFile(args[0], args[1]);
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Console.WriteLine(((IPEndPoint)listener.LocalEndpoint).Port);
			while (true)
			{
				var client = listener.AcceptTcpClient();
				Task.Run(() => Serve(client));
			}
		}

		static async Task Serve(TcpClient client)
		{
			using (client)
			{
				Stream stream = client.GetStream();
				ReadHead(stream);
				stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
				var ssl = new SslStream(stream);
				await ssl.AuthenticateAsServerAsync(cert);
				for (var head = ReadHead(ssl); head.Count > 0; head = ReadHead(ssl))
				{
					var length = head.Where(h => h.StartsWith("content-length:", StringComparison.OrdinalIgnoreCase)).Select(h => int.Parse(h.Substring(15))).FirstOrDefault();
					var body = new byte[length];
					ssl.ReadExactly(body);
					var (status, json, extra) = Answer(head[0].Split(' ')[1], Encoding.UTF8.GetString(body));
					var bytes = Encoding.UTF8.GetBytes(json);
					ssl.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\n{extra}\r\n"));
					ssl.Write(bytes);
				}
			}
		}

		static (int, string, string) Answer(string path, string body)
		{
			// Any path other than the v2.0 token endpoint gets 404 here, whereas the real service
			// also serves authorize, discovery and other endpoints.
			if (!path.EndsWith("/oauth2/v2.0/token"))
			{
				return (404, "{}", "");
			}
			var form = body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
			var clientId = form.GetValueOrDefault("client_id");
			var account = form.GetValueOrDefault("refresh_token")?.Split(':')[0].Split('.');
			// Only the refresh_token grant is accepted here, and the refresh token is checked for
			// nothing more than two dot-separated parts before the colon. The real endpoint also
			// takes authorization codes and other grants, and rejects refresh tokens it did not
			// issue.
			if (clientId == null || account?.Length != 2 || form.GetValueOrDefault("grant_type") != "refresh_token")
			{
				return (400, "{\"error\":\"invalid_request\",\"error_description\":\"client_id and refresh_token are required\"}", "");
			}
			lock (lastIssued)
			{
				var left = lastIssued.GetValueOrDefault(clientId).AddSeconds(2) - DateTime.UtcNow;
				if (left > TimeSpan.Zero)
				{
					return (429, "{\"error\":\"temporarily_unavailable\"}", $"Retry-After: {Math.Ceiling(left.TotalSeconds)}\r\n");
				}
				lastIssued[clientId] = DateTime.UtcNow;
			}
			return (200, JsonSerializer.Serialize(new
			{
				token_type = "Bearer",
				scope = form.GetValueOrDefault("scope"),
				expires_in = 3600,
				access_token = NewSecret(),
				refresh_token = string.Join(".", account) + ":" + NewSecret(),
				client_info = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"uid\":\"{account[0]}\",\"utid\":\"{account[1]}\"}}")),
			}), "");
		}

		static string NewSecret()
		{
			return Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
		}

		static List<string> ReadHead(Stream stream)
		{
			var lines = new List<string>();
			var line = new StringBuilder();
			for (int b = stream.ReadByte(); b >= 0; b = stream.ReadByte())
			{
				if (b != '\n')
				{
					line.Append((char)b);
					continue;
				}
				string text = line.ToString().Trim();
				if (text == "")
				{
					break;
				}
				lines.Add(text);
				line.Clear();
			}
			return lines;
		}
	}
}
