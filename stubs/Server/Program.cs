// Stand-in for the company's expense web service (accounts, form definitions, documents, push registration),
// with the map/geocoding service (Geo.cs) and the work-account sign-in service (SignIn.cs), on 127.0.0.1.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080   (data: --data FILE, default data.json)
using System.Xml.Linq;

namespace ZennoRa.Server
{
	public static class Program
	{
		public static void Main(string[] args) => Build(args).Run();

		/// <summary>Builds the service; the caller runs it (tests may start it in their own process).</summary>
		public static WebApplication Build(string[] args)
		{
			var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
			if (string.IsNullOrEmpty(builder.Configuration["urls"]) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ASPNETCORE_URLS")))
				builder.WebHost.UseUrls("http://127.0.0.1:" + (Environment.GetEnvironmentVariable("SERVER_PORT") ?? "5080"));
			builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = SignIn.Certificate()));
			builder.Logging.SetMinimumLevel(LogLevel.Warning);
			var dir = AppContext.BaseDirectory;
			var store = new Store(builder.Configuration["data"] ?? Path.Combine(dir, "data.json"), builder.Configuration["fieldsetups"] ?? Path.Combine(dir, "fieldsetups.xml"));
			if (!string.IsNullOrEmpty(builder.Configuration["location"])) store.Data.CurrentLocation = builder.Configuration["location"];
			builder.Services.AddSingleton(store);

			var app = builder.Build();
			MapAccounts(app, store);
			MapDocuments(app, store);
			MapAdmin(app, store);
			Geo.Map(app, store);
			SignIn.Map(app, store);
			return app;
		}

		internal static IResult Xml(XElement x) => Results.Content(x.ToString(), "application/xml; charset=utf-8");
		internal static IResult Xml(string x) => Results.Content(x, "application/xml; charset=utf-8");
		static IResult Error(string message, int code) => Xml(new XElement("Error", new XAttribute("Message", message), new XAttribute("HttpStatusCode", code)));
		static IResult Ok(string id = null) => Xml(id == null ? new XElement("Result", "OK") : new XElement("Result", new XAttribute("Id", id), "OK"));
		static string BaseUrl(HttpRequest r) => r.Scheme + "://" + r.Host;

		static async Task<string> Body(HttpRequest r)
		{
			using var reader = new StreamReader(r.Body);
			return await reader.ReadToEndAsync();
		}

		/// <summary>
		/// The named parts of a multipart body as the app's WebServiceHelper writes it (form-data parts with name and file
		/// name); read section by section, so a body without parts or with an odd part gives what it holds.
		/// </summary>
		static async Task<List<(string Name, string FileName, byte[] Data)>> Parts(HttpRequest r)
		{
			var parts = new List<(string Name, string FileName, byte[] Data)>();
			if (!Microsoft.Net.Http.Headers.MediaTypeHeaderValue.TryParse(r.ContentType, out var type)) return parts;
			var boundary = Microsoft.Net.Http.Headers.HeaderUtilities.RemoveQuotes(type.Boundary).Value;
			if (string.IsNullOrEmpty(boundary)) return parts;
			var reader = new Microsoft.AspNetCore.WebUtilities.MultipartReader(boundary, r.Body);
			try
			{
				Microsoft.AspNetCore.WebUtilities.MultipartSection section;
				while ((section = await reader.ReadNextSectionAsync()) != null)
				{
					using var ms = new MemoryStream();
					await section.Body.CopyToAsync(ms);
					if (!Microsoft.Net.Http.Headers.ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition)) continue;
					var name = Microsoft.Net.Http.Headers.HeaderUtilities.RemoveQuotes(disposition.Name).Value ?? "";
					var file = Microsoft.Net.Http.Headers.HeaderUtilities.RemoveQuotes(disposition.FileNameStar.HasValue ? disposition.FileNameStar : disposition.FileName).Value ?? "";
					if (name != "" || file != "") parts.Add((name, file, ms.ToArray()));
				}
			}
			catch (InvalidDataException) { }
			catch (IOException) { }
			return parts;
		}

		static XElement ParseOrNull(string text)
		{
			try { return XElement.Parse(text); } catch { return null; }
		}

		/// <summary>A value given as attribute or child element anywhere in the XML, names compared without case.</summary>
		static string Find(XElement x, params string[] names)
		{
			if (x == null) return null;
			foreach (var e in x.DescendantsAndSelf())
			{
				var a = e.Attributes().FirstOrDefault(a => names.Any(n => n.Equals(a.Name.LocalName, StringComparison.OrdinalIgnoreCase)));
				if (a != null) return a.Value;
				if (e != x && names.Any(n => n.Equals(e.Name.LocalName, StringComparison.OrdinalIgnoreCase)) && !e.HasElements) return e.Value;
			}
			return null;
		}

		static UserData Bearer(HttpContext ctx, Store store)
		{
			var header = ctx.Request.Headers.Authorization.ToString();
			return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? store.UserOfToken(header.Substring(7).Trim()) : null;
		}

		// ------------------------------------------------------------------------------------ accounts

		static void MapAccounts(WebApplication app, Store store)
		{
			app.MapMethods("/", new[] { "GET", "HEAD" }, () => "OK");
			app.MapMethods("/api/{v}/ping", new[] { "GET", "HEAD" }, () => "OK");

			Delegate token = async (HttpContext ctx) =>
			{
				var req = ctx.Request;
				UserData user = null;
				if (req.HasFormContentType)
				{
					var form = await req.ReadFormAsync();
					if (!string.IsNullOrEmpty(form["accesstoken"]))
						lock (store.Lock) user = store.SignInTokens.TryGetValue(form["accesstoken"].ToString(), out var id) ? store.User(id) : null;
					else
						user = store.CheckPassword(form["username"], form["password"]);
				}
				else if (req.Headers.Authorization.ToString().StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
				{
					var pair = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(req.Headers.Authorization.ToString().Substring(6).Trim())).Split(':', 2);
					user = pair.Length == 2 ? store.CheckPassword(pair[0], pair[1]) : null;
				}
				else
				{
					ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"expenses\"";
					return Results.StatusCode(401);
				}
				if (user == null)
					return Results.Json(new Dictionary<string, string> { ["error"] = "invalid_grant", ["error_description"] = "Invalid client credentials" }, statusCode: 400);
				return Results.Json(new Dictionary<string, object>
				{
					["access_token"] = store.NewToken(user), ["token_type"] = "bearer", ["expires_in"] = 86399, ["userName"] = user.Id,
				});
			};
			app.MapPost("/token", token);
			app.MapPost("/api/{v}/token", token);

			app.MapGet("/api/{v}/App/Login", (string userId, string password) => LoginAnswer(store, store.CheckPassword(userId, password)));
			app.MapPost("/api/{v}/App/Login", async (HttpRequest r) =>
			{
				var x = ParseOrNull(await Body(r));
				return LoginAnswer(store, store.CheckPassword(Find(x, "UserId", "UserName", "User", "Login"), Find(x, "Password")));
			});
			app.MapPut("/api/{v}/App/GetExpenseSetups", (HttpContext ctx) =>
			{
				var user = Bearer(ctx, store);
				return user == null ? Results.StatusCode(401) : Xml(store.LoginSetups(user));
			});
			app.MapGet("/api/{v}/App/Logout", (HttpContext ctx) =>
			{
				var header = ctx.Request.Headers.Authorization.ToString();
				if (header.Length > 7) lock (store.Lock) store.Tokens.Remove(header.Substring(7).Trim());
				return Ok();
			});
			app.MapPut("/api/{v}/App/ChangePassword", async (HttpContext ctx) =>
			{
				var user = Bearer(ctx, store);
				if (user == null) return Results.StatusCode(401);
				var x = ParseOrNull(await Body(ctx.Request));
				var oldPassword = Find(x, "OldPassword", "CurrentPassword");
				var newPassword = Find(x, "NewPassword");
				if (oldPassword != user.Password) return Error("Old password is wrong", 400);
				if (string.IsNullOrEmpty(newPassword)) return Error("New password is empty", 400);
				user.Password = newPassword;
				return Ok();
			});
			app.MapGet("/api/{v}/App/RequestNewPassword", (string userId) =>
			{
				var user = store.User(userId);
				if (user == null) return Error("Unknown user id", 404);
				user.Password = "new" + Random.Shared.Next(1000, 9999);
				return Ok();
			});
		}

		static IResult LoginAnswer(Store store, UserData user)
		{
			if (user == null) return Error("Invalid user id or password", 401);
			var x = store.LoginSetups(user);
			x.SetAttributeValue("AccessToken", store.NewToken(user));
			return Xml(x);
		}

		// ------------------------------------------------------------------------------------ documents

		/// <summary>Runs a company call for the bearer's user; 401 without a valid token, an Error for a foreign company.</summary>
		static async Task<IResult> Company(HttpContext ctx, Store store, string c, Func<UserData, string, string, Task<IResult>> call)
		{
			var user = Bearer(ctx, store);
			if (user == null) return Results.StatusCode(401);
			var owner = store.Owner(user, ctx.Request.Query["userId"]);
			if (!store.User(owner).Companies.Any(g => g.Equals(c, StringComparison.OrdinalIgnoreCase)))
				return Error("Not a valid combination of company- and receiptGUID", 404);
			return await call(user, owner, store.Company(c).Guid);
		}

		static void MapDocuments(WebApplication app, Store store)
		{
			const string P = "/api/{v}/company/{c}/App/";
			void Get(string path, Func<HttpContext, UserData, string, string, Task<IResult>> call) =>
				app.MapGet(P + path, (HttpContext ctx, string c) => Company(ctx, store, c, (u, o, co) => call(ctx, u, o, co)));
			void Put(string path, Func<HttpContext, UserData, string, string, Task<IResult>> call) =>
				app.MapPut(P + path, (HttpContext ctx, string c) => Company(ctx, store, c, (u, o, co) => call(ctx, u, o, co)));
			string Q(HttpContext ctx, string name) => ctx.Request.Query[name].ToString();

			Get("GetFieldSetup", (ctx, u, o, c) => Task.FromResult(Xml(store.FieldSetups(u))));
			Get("GetFieldData", (ctx, u, o, c) => Task.FromResult(Xml(store.FieldData(c, o))));
			Get("GetFieldDependencies", (ctx, u, o, c) => Task.FromResult(Xml(store.FieldDependencies())));

			foreach (var path in new[] { "AppReceiveExpenseEntirely", "Mileage/AppReceiveMileageEntirely", "Settlement/AppReceiveSettlementEntirelyV2",
				"Settlement/AppReceiveSettlementEntirely", "PerDiem/AppReceivePerDiemEntirely" })
				Put(path, async (ctx, u, o, c) =>
				{
					XElement package = null;
					var attachments = new List<Attachment>();
					foreach (var part in await Parts(ctx.Request))
					{
						if (part.Name.EndsWith("Data", StringComparison.OrdinalIgnoreCase) && package == null)
							package = ParseOrNull(System.Text.Encoding.UTF8.GetString(part.Data).TrimStart('\uFEFF'));
						else
							attachments.Add(new Attachment { Name = Store.OriginalFilename(part.FileName != "" ? part.FileName : part.Name), Type = part.Name, Data = part.Data });
					}
					return package == null ? Error("EXP-NO-DOCUMENT", 400) : ReceiveAnswer(store, c, o, package, attachments);
				});
			foreach (var path in new[] { "AppReceiveExpense", "Mileage/AppReceiveMileage", "Settlement/AppReceiveSettlement", "PerDiem/AppReceivePerDiem" })
				Put(path, async (ctx, u, o, c) =>
				{
					var package = ParseOrNull(await Body(ctx.Request));
					return package == null ? Error("EXP-NO-DOCUMENT", 400) : ReceiveAnswer(store, c, o, package, null);
				});
			Put("AppReceiveExpenseImages", async (ctx, u, o, c) =>
			{
				var doc = store.Find(c, o, Q(ctx, "documentId"));
				if (doc == null) return Error("EXP-NOT-FOUND", 404);
				var attachments = (await Parts(ctx.Request)).Select(part => new Attachment
				{
					Name = Store.OriginalFilename(part.FileName != "" ? part.FileName : part.Name), Type = doc.Kind == "Mileage" ? "MapAttachment" : "OtherAttachment", Data = part.Data,
				}).ToList();
				lock (store.Lock) { doc.Attachments = attachments; store.Touch(doc); }
				return Ok(doc.Id.ToString());
			});

			Get("GetNewExpensesFromNAV", (ctx, u, o, c) => Task.FromResult(Xml(store.List(store.Select(c, o, Q(ctx, "documentType"), d => !d.Completed), BaseUrl(ctx.Request)))));
			Get("GetHistoryDocuments", (ctx, u, o, c) =>
			{
				var from = DateTime.TryParse(Q(ctx, "fromDate"), out var f) ? f : DateTime.MinValue;
				return Task.FromResult(Xml(store.List(store.Select(c, o, Q(ctx, "documentType"), d => d.Completed && d.Changed >= from), BaseUrl(ctx.Request))));
			});
			Get("GetDocument", (ctx, u, o, c) =>
			{
				var doc = store.Find(c, o, Q(ctx, "documentId"));
				return Task.FromResult(doc == null ? Error("EXP-NOT-FOUND", 404) : Xml(store.List(new[] { doc }, BaseUrl(ctx.Request))));
			});
			foreach (var (path, param) in new[] { ("GetExpenseAttachmentLinks", "receiptGuid"), ("GetMileageAttachmentLinks", "mileageguid") })
				Get(path, (ctx, u, o, c) =>
				{
					var doc = store.Find(c, o, Q(ctx, param));
					return Task.FromResult(doc == null ? Error(Store.Prefix(path.Contains("Mileage") ? "Mileage" : "Receipt") + "-NOT-FOUND", 404)
						: Xml(new XElement("Root", store.AttachmentLinks(doc, BaseUrl(ctx.Request)))));
				});

			Func<HttpContext, string, string, IEnumerable<(string Id, string Kind)>, IResult> deprecate = (ctx, c, o, ids) =>
				Xml(new XElement("Root", ids.Select(i => new XElement("Deprecated" + (i.Kind == "Receipt" ? "Receipt" : i.Kind),
					new XAttribute("Id", i.Id), new XAttribute("Result", store.Deprecate(c, o, i.Id, i.Kind))))));
			static IEnumerable<(string, string)> Ids(XElement x) => x == null ? Enumerable.Empty<(string, string)>() :
				x.Descendants().Where(e => e.Attribute("Id") != null).Select(e => ((string)e.Attribute("Id"), Store.Kinds.FirstOrDefault(k => e.Name.LocalName.Contains(k)) ?? "Receipt"));
			Put("deprecated", async (ctx, u, o, c) => deprecate(ctx, c, o, Ids(ParseOrNull(await Body(ctx.Request)))));
			Put("DeleteExpenseList", async (ctx, u, o, c) => deprecate(ctx, c, o, Ids(ParseOrNull(await Body(ctx.Request)))));
			Put("DeleteExpense", (ctx, u, o, c) => Task.FromResult(deprecate(ctx, c, o, new[] { (Q(ctx, "documentId"), store.Find(c, o, Q(ctx, "documentId"))?.Kind ?? "Receipt") })));
			Put("DeleteAttachments", (ctx, u, o, c) =>
			{
				var doc = store.Find(c, o, Q(ctx, "documentId"));
				if (doc == null) return Task.FromResult(Error("EXP-NOT-FOUND", 404));
				lock (store.Lock) { doc.Attachments = new List<Attachment>(); store.Touch(doc); }
				return Task.FromResult(Ok(doc.Id.ToString()));
			});

			Put("SetDocumentComplete", async (ctx, u, o, c) =>
			{
				var root = new XElement("Root");
				foreach (var (id, kind) in Ids(ParseOrNull(await Body(ctx.Request))))
				{
					var doc = store.Find(c, o, id);
					var result = doc == null ? Store.Prefix(kind) + "-NOT-FOUND" : "OK";
					if (doc != null) lock (store.Lock) { if (!doc.Completed) { doc.Completed = true; doc.Status = "notreleased"; } store.Touch(doc); }
					root.Add(new XElement("Complete", new XAttribute("Id", id), new XAttribute("Result", result), new XAttribute("DocumentVersionNo", doc?.Version ?? Guid.Empty)));
				}
				return Xml(root);
			});
			Put("SendExpenseComplete", (ctx, u, o, c) =>
			{
				var doc = store.Find(c, o, Q(ctx, "documentId"));
				if (doc == null) return Task.FromResult(Error("EXP-NOT-FOUND", 404));
				lock (store.Lock) { if (!doc.Completed) { doc.Completed = true; doc.Status = "notreleased"; } store.Touch(doc); }
				return Task.FromResult(Xml(new XElement("DocumentVersionNo", doc.Version)));
			});
			Put("ReconcileHistoryDocument", (ctx, u, o, c) =>
			{
				var doc = store.Find(c, o, Q(ctx, "documentId"));
				if (doc == null) return Task.FromResult(Error(Store.Prefix(Q(ctx, "documentTypeEnum") == "Expense" ? "Receipt" : Q(ctx, "documentTypeEnum")) + "-NOT-FOUND", 404));
				lock (store.Lock) { doc.Reconciled = Store.Bool(Q(ctx, "Reconciled")); store.Touch(doc); }
				return Task.FromResult(Xml(new XElement("DocumentVersionNo", doc.Version)));
			});
			Get("ReOpenDocument", (ctx, u, o, c) =>
			{
				var doc = store.Find(c, o, Q(ctx, "documentId"));
				if (doc == null) return Task.FromResult(Error("EXP-NOT-FOUND", 404));
				lock (store.Lock)
				{
					if (doc.Status is "approved" or "approvedwithchanges" or "paid") return Task.FromResult(Error(Store.Prefix(doc.Kind) + "-UNABLE-TO-REOPEN", 409));
					doc.Completed = false;
					doc.Status = "open";
					doc.Package.SetAttributeValue("DocumentCompleted", null);
					store.Touch(doc);
				}
				return Task.FromResult(Xml(store.List(new[] { doc }, BaseUrl(ctx.Request))));
			});
			Put("MoveDocumentToCompany", async (ctx, u, o, c) =>
			{
				var x = ParseOrNull(await Body(ctx.Request));
				var doc = store.Find(c, o, Find(x, "Id", "DocumentId"));
				var target = store.Company(Find(x, "ToCompanyGUID", "CompanyGUID", "CompanyGuid"));
				if (doc == null) return Error("EXP-NOT-FOUND", 404);
				if (target == null || !store.User(o).Companies.Contains(target.Guid)) return Error("Not a valid combination of company- and receiptGUID", 404);
				lock (store.Lock) { doc.Company = target.Guid; doc.SettlementId = Guid.Empty; store.Touch(doc); }
				return Ok(doc.Id.ToString());
			});
			Put("MoveDocumentsToSettlement", async (ctx, u, o, c) =>
			{
				var x = ParseOrNull(await Body(ctx.Request));
				if (x == null) return Error("SET-NULL", 400);
				foreach (var e in x.DescendantsAndSelf().Where(e => e.Attribute("Id") != null))
				{
					var doc = store.Find(c, o, (string)e.Attribute("Id"));
					var settlementText = (string)e.Attribute("SettlementId") ?? Find(x, "SettlementId");
					var settlement = store.Find(c, o, settlementText);
					if (doc == null) return Error("EXP-NOT-FOUND", 404);
					if (settlement != null && settlement.Completed) return Error("SETTLEMENT-ALREADY-SENT", 409);
					lock (store.Lock)
					{
						doc.SettlementId = settlement?.Id ?? Guid.Empty;
						doc.Package.SetAttributeValue("SettlementId", settlement?.Id);
						store.Touch(doc);
					}
				}
				return Ok();
			});
			Put("logs", async (ctx, u, o, c) =>
			{
				var text = await Body(ctx.Request);
				lock (store.Lock) store.Logs.Add((DateTime.Now, u.Id, c, text));
				// The app deletes its log only after an answer holding "Accepted" or "Ok" (UserActions).
				return Xml(new XElement("Result", "Accepted"));
			});

			app.MapGet("/attachments/{id:guid}/{n:int}", (Guid id, int n) =>
			{
				lock (store.Lock)
					return store.Documents.TryGetValue(id, out var d) && n < d.Attachments.Count ? Results.Bytes(d.Attachments[n].Data, "application/octet-stream") : Results.NotFound();
			});

			// Push registration (company segment is the empty guid).
			app.MapPut(P + "CreatePushNotificationReceiver", async (HttpContext ctx) =>
			{
				var user = Bearer(ctx, store);
				if (user == null) return Results.StatusCode(401);
				var x = ParseOrNull(await Body(ctx.Request));
				var id = Find(x, "InstallationId");
				if (string.IsNullOrEmpty(id)) return Results.BadRequest();
				lock (store.Lock)
					store.Installations[id] = new Installation
					{
						InstallationId = id, Platform = Find(x, "Platform"), PushChannel = Find(x, "PushChannel"), UserId = user.Id,
						Tags = x.Descendants().Where(e => e.Name.LocalName.Equals("tag", StringComparison.OrdinalIgnoreCase)).Select(e => e.Value).ToList(),
					};
				return Results.Ok();
			});
			app.MapDelete(P + "DeletePushNotificationReceiver/{id}", (HttpContext ctx, string id) =>
			{
				if (Bearer(ctx, store) == null) return Results.StatusCode(401);
				lock (store.Lock) return store.Installations.Remove(id) ? Results.Ok() : Results.NotFound();
			});
		}

		static IResult ReceiveAnswer(Store store, string company, string owner, XElement package, List<Attachment> attachments)
		{
			var (doc, error) = store.Receive(company, owner, package, attachments);
			if (error != null) return Error(error, 409);
			return Xml(new XElement("Root", new XElement(doc.Kind + "List", new XElement(doc.Kind,
				new XAttribute("Id", doc.Id), new XAttribute("DocumentVersionNo", doc.Version), new XAttribute("DocumentNo", doc.DocumentNo)))));
		}

		// ------------------------------------------------------------------------------------ admin

		static void MapAdmin(WebApplication app, Store store)
		{
			app.MapPost("/admin/documents/{id:guid}/status", (Guid id, string value) =>
				store.SetStatus(id, (value ?? "").ToLowerInvariant()) ? Results.Ok(value) : Results.NotFound());
			app.MapGet("/admin/documents", (HttpRequest r) =>
			{
				lock (store.Lock)
					return Results.Json(store.Documents.Values.Select(d => new
					{
						id = d.Id, kind = d.Kind, company = d.Company, user = d.UserId, documentNo = d.DocumentNo, status = d.Status,
						completed = d.Completed, reconciled = d.Reconciled, deprecated = d.Deprecated, settlementId = d.SettlementId,
						description = Store.Attr(d.Package, "Description"), amountLCY = Store.Attr(d.Package, "AmountLCY"),
						attachments = d.Attachments.Select(a => a.Name), version = d.Version,
					}).ToList());
			});
			app.MapGet("/admin/users", () => Results.Json(store.Data.Users.Select(u => new { id = u.Id, password = u.Password, name = u.Name, companies = u.Companies })));
			app.MapGet("/admin/installations", () => { lock (store.Lock) return Results.Json(store.Installations.Values.Select(i => new { installationId = i.InstallationId, platform = i.Platform, pushChannel = i.PushChannel, tags = i.Tags, user = i.UserId, registered = i.Registered }).ToList()); });
			app.MapGet("/admin/logs", () => { lock (store.Lock) return Results.Json(store.Logs.Select(l => new { time = l.Time, user = l.UserId, company = l.Company, text = l.Text }).ToList()); });
		}
	}
}
