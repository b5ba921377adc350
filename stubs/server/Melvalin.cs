// Local stand-in (part of stubs/server): the REST calls src/Melvalin makes to its servers
// (api.melvalin.com, api1.melvalin.com). Accounts are those of users.json plus any registered here;
// billing answers from the same balances as CyroBex (zero until POST /stub/balance) and has no
// subscription until a test grants one (POST /stub/subscription); answers, only for a user with a
// subscription, are streamed UTF-8 text computed from the question received; manual recognition reports how much audio arrived. Login, updates and the /stt socket are shared with CyroBex in Program.cs.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

static class MelvalinEndpoints
{
	static readonly ConcurrentDictionary<string, DateTime> SessionStarts = new();
	static readonly ConcurrentDictionary<string, long> LastSessionSeconds = new();
	// userId -> end date of the COMPLEX subscription a test granted.
	static readonly ConcurrentDictionary<string, DateTime> Subscriptions = new();

	/// <summary>Whether the user holds a subscription that has not ended.</summary>
	public static bool HasSubscription(string? userId) =>
		userId != null && Subscriptions.TryGetValue(userId, out var end) && end > DateTime.UtcNow;

	public static void MapMelvalin(this WebApplication app, Store store)
	{
		// --- auth ---
		app.MapPost("/api/auth/register", (RegisterBody body) =>
		{
			if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrEmpty(body.Password))
				return Results.Json(new { success = false, message = "Укажите email и пароль" }, statusCode: 400);
			if (body.Password != body.ConfirmPassword)
				return Results.Json(new { success = false, message = "Пароли не совпадают" }, statusCode: 400);
			if (store.Register(body.Email.Trim(), body.Password) is not { } user)
				return Results.Json(new { success = false, message = "Пользователь с таким email уже существует" }, statusCode: 409);
			var token = Jwt.Issue(user.UserId, user.Email, DateTimeOffset.UtcNow.AddDays(7));
			return Results.Json(new { success = true, message = "", email = user.Email, userId = user.UserId, token });
		});
		app.MapPost("/api/auth/forgot-password", (EmailBody body) =>
			store.FindByEmail(body.Email) is { } user
				? Results.Json(new { success = true, message = $"Письмо для восстановления пароля отправлено на {user.Email}" })
				: Results.Json(new { success = false, message = "Пользователь с таким email не найден" }, statusCode: 404));
		app.MapPost("/user/exist", (ExistBody body) => Results.Json(new
		{
			exist = store.Users().Any(u => u.UserId == body.UserId
				|| string.Equals(u.Email, body.Email?.Trim(), StringComparison.OrdinalIgnoreCase))
		}));
		app.MapGet("/user/{userId}/uiUserId", (string userId) =>
			store.Users().Any(u => u.UserId == userId) ? Results.Json(userId) : Results.NotFound());

		// --- billing: unpaid unless a test set a balance ---
		app.MapGet("/billing/balances3", (string userId) =>
		{
			var seconds = store.GetBalance(userId).VoiceBalance.ToString();
			// SttModel RU, MULTI_LANG, MULTI_LANG_STREAM as the client's enum numbers.
			return Results.Json(new { balances = new[] { 0, 1, 2 }.Select(m => new { sttModel = m, balance = seconds }) });
		});
		app.MapGet("/billing/shot_balance", (string userId) => Results.Text(store.GetBalance(userId).Shots.ToString()));
		// SubscriptionType COMPLEX = 1 as the client's enum number.
		app.MapGet("/billing/subscriptions", (string userId) => Results.Json(Subscriptions.TryGetValue(userId, out var end)
			? new[] { new { subscriptionType = 1, endDate = end } }
			: Array.Empty<object>()));
		// Stand-in only, for tests: grants the user named by email (the first user when omitted) a
		// subscription for the given days; zero or less takes it away.
		app.MapPost("/stub/subscription", (StubSubscriptionBody body) =>
		{
			var user = body.Email == null ? store.Users().FirstOrDefault() : store.FindByEmail(body.Email);
			if (user == null) return Results.NotFound();
			if (body.Days is not > 0)
			{
				Subscriptions.TryRemove(user.UserId, out _);
				return Results.Json(new { userId = user.UserId, endDate = (DateTime?)null });
			}
			var end = Subscriptions[user.UserId] = DateTime.UtcNow.AddDays(body.Days.Value);
			return Results.Json(new { userId = user.UserId, endDate = (DateTime?)end });
		});
		app.MapPost("/billing/session/start", (string userId) =>
		{
			if (store.GetBalance(userId).VoiceBalance <= 0)
				return Results.Json(new { message = "Баланс равен 0" }, statusCode: 402);
			SessionStarts[userId] = DateTime.UtcNow;
			return Results.Ok();
		});
		app.MapPost("/billing/session/end", (string userId) =>
		{
			if (SessionStarts.TryRemove(userId, out var started))
				LastSessionSeconds[userId] = (long)(DateTime.UtcNow - started).TotalSeconds;
			return Results.Ok();
		});
		app.MapGet("/billing/last_history", (string userId) =>
		{
			var seconds = LastSessionSeconds.GetValueOrDefault(userId);
			return Results.Json(new { actualSeconds = seconds, billingSeconds = seconds });
		});

		// --- settings and plain data ---
		// The client's own fallback values (ServerConfig.CreateFallback and initialisers), except that
		// the problem report button is shown, so that its window can be reached.
		app.MapGet("/api/server-config", () => Results.Json(new
		{
			historySize = 10, multiLangHistorySize = 10, screenShotHistorySize = 10, multiLangScreenShotHistorySize = 10,
			retryHistorySize = 11, maxTemplateLength = 200, throttleWPF = 50, throttleBrowser = 50, throttleRichText = 50,
			questionInputMaxLength = 100, showSessionDurationInfo = false, showProblemReportButton = true
		}));
		app.MapGet("/api/telegram/get", (string userId) =>
		{
			var telegram = store.GetTelegram(userId);
			// No bot here to confirm the link, so a stored link counts as approved.
			return Results.Json(new { telegram, approved = telegram.Length > 0 });
		});
		app.MapPost("/api/telegram/connect", (TelegramBody body) =>
		{
			if (string.IsNullOrWhiteSpace(body.UserId) || string.IsNullOrWhiteSpace(body.Telegram)) return Results.Json(false);
			store.SetTelegram(body.UserId, body.Telegram.Trim());
			return Results.Json(true);
		});
		app.MapPost("/api/telegram/disconnect", (TelegramBody body) =>
		{
			if (string.IsNullOrWhiteSpace(body.UserId)) return Results.Json(false);
			store.SetTelegram(body.UserId, null);
			return Results.Json(true);
		});
		app.MapPost("/api/client-error", async (HttpRequest req, ILogger<Store> log) =>
		{
			log.LogWarning("client error: {Body}", await new StreamReader(req.Body).ReadToEndAsync());
			return Results.Ok();
		});

		// --- AI models: the stand-in's catalogue, named as the client's request defaults name them ---
		app.MapGet("/api/ai-models/{kind}", (string kind) => kind switch
		{
			"answer" => Results.Json(new[]
			{
				new { technicalName = "CHAT_GPT_AUTO", humanName = "Быстрая", description = "Локальный стенд: повторяет вопрос", maxTemplateSize = 2000, thinkingLevel = "low" },
				new { technicalName = "GPT_5_4", humanName = "Умная", description = "Локальный стенд: повторяет вопрос", maxTemplateSize = 4000, thinkingLevel = "medium" }
			}),
			"shot" => Results.Json(new[]
			{
				new { technicalName = "GPT_5_4", humanName = "Снимки", description = "Локальный стенд: считает снимки", maxTemplateSize = 200, thinkingLevel = "none" }
			}),
			_ => Results.NotFound()
		});
		// AiResponseMode FAST = 0, SMART = 1 as the client's enum numbers.
		app.MapGet("/api/ai-response-modes", () => Results.Json(new
		{
			standardModels = new[]
			{
				new { mode = 0, technicalName = "CHAT_GPT_AUTO", maxTemplateSize = 2000, thinkingLevel = "low" },
				new { mode = 1, technicalName = "GPT_5_4", maxTemplateSize = 4000, thinkingLevel = "medium" }
			},
			shotModels = new[]
			{
				new { mode = 0, technicalName = "GPT_5_4", maxTemplateSize = 200, thinkingLevel = "none" },
				new { mode = 1, technicalName = "GPT_5_4", maxTemplateSize = 200, thinkingLevel = "low" }
			}
		}));
		app.MapPost("/api/stt-prompt/process", () => Results.Ok());

		// --- manual recognition over REST ---
		// Ends the phrase in progress on the user's open /stt sockets.
		app.MapPost("/stt/recognize-now", async (HttpRequest req) =>
		{
			var body = await JsonNode.ParseAsync(req.Body);
			var userId = Stub.BearerUser(req) ?? PayloadUser(body?["payload"]);
			return userId == null ? Results.BadRequest() : Results.Json(new { finished = await Stt.FinishAsync(userId) });
		});
		// Recognises an uploaded WAV: reports how much audio it holds.
		app.MapPost("/stt/recognize-file", async (HttpRequest req) =>
		{
			var form = await req.ReadFormAsync();
			if (form.Files.GetFile("file") is not { } file) return Results.BadRequest();
			using var ms = new MemoryStream();
			await file.CopyToAsync(ms);
			var (bytes, rate) = WavData(ms.ToArray());
			return Results.Json(new { text = Stt.Describe(bytes, rate) });
		});

		// --- session history statistics: counted from the history text ("Роль: текст" lines) ---
		app.MapPost("/ephemeral/statistics/generate", (StatisticsBody body) =>
		{
			var lines = (body.HistoryText ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			var sessions = lines.Count(l => l.StartsWith("Старт сессии:"));
			var messages = lines.Where(l => !l.StartsWith("Старт сессии:") && !l.StartsWith("Окончание сессии:")).ToList();
			var roles = messages.Where(l => l.IndexOf(": ", StringComparison.Ordinal) > 0)
				.GroupBy(l => l[..l.IndexOf(": ", StringComparison.Ordinal)])
				.ToDictionary(g => g.Key, g => g.Count());
			var words = messages.Sum(l => l[(l.IndexOf(": ", StringComparison.Ordinal) + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
			return Results.Json(new { statistics = new { sessions, messages = messages.Count, words, roles } });
		});

		// --- answers: streamed text ---
		app.MapPost("/getAnswerStream2", async (HttpRequest req, HttpResponse res) =>
		{
			var body = await JsonNode.ParseAsync(req.Body);
			await AnswerAsync(res, body, null);
		});
		app.MapPost("/getAnswerStreamByClipboardText", async (HttpRequest req, HttpResponse res) =>
		{
			var body = await JsonNode.ParseAsync(req.Body);
			await AnswerAsync(res, body, null);
		});
		app.MapPost("/getAnswerStreamByScreenShotWithImage", async (HttpRequest req, HttpResponse res) =>
		{
			var form = await req.ReadFormAsync();
			var body = JsonNode.Parse(form["requestDto"].ToString());
			var shots = form.Files.GetFiles("screenshots");
			await AnswerAsync(res, body, $" Получено снимков экрана: {shots.Count}, {shots.Sum(f => f.Length)} байт.");
		});
		app.MapPost("/translateRecognizedText", async (HttpRequest req) =>
		{
			var body = await JsonNode.ParseAsync(req.Body);
			var language = (string?)body?["templateData"]?["recognizedPhrasesTranslationLanguage"] ?? "";
			return Results.Json(new { answerText = $"[{language}] {(string?)body?["text"]}" });
		});
	}

	static string? PayloadUser(JsonNode? payload)
	{
		try
		{
			return (string?)(payload is JsonValue ? JsonNode.Parse((string)payload!) : payload)?["userId"];
		}
		catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException)
		{
			return null;
		}
	}

	/// <summary>The size of a WAV file's data chunk and its byte rate (the whole file at 16 kHz mono when not RIFF).</summary>
	static (long Bytes, int Rate) WavData(byte[] wav)
	{
		if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF") return (wav.Length, Stt.BytesPerSecond);
		int rate = Stt.BytesPerSecond;
		for (var pos = 12; pos + 8 <= wav.Length;)
		{
			var id = Encoding.ASCII.GetString(wav, pos, 4);
			var size = BitConverter.ToInt32(wav, pos + 4);
			if (id == "fmt " && pos + 20 <= wav.Length) rate = BitConverter.ToInt32(wav, pos + 16);
			if (id == "data") return (Math.Min(size, wav.Length - pos - 8), rate);
			pos += 8 + size + (size & 1);
		}
		return (0, rate);
	}

	/// <summary>Repeats the question (the request text, else the last user-side history line).</summary>
	static string Reply(JsonNode? body, string? extra)
	{
		var history = body?["chatHistory"]?.AsArray().Where(x => x != null).Select(x => x!).ToList() ?? new();
		var question = ((string?)body?["text"])?.Trim();
		// A screenshot request carries this marker in place of a question.
		if (string.IsNullOrEmpty(question) || question == "[SCREENSHOT_IMAGE]")
			question = history.LastOrDefault(x => (string?)x["role"] is "interviewer" or "candidate") is { } last
				? ((string?)last["content"])?.Trim()
				: null;
		var reply = string.IsNullOrEmpty(question)
			? "Вопрос не получен: история пуста."
			: $"Вы спросили: «{question}». Сообщений в истории: {history.Count}.";
		// The template and the knowledge switch the request carried, so the choice shows in the reply.
		var template = ((string?)body?["templateData"]?["templateDescription"])?.Trim();
		if (!string.IsNullOrEmpty(template))
			reply += $" Шаблон: «{(template.Length > 60 ? template[..60] + "…" : template)}».";
		if ((bool?)body?["useKnowledge"] == true)
			reply += " Ответ по базе знаний.";
		reply += extra;
		if (string.IsNullOrEmpty(question)) return reply;
		// A question that asks for code or a diagram gets a fenced block built from its own words.
		var words = question.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var quoted = question.Replace("\\", "\\\\").Replace("\"", "\\\"");
		if (question.Contains("код", StringComparison.OrdinalIgnoreCase) || question.Contains("code", StringComparison.OrdinalIgnoreCase))
			reply += $"\n\n```python\nquestion = \"{quoted}\"\nprint(len(question.split()))  # {words.Length}\n```\n";
		if (question.Contains("диаграмм", StringComparison.OrdinalIgnoreCase) || question.Contains("diagram", StringComparison.OrdinalIgnoreCase))
		{
			var nodes = words.Take(4).Select((w, i) => $"    N{i}[\"{w.Replace("\"", "'")}\"]").ToList();
			var edges = Enumerable.Range(0, nodes.Count - 1).Select(i => $"    N{i} --> N{i + 1}");
			reply += "\n\n```mermaid\nflowchart TD\n" + string.Join("\n", nodes.Concat(edges)) + "\n```\n";
		}
		return reply;
	}

	/// <summary>Streams the reply to a user with a subscription (the body's userId); others get 402, which the client shows as a failed answer.</summary>
	static async Task AnswerAsync(HttpResponse res, JsonNode? body, string? extra)
	{
		if (!HasSubscription((string?)body?["userId"]))
		{
			res.StatusCode = StatusCodes.Status402PaymentRequired;
			await res.WriteAsJsonAsync(new { message = "Нет активной подписки" });
			return;
		}
		await StreamAsync(res, Reply(body, extra));
	}

	static async Task StreamAsync(HttpResponse res, string reply)
	{
		res.ContentType = "text/plain; charset=utf-8";
		var words = reply.Split(' ');
		for (var i = 0; i < words.Length; i++)
		{
			await res.WriteAsync((i == 0 ? "" : " ") + words[i]);
			await res.Body.FlushAsync();
			await Task.Delay(30);
		}
	}
}

record RegisterBody(string? Email, string? Password, string? ConfirmPassword);
record EmailBody(string? Email);
record ExistBody(string? UserId, string? Email);
record TelegramBody(string? UserId, string? Telegram);
record StubSubscriptionBody(string? Email, int? Days);
record StatisticsBody(string? HistoryText, string? Language);
