// Local stand-in for the servers that can't be had here (a stub, not the real service):
// it answers, over TLS on 127.0.0.1:443, the REST calls and WebSockets that src/CyroBex makes to
// api.voicehub.example, api.velbedex.example and api.velbedex.ru, in the shapes the client parses;
// Melvalin.cs adds what src/Melvalin calls on api.melvalin.com / api1.melvalin.com.
// stubs/setup.sh points those hosts at this machine and makes the certificate; stubs/start-server.sh
// runs setup and this program. Sign-in reads stubs/server/users.json; user config and prompts are
// stored in data/state.json; balance is zero until a test sets it through POST /stub/balance, and an
// answer needs tokens (a screenshot answer also takes a shot); speech recognition and answers are
// computed from what arrives (byte counts, the last question, the chosen prompt).
// Environment: STUB_PORT (443), STUB_CERT / STUB_KEY (PEM, from setup.sh), STUB_DATA_DIR (data/).
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var home = Stub.FindHome();
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = home });
var port = int.TryParse(Environment.GetEnvironmentVariable("STUB_PORT"), out var p) ? p : 443;
var certPath = Environment.GetEnvironmentVariable("STUB_CERT") ?? "/var/lib/local-stub-ca/server.crt";
var keyPath = Environment.GetEnvironmentVariable("STUB_KEY") ?? "/var/lib/local-stub-ca/server.key";
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port,
	l => l.UseHttps(X509Certificate2.CreateFromPemFile(certPath, keyPath))));

var store = new Store(home, Environment.GetEnvironmentVariable("STUB_DATA_DIR") ?? Path.Combine(home, "data"));
var answers = new AnswerSockets();
var app = builder.Build();
app.UseWebSockets();

// --- auth (api.voicehub.example) ---
app.MapPost("/api/auth/login", (LoginBody body, HttpResponse res) =>
{
	var user = store.FindUser(body.Email, body.Password);
	if (user == null)
		return Results.Json(new { message = "Неверный email или пароль" }, statusCode: 401);
	var exp = DateTimeOffset.UtcNow.AddDays(7);
	var token = Jwt.Issue(user.UserId, user.Email, exp);
	res.Cookies.Append("JWT", token, new CookieOptions { HttpOnly = true, Secure = true, Path = "/", Expires = exp });
	// CyroBex reads the cookie, Melvalin reads success and token from the body.
	return Results.Json(new { success = true, userId = user.UserId, email = user.Email, token });
});
app.MapPost("/api/auth/logout", (HttpResponse res) =>
{
	res.Cookies.Delete("JWT");
	return Results.Json(new { });
});

// --- balance (api.voicehub.example) ---
app.MapGet("/api/balance", (HttpRequest req) =>
	Stub.UserOf(req) is { } uid ? Results.Json(store.GetBalance(uid)) : Results.Unauthorized());

// --- user config (api.velbedex.example) ---
app.MapGet("/api/user-config", (HttpRequest req) =>
	Stub.UserOf(req) is { } uid ? Results.Json(store.GetConfig(uid)) : Results.Unauthorized());
app.MapPut("/api/user-config", async (HttpRequest req) =>
{
	if (Stub.UserOf(req) is not { } uid) return Results.Unauthorized();
	if (await JsonNode.ParseAsync(req.Body) is not JsonObject config) return Results.BadRequest();
	var saved = store.SaveConfig(uid, config);
	// Without notify=false the user's other connections are told to reload it.
	if (req.Query["notify"] != "false") await answers.SendAsync("[REFRESH_CONFIG]", uid);
	return Results.Json(saved);
});

// --- prompts (api.velbedex.example) ---
app.MapGet("/api/prompts/list", (HttpRequest req) =>
	Stub.UserOf(req) is { } uid
		? Results.Json(store.GetPrompts(uid).Select(x => new { x.Id, x.Title }))
		: Results.Unauthorized());
app.MapGet("/api/prompts", (HttpRequest req) =>
	Stub.UserOf(req) is { } uid ? Results.Json(store.GetPrompts(uid)) : Results.Unauthorized());
app.MapPost("/api/prompts", (PromptBody body, HttpRequest req) =>
	Stub.UserOf(req) is { } uid ? Results.Json(store.CreatePrompt(uid, body)) : Results.Unauthorized());
app.MapPut("/api/prompts/{id:long}", (long id, PromptBody body, HttpRequest req) =>
{
	if (Stub.UserOf(req) is not { } uid) return Results.Unauthorized();
	return store.UpdatePrompt(uid, id, body) is { } prompt ? Results.Json(prompt) : Results.NotFound();
});
app.MapDelete("/api/prompts/{id:long}", (long id, HttpRequest req) =>
{
	if (Stub.UserOf(req) is not { } uid) return Results.Unauthorized();
	return store.DeletePrompt(uid, id) ? Results.NoContent() : Results.NotFound();
});

// --- updates (api.velbedex.example): versions newer than the one in the path ---
app.MapGet("/api/updates/{version}", (string version) =>
{
	if (Stub.ParseVersion(version) is not { } current) return Results.BadRequest();
	var newer = store.GetVersions()
		.Where(v => Stub.ParseVersion(v.VersionId) is { } vid && vid > current)
		.OrderBy(v => Stub.ParseVersion(v.VersionId))
		.ToList();
	return Results.Json(new { newVersionAvailable = newer.Count > 0, availableVersions = newer });
});

// --- sockets (api.velbedex.ru) ---
app.Map("/stt", async ctx =>
{
	if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
	using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
	await Stt.RunAsync(ws, ctx.Request.Query["userId"].ToString(), store, ctx.RequestAborted);
});
app.Map("/answer", async ctx =>
{
	if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
	using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
	await Answers.RunAsync(ws, ctx.Request.Query["userId"].ToString(), answers, store, ctx.RequestAborted);
});

app.MapMelvalin(store);
app.MapKnowledge(Environment.GetEnvironmentVariable("STUB_DATA_DIR") ?? Path.Combine(home, "data"));
app.MapPayment();

// --- stand-in only: for tests ---
// Sets the balance of the user named by email (the first user when omitted).
app.MapPost("/stub/balance", (StubBalanceBody body) =>
	store.SetBalance(body) is { } balance ? Results.Json(balance) : Results.NotFound());
// Sends a raw frame ("[REFRESH_CONFIG]", "[ERROR] текст", ...) to the open answer sockets (of one userId when given).
app.MapPost("/stub/answer-push", async (StubPushBody body) =>
	Results.Json(new { sent = await answers.SendAsync(body.Message, body.UserId) }));
// Replaces the version list read from versions.json; DELETE goes back to the file.
app.MapPost("/stub/versions", (List<VersionItem> versions) => { store.OverrideVersions(versions); return Results.Json(versions); });
app.MapDelete("/stub/versions", () => { store.OverrideVersions(null); return Results.NoContent(); });
// Forgets stored configs, prompts and balances.
app.MapPost("/stub/reset", () => { store.Reset(); return Results.NoContent(); });

app.Run();

record LoginBody(string? Email, string? Password);
record PromptBody(string? Title, string? Content);
record StubBalanceBody(string? Email, long? VoiceBalance, long? Tokens, long? Shots);
record StubPushBody(string Message, string? UserId);
record VersionItem(long? Id, string? VersionId, string? Description);
record UserEntry(string UserId, string Email, string Password, List<PromptBody>? Prompts);

class BalanceItem
{
	public long VoiceBalance { get; set; }
	public long Tokens { get; set; }
	public long Shots { get; set; }
}

class PromptItem
{
	public long Id { get; set; }
	public string Title { get; set; } = "";
	public string Content { get; set; } = "";
	public DateTime UpdatedAt { get; set; }
}

class State
{
	public Dictionary<string, JsonObject> Configs { get; set; } = new();
	public Dictionary<string, List<PromptItem>> Prompts { get; set; } = new();
	public long NextPromptId { get; set; } = 1;
	public List<UserEntry> RegisteredUsers { get; set; } = new();
	public Dictionary<string, string> Telegram { get; set; } = new();
}

static class Stub
{
	public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

	/// <summary>The folder holding users.json: STUB_HOME, the working folder, or one above the build output.</summary>
	public static string FindHome()
	{
		if (Environment.GetEnvironmentVariable("STUB_HOME") is { Length: > 0 } env) return Path.GetFullPath(env);
		for (var dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
			if (File.Exists(Path.Combine(dir.FullName, "users.json"))) return dir.FullName;
		for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
			if (File.Exists(Path.Combine(dir.FullName, "users.json"))) return dir.FullName;
		throw new FileNotFoundException("users.json not found; set STUB_HOME to stubs/server");
	}

	public static string? UserOf(HttpRequest req) => Jwt.UserOf(req.Cookies["JWT"]);

	/// <summary>The user of a valid "Authorization: Bearer" token (Melvalin's requests).</summary>
	public static string? BearerUser(HttpRequest req) =>
		req.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ") ? Jwt.UserOf(h[7..].Trim()) : null;

	public static Version? ParseVersion(string? v)
	{
		if (v == null) return null;
		var parts = v.Split('.');
		if (parts.Length is < 1 or > 4 || parts.Any(x => !int.TryParse(x, out var n) || n < 0)) return null;
		return Version.Parse(string.Join('.', parts.Concat(Enumerable.Repeat("0", 4 - parts.Length))));
	}

	/// <summary>Reads one whole WebSocket message; null once the peer closes.</summary>
	public static async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync(WebSocket ws, CancellationToken ct)
	{
		var buffer = new byte[8192];
		using var ms = new MemoryStream();
		WebSocketReceiveResult result;
		do
		{
			result = await ws.ReceiveAsync(buffer, ct);
			if (result.MessageType == WebSocketMessageType.Close)
			{
				if (ws.State == WebSocketState.CloseReceived)
					await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
				return null;
			}
			ms.Write(buffer, 0, result.Count);
		} while (!result.EndOfMessage);
		return (result.MessageType, ms.ToArray());
	}

	public static Task SendTextAsync(WebSocket ws, string text, CancellationToken ct) =>
		ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct);
}

/// <summary>HS256 tokens with sub, email and an integer exp; the key is fixed, as this is a stand-in.</summary>
static class Jwt
{
	static readonly byte[] Key = Encoding.UTF8.GetBytes("local stand-in signing key");

	public static string Issue(string userId, string email, DateTimeOffset exp)
	{
		var head = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
		var body = B64(JsonSerializer.SerializeToUtf8Bytes(new { sub = userId, email, exp = exp.ToUnixTimeSeconds() }));
		return $"{head}.{body}.{B64(Sign(head + "." + body))}";
	}

	public static string? UserOf(string? token)
	{
		var parts = token?.Split('.');
		if (parts is not { Length: 3 }) return null;
		try
		{
			if (!CryptographicOperations.FixedTimeEquals(Sign(parts[0] + "." + parts[1]), FromB64(parts[2]))) return null;
			var payload = JsonNode.Parse(FromB64(parts[1]));
			if ((long?)payload?["exp"] is not { } exp || exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
			return (string?)payload?["sub"];
		}
		catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException)
		{
			return null;
		}
	}

	static byte[] Sign(string data) => HMACSHA256.HashData(Key, Encoding.ASCII.GetBytes(data));
	static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	static byte[] FromB64(string s)
	{
		s = s.Replace('-', '+').Replace('_', '/');
		return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
	}
}

/// <summary>Users from users.json; configs and prompts kept in data/state.json; balances and version overrides in memory.</summary>
class Store
{
	readonly object _gate = new();
	readonly string _home;
	readonly string _stateFile;
	readonly Dictionary<string, BalanceItem> _balances = new();
	List<VersionItem>? _versions;
	State _state;

	public Store(string home, string dataDir)
	{
		_home = home;
		Directory.CreateDirectory(dataDir);
		_stateFile = Path.Combine(dataDir, "state.json");
		_state = File.Exists(_stateFile)
			? JsonSerializer.Deserialize<State>(File.ReadAllText(_stateFile), Stub.Json) ?? new State()
			: new State();
	}

	/// <summary>The accounts of users.json, then those registered through the stand-in.</summary>
	public List<UserEntry> Users()
	{
		var users = JsonSerializer.Deserialize<List<UserEntry>>(File.ReadAllText(Path.Combine(_home, "users.json")), Stub.Json) ?? new();
		lock (_gate) users.AddRange(_state.RegisteredUsers);
		return users;
	}

	public UserEntry? FindByEmail(string? email) =>
		Users().FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

	/// <summary>Adds an account with the next free numeric id; null when the email is taken.</summary>
	public UserEntry? Register(string email, string password)
	{
		var users = Users();
		lock (_gate)
		{
			if (users.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))) return null;
			var id = users.Select(u => long.TryParse(u.UserId, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
			var user = new UserEntry(id.ToString(), email, password, null);
			_state.RegisteredUsers.Add(user);
			Save();
			return user;
		}
	}

	public string GetTelegram(string userId)
	{
		lock (_gate) return _state.Telegram.GetValueOrDefault(userId, "");
	}

	public void SetTelegram(string userId, string? telegram)
	{
		lock (_gate)
		{
			if (string.IsNullOrEmpty(telegram)) _state.Telegram.Remove(userId);
			else _state.Telegram[userId] = telegram;
			Save();
		}
	}

	public UserEntry? FindUser(string? email, string? password) =>
		FindByEmail(email) is { } user && user.Password == password ? user : null;

	public BalanceItem GetBalance(string userId)
	{
		lock (_gate)
		{
			if (!_balances.TryGetValue(userId, out var b)) _balances[userId] = b = new BalanceItem();
			return new BalanceItem { VoiceBalance = b.VoiceBalance, Tokens = b.Tokens, Shots = b.Shots };
		}
	}

	public BalanceItem? SetBalance(StubBalanceBody body)
	{
		var user = body.Email == null ? Users().FirstOrDefault() : FindByEmail(body.Email);
		if (user == null) return null;
		lock (_gate)
		{
			_balances[user.UserId] = new BalanceItem
			{
				VoiceBalance = body.VoiceBalance ?? 0, Tokens = body.Tokens ?? 0, Shots = body.Shots ?? 0
			};
		}
		return GetBalance(user.UserId);
	}

	/// <summary>Whether an answer is paid: the user has tokens and, for a screenshot, a shot, which it takes.</summary>
	public bool ChargeAnswer(string userId, bool screenshot)
	{
		lock (_gate)
		{
			if (!_balances.TryGetValue(userId, out var b) || b.Tokens <= 0 || screenshot && b.Shots <= 0) return false;
			if (screenshot) b.Shots--;
			return true;
		}
	}

	/// <summary>Takes recognised audio seconds off the voice balance, not below zero.</summary>
	public void ChargeVoice(string userId, long seconds)
	{
		lock (_gate)
		{
			if (_balances.TryGetValue(userId, out var b)) b.VoiceBalance = Math.Max(0, b.VoiceBalance - seconds);
		}
	}

	public JsonObject GetConfig(string userId)
	{
		lock (_gate) return _state.Configs.TryGetValue(userId, out var c) ? (JsonObject)c.DeepClone() : new JsonObject();
	}

	public JsonObject SaveConfig(string userId, JsonObject config)
	{
		lock (_gate)
		{
			_state.Configs[userId] = (JsonObject)config.DeepClone();
			Save();
			return config;
		}
	}

	List<PromptItem> PromptsOf(string userId)
	{
		if (_state.Prompts.TryGetValue(userId, out var list)) return list;
		// A user seen for the first time starts with the prompts users.json gives them.
		list = (Users().FirstOrDefault(u => u.UserId == userId)?.Prompts ?? new())
			.Select(x => new PromptItem { Id = _state.NextPromptId++, Title = x.Title ?? "", Content = x.Content ?? "", UpdatedAt = DateTime.UtcNow })
			.ToList();
		_state.Prompts[userId] = list;
		Save();
		return list;
	}

	public List<PromptItem> GetPrompts(string userId)
	{
		lock (_gate) return PromptsOf(userId).ToList();
	}

	/// <summary>The title of the prompt chosen in the user's stored config (selectedPromptId), if it exists.</summary>
	public string? SelectedPromptTitle(string userId)
	{
		lock (_gate)
		{
			if (_state.Configs.GetValueOrDefault(userId)?["selectedPromptId"] is not JsonValue value || !value.TryGetValue<long>(out var id))
				return null;
			return PromptsOf(userId).FirstOrDefault(x => x.Id == id)?.Title;
		}
	}

	public PromptItem CreatePrompt(string userId, PromptBody body)
	{
		lock (_gate)
		{
			var prompt = new PromptItem { Id = _state.NextPromptId++, Title = body.Title ?? "", Content = body.Content ?? "", UpdatedAt = DateTime.UtcNow };
			PromptsOf(userId).Add(prompt);
			Save();
			return prompt;
		}
	}

	public PromptItem? UpdatePrompt(string userId, long id, PromptBody body)
	{
		lock (_gate)
		{
			var prompt = PromptsOf(userId).FirstOrDefault(x => x.Id == id);
			if (prompt == null) return null;
			prompt.Title = body.Title ?? "";
			prompt.Content = body.Content ?? "";
			prompt.UpdatedAt = DateTime.UtcNow;
			Save();
			return prompt;
		}
	}

	public bool DeletePrompt(string userId, long id)
	{
		lock (_gate)
		{
			var removed = PromptsOf(userId).RemoveAll(x => x.Id == id) > 0;
			if (removed) Save();
			return removed;
		}
	}

	public List<VersionItem> GetVersions()
	{
		lock (_gate)
		{
			if (_versions != null) return _versions.ToList();
		}
		return JsonSerializer.Deserialize<List<VersionItem>>(File.ReadAllText(Path.Combine(_home, "versions.json")), Stub.Json) ?? new();
	}

	public void OverrideVersions(List<VersionItem>? versions)
	{
		lock (_gate) _versions = versions;
	}

	public void Reset()
	{
		lock (_gate)
		{
			_state = new State();
			_balances.Clear();
			_versions = null;
			Save();
		}
	}

	void Save()
	{
		var tmp = _stateFile + ".tmp";
		File.WriteAllText(tmp, JsonSerializer.Serialize(_state, Stub.Json));
		File.Move(tmp, _stateFile, true);
	}
}

/// <summary>
/// Speech-recognition socket. After the CONFIG handshake each binary PCM chunk (16 kHz, 16-bit mono)
/// counts towards the current phrase: [START_RECOGNIZE] opens it, a PARTIAL goes out every half second
/// of audio, and after two seconds (or on Melvalin's FINISH_MANUAL_RECOGNIZE) FINAL_REFINEMENT (the final
/// type both clients take) and FINISH_RECOGNIZE close it and its seconds are taken off the voice balance. With a zero voice
/// balance the audio is refused with [BALANCE_ZERO] (CyroBex's {"type":"CONFIG"} handshake) or
/// [ZERO_BALANCE] (Melvalin's {"requestType":"CONFIG"}), and a Melvalin user's audio without a
/// subscription with [NO_SUBSCRIPTION].
/// </summary>
static class Stt
{
	public const int BytesPerSecond = 16000 * 2;
	const int PhraseBytes = BytesPerSecond * 2;
	/// <summary>Open sockets: their phrase-ending call and user, for POST /stt/recognize-now.</summary>
	static readonly ConcurrentDictionary<Func<Task>, string> Open = new();

	/// <summary>Ends the phrase in progress on each open socket of the user; returns how many there were.</summary>
	public static async Task<int> FinishAsync(string userId)
	{
		var mine = Open.Where(x => x.Value == userId).Select(x => x.Key).ToList();
		foreach (var finish in mine) await finish();
		return mine.Count;
	}

	public static async Task RunAsync(WebSocket ws, string userId, Store store, CancellationToken ct)
	{
		var first = await Stub.ReceiveAsync(ws, ct);
		var kind = first is { Type: WebSocketMessageType.Text } hello ? RequestOf(hello.Data) : null;
		if (kind is not ("CONFIG" or "0"))
		{
			await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "CONFIG expected", ct);
			return;
		}
		var cyroBex = kind == "CONFIG" && IsCyroBex(first!.Value.Data);
		var zeroBalance = cyroBex ? "[BALANCE_ZERO]" : "[ZERO_BALANCE]";
		await Stub.SendTextAsync(ws, "HANDSHAKE_SUCCESS", ct);

		long phrase = 0, partials = 0;
		var refusalSent = false;
		var gate = new SemaphoreSlim(1, 1);
		Func<Task> finish = async () =>
		{
			await gate.WaitAsync(ct);
			try { await EndPhrase(); }
			finally { gate.Release(); }
		};
		Open[finish] = userId;
		try
		{
			while (await Stub.ReceiveAsync(ws, ct) is { } msg)
			{
				await gate.WaitAsync(ct);
				try
				{
					await HandleAsync(msg);
				}
				finally
				{
					gate.Release();
				}
			}
		}
		finally
		{
			Open.TryRemove(finish, out _);
		}
		if (phrase > 0) store.ChargeVoice(userId, (phrase + BytesPerSecond - 1) / BytesPerSecond);

		async Task HandleAsync((WebSocketMessageType Type, byte[] Data) msg)
		{
			if (msg.Type == WebSocketMessageType.Text)
			{
				// FINISH_MANUAL_RECOGNIZE: the user ends the phrase by hand.
				if (RequestOf(msg.Data) is "FINISH_MANUAL_RECOGNIZE" or "1") await EndPhrase();
				return;
			}
			var refusal = !cyroBex && !MelvalinEndpoints.HasSubscription(userId) ? "[NO_SUBSCRIPTION]"
				: store.GetBalance(userId).VoiceBalance <= 0 ? zeroBalance : null;
			if (refusal != null)
			{
				if (!refusalSent) await Stub.SendTextAsync(ws, refusal, ct);
				refusalSent = true;
				return;
			}
			if (phrase == 0) await Stub.SendTextAsync(ws, "[START_RECOGNIZE]", ct);
			phrase += msg.Data.Length;
			if (phrase >= PhraseBytes)
			{
				await EndPhrase();
			}
			else if (phrase / (BytesPerSecond / 2) > partials)
			{
				partials = phrase / (BytesPerSecond / 2);
				await Stub.SendTextAsync(ws, $"type=PARTIAL, alternatives=[{Describe(phrase)}]", ct);
			}
		}

		async Task EndPhrase()
		{
			if (phrase == 0 || ws.State != WebSocketState.Open) return;
			await Stub.SendTextAsync(ws, $"type=FINAL_REFINEMENT, alternatives=[{Describe(phrase)}]", ct);
			await Stub.SendTextAsync(ws, "type=FINISH_RECOGNIZE, alternatives=[]", ct);
			store.ChargeVoice(userId, (phrase + BytesPerSecond - 1) / BytesPerSecond);
			phrase = partials = 0;
		}
	}

	/// <summary>The request kind of a text frame: "type" (CyroBex) or "requestType" (Melvalin, name or number).</summary>
	static string? RequestOf(byte[] data)
	{
		try
		{
			var node = JsonNode.Parse(data);
			return (node?["type"] ?? node?["requestType"])?.ToString();
		}
		catch (JsonException)
		{
			return null;
		}
	}

	static bool IsCyroBex(byte[] data)
	{
		try
		{
			return JsonNode.Parse(data)?["type"] != null;
		}
		catch (JsonException)
		{
			return false;
		}
	}

	public static string Describe(long bytes, int bytesPerSecond = BytesPerSecond)
	{
		var tenths = bytes * 10 / Math.Max(1, bytesPerSecond);
		return $"получено {bytes} байт аудио за {tenths / 10},{tenths % 10} с";
	}
}

/// <summary>Open answer sockets by user, so that pushes can reach them; sends are serialised per socket.</summary>
class AnswerSockets
{
	readonly ConcurrentDictionary<AnswerConnection, byte> _open = new();

	public AnswerConnection Add(string userId, WebSocket ws)
	{
		var c = new AnswerConnection(userId, ws);
		_open[c] = 0;
		return c;
	}

	public void Remove(AnswerConnection c) => _open.TryRemove(c, out _);

	public async Task<int> SendAsync(string message, string? userId)
	{
		var sent = 0;
		foreach (var c in _open.Keys.Where(c => userId == null || c.UserId == userId))
		{
			try
			{
				await c.SendAsync(message, CancellationToken.None);
				sent++;
			}
			catch (Exception e) when (e is WebSocketException or ObjectDisposedException)
			{
				Remove(c);
			}
		}
		return sent;
	}
}

class AnswerConnection(string userId, WebSocket ws)
{
	readonly SemaphoreSlim _send = new(1, 1);
	public string UserId { get; } = userId;

	public async Task SendAsync(string text, CancellationToken ct)
	{
		await _send.WaitAsync(ct);
		try
		{
			if (ws.State == WebSocketState.Open) await Stub.SendTextAsync(ws, text, ct);
		}
		finally
		{
			_send.Release();
		}
	}
}

/// <summary>
/// Answer socket: GET_ANSWER / GET_ANSWER_BY_SCREENSHOT carry {history:[{role,text}], imageBase64};
/// the reply repeats the last question, names the chosen prompt and tells what else arrived, streamed
/// word by word as cumulative [TEXT] frames and closed with [STREAM_END]. Without tokens (or, for a
/// screenshot, a shot, which each screenshot answer takes) the answer is [BALANCE_ZERO].
/// </summary>
static class Answers
{
	const int MaxQuestionChars = 500;

	public static async Task RunAsync(WebSocket ws, string userId, AnswerSockets sockets, Store store, CancellationToken ct)
	{
		var conn = sockets.Add(userId, ws);
		try
		{
			while (await Stub.ReceiveAsync(ws, ct) is { } msg)
			{
				if (msg.Type != WebSocketMessageType.Text) continue;
				if (Reply(msg.Data, store.SelectedPromptTitle(userId)) is not { } reply)
				{
					await conn.SendAsync("[ERROR] Неверный запрос", ct);
					continue;
				}
				if (!store.ChargeAnswer(userId, reply.Screenshot))
				{
					await conn.SendAsync("[BALANCE_ZERO]", ct);
					continue;
				}
				var words = reply.Text.Split(' ');
				for (var i = 1; i <= words.Length; i++)
				{
					await conn.SendAsync("[TEXT] " + string.Join(' ', words.Take(i)), ct);
					await Task.Delay(30, ct);
				}
				await conn.SendAsync("[STREAM_END]", ct);
			}
		}
		catch (Exception e) when (e is WebSocketException or OperationCanceledException)
		{
			// the client went away
		}
		finally
		{
			sockets.Remove(conn);
		}
	}

	static (string Text, bool Screenshot)? Reply(byte[] data, string? prompt)
	{
		try
		{
			var outer = JsonNode.Parse(data);
			var type = (string?)outer?["type"];
			if (type is not ("GET_ANSWER" or "GET_ANSWER_BY_SCREENSHOT") || (string?)outer?["value"] is not { } value) return null;
			var request = JsonNode.Parse(value);
			var history = request?["history"]?.AsArray().Where(x => x != null).Select(x => x!).ToList() ?? new();
			var question = history.LastOrDefault(IsUser) ?? history.LastOrDefault();
			var text = ((string?)question?["text"])?.Trim() ?? "";
			if (text.Length > MaxQuestionChars) text = text[..MaxQuestionChars] + "…";
			var reply = text.Length > 0
				? $"Вы спросили: «{text}». Сообщений в истории: {history.Count}."
				: "Вопрос не получен: история пуста.";
			if (prompt != null)
				reply += $" Промпт: «{prompt}».";
			if (type == "GET_ANSWER_BY_SCREENSHOT")
			{
				var image = (string?)request?["imageBase64"] ?? "";
				var base64 = image[(image.IndexOf(',') + 1)..];
				reply += $" Снимок экрана получен: {Convert.FromBase64String(base64).Length} байт.";
			}
			return (reply, type == "GET_ANSWER_BY_SCREENSHOT");
		}
		catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
		{
			return null;
		}
	}

	// The client sends ChatRole as a number (User = 0) unless it is given a string converter.
	static bool IsUser(JsonNode item) => item["role"]?.GetValueKind() switch
	{
		JsonValueKind.Number => (int)item["role"]! == 0,
		JsonValueKind.String => string.Equals((string?)item["role"], "user", StringComparison.OrdinalIgnoreCase),
		_ => false
	};
}
