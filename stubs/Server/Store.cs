// Stand-in for the company's expense web service: what it holds (users, companies, lookup values, field
// setups, documents with their attachments, push installations, activity logs) and the rules it applies.
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;

namespace ZennoRa.Server
{
	public class UserData
	{
		public string Id { get; set; }
		public string Password { get; set; }
		public string Name { get; set; }
		public string Email { get; set; }
		public string EmployeeNo { get; set; }
		public List<string> Companies { get; set; } = new();
		public List<string> DelegateFor { get; set; } = new();
	}

	public class CompanyData
	{
		public string Guid { get; set; }
		public string Name { get; set; }
		public double MileageRate { get; set; }
		public Dictionary<string, string> Attributes { get; set; } = new();
		public string DefaultCurrency => Attributes.TryGetValue("DefaultCurrency", out var c) ? c : "";
	}

	public class LookupData
	{
		public string Code { get; set; }
		public string Description { get; set; }
		public string Primary { get; set; } = "";
		public string Icon { get; set; } = "";
		public int AttachmentExpectation { get; set; }
	}

	public class AddressData
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Address { get; set; }
		public double Lat { get; set; }
		public double Lng { get; set; }
	}

	public class PerDiemRate
	{
		public double Rate { get; set; }
		public string Currency { get; set; }
	}

	public class DataFile
	{
		public string CurrentLocation { get; set; }
		public List<UserData> Users { get; set; } = new();
		public List<CompanyData> Companies { get; set; } = new();
		public Dictionary<string, List<LookupData>> Lookups { get; set; } = new();
		public Dictionary<string, double> CurrencyRates { get; set; } = new();
		public Dictionary<string, PerDiemRate> PerDiemRates { get; set; } = new();
		public Dictionary<string, double> MealDeductions { get; set; } = new();
		public List<Dictionary<string, string>> Dependencies { get; set; } = new();
		public List<AddressData> Addresses { get; set; } = new();
	}

	public class Attachment
	{
		public string Name;
		public string Type;
		public byte[] Data;
	}

	/// <summary>
	/// One document as the service keeps it: the last package the app sent plus the service's own state.
	/// </summary>
	public class Document
	{
		public Guid Id;
		public string Company;
		public string UserId;
		public string Kind;          // Receipt, Mileage, Settlement, PerDiem (the package's element name)
		public XElement Package;
		public Guid Version = Guid.NewGuid();
		public string DocumentNo;
		public string Status = "open"; // open, notreleased, approved, approvedwithchanges, rejected, paid
		public bool Completed, Reconciled, Deprecated;
		public Guid SettlementId;
		public List<Attachment> Attachments = new();
		public DateTime Changed = DateTime.Now;
	}

	public class Installation
	{
		public string InstallationId, Platform, PushChannel, UserId;
		public List<string> Tags = new();
		public DateTime Registered = DateTime.Now;
	}

	public class Store
	{
		public static readonly string[] Kinds = { "Receipt", "Mileage", "Settlement", "PerDiem" };
		public static readonly Dictionary<string, int> HistoryStatus = new()
		{
			["open"] = 0, ["approved"] = 1, ["approvedwithchanges"] = 2, ["rejected"] = 3, ["notreleased"] = 4, ["paid"] = 1,
		};
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		public DataFile Data;
		public string FieldSetupsXml;
		public readonly Dictionary<string, string> Tokens = new();          // bearer -> user id
		public readonly Dictionary<string, string> SignInTokens = new();    // sign-in stand-in access token -> user id
		public readonly Dictionary<Guid, Document> Documents = new();
		public readonly Dictionary<string, Installation> Installations = new();
		public readonly List<(DateTime Time, string UserId, string Company, string Text)> Logs = new();
		public readonly object Lock = new();
		int documentCounter;

		public Store(string dataPath, string fieldSetupsPath)
		{
			Data = JsonSerializer.Deserialize<DataFile>(File.ReadAllText(dataPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip });
			FieldSetupsXml = File.ReadAllText(fieldSetupsPath);
		}

		public UserData User(string id) => Data.Users.FirstOrDefault(u => string.Equals(u.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals(u.Email, id?.Trim(), StringComparison.OrdinalIgnoreCase));
		public CompanyData Company(string guid) => Data.Companies.FirstOrDefault(c => string.Equals(c.Guid, guid, StringComparison.OrdinalIgnoreCase));

		public UserData CheckPassword(string id, string password)
		{
			var user = User(id);
			return user != null && user.Password == password ? user : null;
		}

		public string NewToken(UserData user)
		{
			var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
			lock (Lock) Tokens[token] = user.Id;
			return token;
		}

		public UserData UserOfToken(string token)
		{
			lock (Lock) return token != null && Tokens.TryGetValue(token, out var id) ? User(id) : null;
		}

		/// <summary>The user the documents belong to: the session user, or the one he is delegate for.</summary>
		public string Owner(UserData user, string userIdParam)
		{
			if (!string.IsNullOrEmpty(userIdParam) && user.DelegateFor.Any(d => string.Equals(d, userIdParam, StringComparison.OrdinalIgnoreCase)))
				return User(userIdParam).Id;
			return user.Id;
		}

		// ---------------------------------------------------------------- login setups

		public XElement LoginSetups(UserData user)
		{
			var companies = new XElement("Companies");
			foreach (var guid in user.Companies)
				companies.Add(CompanyElement(Company(guid), null));
			foreach (var other in user.DelegateFor.Select(User).Where(u => u != null))
				foreach (var guid in other.Companies.Where(g => user.Companies.Contains(g)))
					companies.Add(CompanyElement(Company(guid), other));
			return new XElement("LoginSetups",
				new XAttribute("UserId", user.Id), new XAttribute("UserName", user.Name ?? ""),
				new XAttribute("Email", user.Email ?? ""), new XAttribute("EmployeeNo", user.EmployeeNo ?? ""),
				new XAttribute("ApiVersion", "3"), companies);
		}

		static XElement CompanyElement(CompanyData company, UserData delegateFor)
		{
			var element = new XElement("Company",
				new XAttribute("CompanyGUID", company.Guid), new XAttribute("CompanyName", company.Name), new XAttribute("Name", company.Name),
				new XAttribute("DelegateForID", delegateFor?.Id ?? ""), new XAttribute("DelegateForName", delegateFor?.Name ?? ""));
			foreach (var kv in company.Attributes)
				element.SetAttributeValue(kv.Key, kv.Value);
			return element;
		}

		// ---------------------------------------------------------------- form definitions

		public string FieldSetups(UserData user)
		{
			var xml = XElement.Parse(FieldSetupsXml);
			foreach (var setup in xml.Descendants("FieldSetup"))
				setup.SetAttributeValue("UserId", user.Id);
			return xml.ToString();
		}

		public XElement FieldData(string company, string owner)
		{
			var root = new XElement("FieldDatas");
			foreach (var field in Data.Lookups)
				foreach (var value in field.Value)
					root.Add(FieldDataRow(field.Key, value.Primary, value.Code, value.Description, Guid.Empty, value.Icon, value.AttachmentExpectation));
			lock (Lock)
				foreach (var settlement in Documents.Values.Where(d => d.Kind == "Settlement" && d.Company == company && d.UserId == owner && !d.Deprecated && !d.Completed))
					root.Add(FieldDataRow("SETTLEMENT", "", settlement.DocumentNo, Attr(settlement.Package, "Description"), settlement.Id, "", 0));
			return root;
		}

		static XElement FieldDataRow(string field, string primary, string code, string description, Guid settlementId, string icon, int expectation) =>
			new XElement("FieldData", new XAttribute("FieldName", field), new XAttribute("PrimaryCode", primary ?? ""),
				new XAttribute("Code", code ?? ""), new XAttribute("Description", description ?? ""),
				new XAttribute("SettlementId", settlementId == Guid.Empty ? "" : settlementId.ToString()),
				new XAttribute("Icon", icon ?? ""), new XAttribute("AttachmentExpectation", expectation));

		public XElement FieldDependencies() =>
			new XElement("FieldDependencies", Data.Dependencies.Select(d => new XElement("FieldDependency", d.Select(kv => new XAttribute(kv.Key, kv.Value)))));

		// ---------------------------------------------------------------- documents

		public static string Prefix(string kind) => kind switch { "Mileage" => "MIL", "Settlement" => "SET", "PerDiem" => "PD", _ => "EXP" };
		public static string Attr(XElement e, string name) => (string)e.Attribute(name) ?? "";
		public static bool Bool(string value) => value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
		static double Num(string value) => double.TryParse(value, NumberStyles.Float, Inv, out var d) ? d : 0;
		static string Str(double value) => Math.Round(value, 2).ToString("G", Inv);

		/// <summary>
		/// Keeps a received package; an upload of the whole document (attachments not null) replaces its attachments
		/// with the sent set, none included, a bare package keeps them. Returns the document, or an error
		/// message for the Error element when the service may not take the change.
		/// </summary>
		public (Document Doc, string Error) Receive(string company, string owner, XElement package, List<Attachment> attachments)
		{
			var kind = package.Name.LocalName == "ReceiptAllocation" ? "Receipt" : package.Name.LocalName;
			if (!Kinds.Contains(kind)) return (null, "EXP-UNKNOWN-DOCUMENT");
			lock (Lock)
			{
				var id = Guid.TryParse(Attr(package, "Id"), out var g) ? g : Guid.Empty;
				Documents.TryGetValue(id, out var doc);
				if (doc != null && doc.Company != company)
					return (null, "Not a valid combination of company- and receiptGUID");
				if (doc != null && doc.Completed && doc.Status != "notreleased")
					return (null, Prefix(kind) + "-IS-HISTORY");
				var settlementId = Guid.TryParse(Attr(package, "SettlementId"), out var s) ? s : Guid.Empty;
				if (kind != "Settlement" && settlementId != Guid.Empty && Documents.TryGetValue(settlementId, out var settlement) && settlement.Completed)
					return (null, "SETTLEMENT-ALREADY-SENT");
				if (doc == null)
				{
					doc = new Document { Id = id == Guid.Empty ? Guid.NewGuid() : id, Company = company, UserId = owner, Kind = kind };
					doc.DocumentNo = Prefix(kind) + (++documentCounter).ToString("0000");
					Documents[doc.Id] = doc;
				}
				if (kind == "Settlement" && !string.IsNullOrEmpty(Attr(package, "SettlementNo")))
					doc.DocumentNo = Attr(package, "SettlementNo");
				doc.Package = new XElement(package);
				doc.SettlementId = settlementId;
				doc.Deprecated = false;
				if (Bool(Attr(package, "DocumentCompleted")) && !doc.Completed)
				{
					doc.Completed = true;
					doc.Status = "notreleased";
					if (kind == "Settlement")
						foreach (var item in Documents.Values.Where(d => d.SettlementId == doc.Id && !d.Deprecated && !d.Completed))
						{
							item.Completed = true;
							item.Status = "notreleased";
							Touch(item);
						}
				}
				if (attachments != null) doc.Attachments = attachments;
				Compute(doc);
				Touch(doc);
				return (doc, null);
			}
		}

		public void Touch(Document doc)
		{
			doc.Version = Guid.NewGuid();
			doc.Changed = DateTime.Now;
		}

		/// <summary>The amounts the service works out itself: local currency, mileage distance and amount, per diem.</summary>
		void Compute(Document doc)
		{
			var p = doc.Package;
			var company = Company(doc.Company);
			switch (doc.Kind)
			{
				case "Receipt":
					p.SetAttributeValue("AmountLCY", Str(ToLocal(Num(Attr(p, "Amount")), Attr(p, "CurrencyCode"), company)));
					foreach (var alloc in p.Descendants("ReceiptAllocation"))
						alloc.SetAttributeValue("AmountLCY", Str(ToLocal(Num(Attr(alloc, "Amount")), Attr(p, "CurrencyCode"), company)));
					break;
				case "Mileage":
					double calculated = Num(Attr(p, "CalculatedDistance"));
					if (calculated == 0 && Attr(p, "FromAddressLatitude") != "" && Attr(p, "ToAddressLatitude") != "")
					{
						calculated = Geo.Haversine(Num(Attr(p, "FromAddressLatitude")), Num(Attr(p, "FromAddressLongitude")),
							Num(Attr(p, "ToAddressLatitude")), Num(Attr(p, "ToAddressLongitude"))) / 1000.0;
						p.SetAttributeValue("CalculatedDistance", Math.Round(calculated, 1).ToString("G", Inv));
					}
					double distance = Num(Attr(p, "Distance"));
					if (distance == 0) distance = calculated;
					p.SetAttributeValue("AmountLCY", Str(distance * (company?.MileageRate ?? 0)));
					break;
				case "PerDiem":
					ComputePerDiem(p, company);
					break;
			}
		}

		double ToLocal(double amount, string currency, CompanyData company)
		{
			var local = company?.DefaultCurrency ?? "";
			if (string.IsNullOrEmpty(currency) || currency == local) return amount;
			return Data.CurrencyRates.TryGetValue(currency, out var from) && Data.CurrencyRates.TryGetValue(local, out var to) && to != 0 ? amount * from / to : amount;
		}

		/// <summary>
		/// A day's rate comes from the country the app shows as its current location: its last destination by arrival time, else the day before's, starting
		/// from the departure country; each meal that is not claimed (its flag false) takes its share off, and the day's amount is given in the per diem's
		/// currency. Without detail lines every started day counts in full.
		/// </summary>
		void ComputePerDiem(XElement p, CompanyData company)
		{
			var country = Attr(p, "DestinationCountryRegion");
			if (country == "") country = Attr(p, "DepartureCountryRegion");
			if (!Data.PerDiemRates.TryGetValue(country, out var headerRate) && !Data.PerDiemRates.TryGetValue("", out headerRate)) return;
			double total = 0;
			var details = p.Descendants("PerDiemDetail").ToList();
			var current = Attr(p, "DepartureCountryRegion");
			foreach (var detail in details)
			{
				current = detail.Descendants("Destination").Where(d => Attr(d, "DestinationCountryRegion") != "")
					.OrderBy(d => TimeSpan.TryParse(Attr(d, "ArrivalTime"), Inv, out var t) ? t : TimeSpan.Zero).Select(d => Attr(d, "DestinationCountryRegion")).LastOrDefault() ?? current;
				var rate = Data.PerDiemRates.TryGetValue(current, out var r) ? r : headerRate;
				double amount = rate.Rate;
				foreach (var meal in Data.MealDeductions)
					if (detail.Attribute(meal.Key) != null && !Bool(Attr(detail, meal.Key)))
						amount -= rate.Rate * meal.Value;
				amount = Math.Round(ToLocal(amount, rate.Currency, company) / Math.Max(ToLocal(1, headerRate.Currency, company), 1e-9), 2);
				detail.SetAttributeValue("Amount", Str(amount));
				detail.SetAttributeValue("CurrencyCode", headerRate.Currency);
				detail.SetAttributeValue("PD-CURRENCY", headerRate.Currency);
				total += amount;
			}
			if (details.Count == 0 && DateTime.TryParse(Attr(p, "DepartureDateTime"), Inv, DateTimeStyles.None, out var from)
				&& DateTime.TryParse(Attr(p, "ReturnDateTime"), Inv, DateTimeStyles.None, out var to) && to > from)
				total = Math.Ceiling((to - from).TotalDays) * headerRate.Rate;
			p.SetAttributeValue("Amount", Str(total));
			p.SetAttributeValue("CurrencyCode", headerRate.Currency);
			p.SetAttributeValue("AmountLCY", Str(ToLocal(total, headerRate.Currency, company)));
		}

		/// <summary>The document as the service answers it, with its state and links to its attachments.</summary>
		public XElement Answer(Document doc, string baseUrl)
		{
			var x = new XElement(doc.Package);
			x.SetAttributeValue("Id", doc.Id);
			x.SetAttributeValue("DocumentVersionNo", doc.Version);
			x.SetAttributeValue("DocumentNo", doc.DocumentNo);
			x.SetAttributeValue("DocumentCompleted", doc.Completed ? "1" : "0");
			x.SetAttributeValue("Reconciled", doc.Reconciled ? "1" : "0");
			x.SetAttributeValue("NavIsLastActor", doc.Status is "approved" or "approvedwithchanges" or "paid" ? "1" : "0");
			x.SetAttributeValue("HistoryStatus", HistoryStatus[doc.Status]);
			x.SetAttributeValue("Paid", doc.Status == "paid" ? "1" : "0");
			if (doc.SettlementId != Guid.Empty) x.SetAttributeValue("SettlementId", doc.SettlementId);
			if (doc.Kind == "Receipt" && x.Attribute("ExpenseType") == null) x.SetAttributeValue("ExpenseType", Attr(x, "ReceiptType"));
			if (doc.Kind == "Settlement")
			{
				lock (Lock)
					x.SetAttributeValue("TotalSettlementAmount", Str(Documents.Values.Where(d => d.SettlementId == doc.Id && !d.Deprecated).Sum(d => Num(Attr(d.Package, "AmountLCY")))));
			}
			var dims = x.Element("Dims") ?? new XElement("Dims");
			if (dims.Parent == null) x.Add(dims);
			dims.Elements("Dim").Where(d => Attr(d, "FieldName").Equals("APPROVAL STATUS", StringComparison.OrdinalIgnoreCase)).Remove();
			var approval = doc.Status switch { "approved" or "approvedwithchanges" => "APPROVED", "rejected" => "REJECTED", "paid" => "PAID", _ => null };
			if (approval != null) dims.Add(new XElement("Dim", new XAttribute("FieldName", "APPROVAL STATUS"), new XAttribute("FieldValue", approval)));
			x.Elements("Attachments").Remove();
			x.Add(AttachmentLinks(doc, baseUrl));
			return x;
		}

		public XElement AttachmentLinks(Document doc, string baseUrl) =>
			new XElement("Attachments", doc.Attachments.Select((a, i) => new XElement("Attachment",
				new XAttribute("OriginalFilename", a.Name), new XAttribute("AttachmentLink", baseUrl + "/attachments/" + doc.Id + "/" + i),
				new XAttribute("AttachmentType", a.Type))));

		public XElement List(IEnumerable<Document> docs, string baseUrl)
		{
			var root = new XElement("Root");
			foreach (var kind in Kinds)
				root.Add(new XElement(kind + "List", docs.Where(d => d.Kind == kind).OrderBy(d => d.Changed).Select(d => Answer(d, baseUrl))));
			return root;
		}

		public List<Document> Select(string company, string owner, string documentType, Func<Document, bool> which)
		{
			var kind = documentType?.ToLowerInvariant() switch
			{
				"expense" or "receipt" => "Receipt", "mileage" => "Mileage", "settlement" => "Settlement", "perdiem" => "PerDiem", _ => null,
			};
			lock (Lock)
				return Documents.Values.Where(d => d.Company == company && d.UserId == owner && !d.Deprecated && (kind == null || d.Kind == kind) && which(d)).ToList();
		}

		public Document Find(string company, string owner, string id)
		{
			lock (Lock)
				return Guid.TryParse(id, out var g) && Documents.TryGetValue(g, out var d) && d.Company == company && d.UserId == owner ? d : null;
		}

		/// <summary>Deprecates one document: a completed one stays, an unknown one is reported not found.</summary>
		public string Deprecate(string company, string owner, string id, string kindHint)
		{
			var doc = Find(company, owner, id);
			if (doc == null) return Prefix(kindHint) + "-NOT-FOUND";
			lock (Lock)
			{
				if (doc.Completed) return Prefix(doc.Kind) + "-UNABLE-DEPR";
				doc.Deprecated = true;
				foreach (var item in Documents.Values.Where(d => d.SettlementId == doc.Id))
					item.SettlementId = Guid.Empty;
				Touch(doc);
			}
			return "OK";
		}

		/// <summary>Sets the status an approver gives; a decided document is completed.</summary>
		public bool SetStatus(Guid id, string value)
		{
			lock (Lock)
			{
				if (!Documents.TryGetValue(id, out var doc) || !HistoryStatus.ContainsKey(value)) return false;
				doc.Status = value;
				doc.Completed = value != "open";
				Touch(doc);
				if (doc.Kind == "Settlement")
					foreach (var item in Documents.Values.Where(d => d.SettlementId == doc.Id && !d.Deprecated))
					{
						item.Status = value;
						item.Completed = doc.Completed;
						Touch(item);
					}
				return true;
			}
		}

		public static string OriginalFilename(string name)
		{
			// Files the app names "EXP" + document guid + original name are kept under the original name.
			if (name.Length > 39 && name.StartsWith("EXP") && Guid.TryParse(name.Substring(3, 36), out _))
				return name.Substring(39);
			return name;
		}
	}
}
