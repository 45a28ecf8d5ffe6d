// Stand-in for the work-account sign-in service that Microsoft.Identity.Client talks to (App.SignIn): the
// authority's metadata, a plain authorize step that signs in the account typed on the sign-in page, the token
// endpoint, and the self-signed certificate for its HTTPS address on 127.0.0.1.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace ZennoRa.Server
{
	public static class SignIn
	{
		static X509Certificate2 certificate;
		static readonly Dictionary<string, (string User, string Challenge)> Codes = new(); // authorization code -> user, PKCE challenge
		static readonly Dictionary<string, string> RefreshTokens = new();  // refresh token -> user id
		const string TenantId = "9188040d-6c67-4c5b-b112-36a304b66dad";

		public static X509Certificate2 Certificate()
		{
			if (certificate != null) return certificate;
			using var key = RSA.Create(2048);
			var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			var san = new SubjectAlternativeNameBuilder();
			san.AddIpAddress(System.Net.IPAddress.Loopback);
			san.AddDnsName("localhost");
			request.CertificateExtensions.Add(san.Build());
			using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
			return certificate = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
		}

		static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		static string B64(object o) => B64(JsonSerializer.SerializeToUtf8Bytes(o));
		static string NewSecret() => B64(RandomNumberGenerator.GetBytes(24));

		public static void Map(WebApplication app, Store store)
		{
			string Base(HttpRequest r, string tenant) => r.Scheme + "://" + r.Host + "/" + tenant;

			object Configuration(HttpRequest r, string tenant) => new Dictionary<string, object>
			{
				["issuer"] = Base(r, tenant) + "/v2.0",
				["authorization_endpoint"] = Base(r, tenant) + "/oauth2/v2.0/authorize",
				["token_endpoint"] = Base(r, tenant) + "/oauth2/v2.0/token",
				["end_session_endpoint"] = Base(r, tenant) + "/oauth2/v2.0/logout",
				["jwks_uri"] = Base(r, tenant) + "/discovery/v2.0/keys",
				["response_types_supported"] = new[] { "code" },
				["subject_types_supported"] = new[] { "pairwise" },
				["id_token_signing_alg_values_supported"] = new[] { "none" },
				["scopes_supported"] = new[] { "openid", "profile", "offline_access" },
				["tenant_region_scope"] = null,
			};
			app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (HttpRequest r, string tenant) => Results.Json(Configuration(r, tenant)));
			app.MapGet("/{tenant}/.well-known/openid-configuration", (HttpRequest r, string tenant) => Results.Json(Configuration(r, tenant)));
			// The key set is always empty here and id tokens carry alg "none", while the Microsoft
			// identity platform publishes its signing keys at this address and signs its id tokens
			// with RS256.
			app.MapGet("/{tenant}/discovery/v2.0/keys", () => Results.Json(new { keys = Array.Empty<object>() }));
			app.MapGet("/{tenant}/discovery/instance", (HttpRequest r, string tenant) => Results.Json(new Dictionary<string, object>
			{
				["tenant_discovery_endpoint"] = Base(r, tenant) + "/v2.0/.well-known/openid-configuration",
				["api-version"] = "1.1",
				["metadata"] = new[] { new { preferred_network = r.Host.ToString(), preferred_cache = r.Host.ToString(), aliases = new[] { r.Host.ToString() } } },
			}));
			app.MapGet("/common/userrealm/{user}", (string user) => Results.Json(new
			{
				ver = "1.0", account_type = store.User(user) != null ? "Managed" : "Unknown",
				domain_name = user.Contains('@') ? user.Split('@')[1] : "localhost", cloud_instance_name = "localhost", cloud_audience_urn = "urn:federation:localhost",
			}));

			// Authorize: the account typed on the sign-in page (`login`, which the page prefills from login_hint) goes
			// back to the redirect address with a one-time code; an unknown account is refused there.
			app.MapGet("/{tenant}/oauth2/v2.0/authorize", (HttpRequest r) =>
			{
				var login = r.Query["login"].ToString();
				var user = store.User(login);
				string redirect = r.Query["redirect_uri"], state = r.Query["state"];
				var join = redirect.Contains('?') ? "&" : "?";
				if (user == null)
					return Results.Redirect(redirect + join + "error=access_denied&error_description=" + Uri.EscapeDataString("AADSTS50034: The user account " + login + " does not exist.") + "&state=" + Uri.EscapeDataString(state ?? ""));
				var code = NewSecret();
				lock (Codes) Codes[code] = (user.Id, r.Query["code_challenge"].ToString());
				return Results.Redirect(redirect + join + "code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(state ?? ""));
			});

			app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpRequest r) =>
			{
				var form = await r.ReadFormAsync();
				UserData user = null;
				lock (store.Lock)
				{
					// The form's client_id is never checked, so any application id gets tokens
					// here, while the Microsoft identity platform refuses an application it does
					// not know.
					switch (form["grant_type"].ToString())
					{
						case "authorization_code":
							if (Codes.Remove(form["code"], out var code) && (code.Challenge == "" || code.Challenge == B64(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))))
								user = store.User(code.User);
							break;
						case "refresh_token":
							if (RefreshTokens.TryGetValue(form["refresh_token"], out var rid)) user = store.User(rid);
							break;
						case "password":
							user = store.CheckPassword(form["username"], form["password"]);
							break;
					}
				}
				if (user == null)
					return Results.Json(new { error = "invalid_grant", error_description = "AADSTS50126: Invalid username or password.", error_codes = new[] { 50126 } }, statusCode: 400);
				return Results.Json(TokenAnswer(r, store, user, form["client_id"], form["scope"]));
			});
		}

		static object TokenAnswer(HttpRequest r, Store store, UserData user, string clientId, string scope)
		{
			var oid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(user.Id))).ToString();
			var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			var userName = user.Email ?? user.Id;
			// The id token has an empty signature part, so a client that checks signatures cannot
			// verify it, unlike tokens from the Microsoft identity platform.
			var idToken = B64(new { alg = "none", typ = "JWT" }) + "." + B64(new Dictionary<string, object>
			{
				["aud"] = clientId, ["iss"] = r.Scheme + "://" + r.Host + "/" + TenantId + "/v2.0", ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600,
				["name"] = user.Name, ["oid"] = oid, ["preferred_username"] = userName, ["sub"] = oid, ["tid"] = TenantId, ["ver"] = "2.0",
			}) + ".";
			var accessToken = NewSecret();
			var refreshToken = NewSecret();
			lock (store.Lock)
			{
				store.SignInTokens[accessToken] = user.Id;
				RefreshTokens[refreshToken] = user.Id;
			}
			return new Dictionary<string, object>
			{
				["token_type"] = "Bearer", ["scope"] = string.IsNullOrEmpty(scope) ? "openid profile offline_access" : scope,
				["expires_in"] = 3600, ["ext_expires_in"] = 3600, ["access_token"] = accessToken, ["refresh_token"] = refreshToken,
				["id_token"] = idToken, ["client_info"] = B64(new { uid = oid, utid = TenantId }),
			};
		}
	}
}
