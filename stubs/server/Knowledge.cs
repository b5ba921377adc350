// Local stand-in (part of stubs/server): the knowledge-base calls of src/Melvalin's settings window.
// Uploaded files are really stored (STUB_DATA_DIR/knowledge/<userId>/) and listed and deleted from
// there; processing is immediate, so the status is FINISHED with the stored size once a file is
// there, NOT_FOUND before. Each user may upload 20 files a day; the quota is 50 MB.
using System.Collections.Concurrent;

static class KnowledgeEndpoints
{
	const long MaxSizeBytes = 50L * 1024 * 1024;
	const int UploadsPerDay = 20;
	static readonly ConcurrentDictionary<string, List<DateTime>> Uploads = new();

	public static void MapKnowledge(this WebApplication app, string dataDir)
	{
		string UserDir(string userId) => Path.Combine(dataDir, "knowledge", string.Concat(userId.Split(Path.GetInvalidFileNameChars())));

		// Stored as "<id>_<original name>".
		List<(long Id, string Name, long Size, string Path)> Files(string userId)
		{
			var dir = UserDir(userId);
			if (!Directory.Exists(dir)) return new();
			return Directory.EnumerateFiles(dir)
				.Select(f => (Path: f, Name: Path.GetFileName(f)))
				.Where(f => f.Name.IndexOf('_') > 0 && long.TryParse(f.Name[..f.Name.IndexOf('_')], out _))
				.Select(f => (long.Parse(f.Name[..f.Name.IndexOf('_')]), f.Name[(f.Name.IndexOf('_') + 1)..], new FileInfo(f.Path).Length, f.Path))
				.OrderBy(f => f.Item1)
				.ToList();
		}

		int Remaining(string userId)
		{
			var today = Uploads.GetOrAdd(userId, _ => new());
			lock (today) return UploadsPerDay - today.Count(t => t > DateTime.UtcNow.AddDays(-1));
		}

		app.MapGet("/api/knowledge/status", (string userId) =>
		{
			var files = Files(userId);
			return Results.Json(new { status = files.Count > 0 ? "FINISHED" : "NOT_FOUND", dataSizeBytes = files.Sum(f => f.Size) });
		});
		app.MapGet("/api/knowledge/files", (string userId) =>
		{
			var files = Files(userId);
			return Results.Json(new
			{
				files = files.Select(f => new { id = f.Id, filename = f.Name, dataSizeBytes = f.Size }),
				totalSizeBytes = files.Sum(f => f.Size),
				maxSizeBytes = MaxSizeBytes
			});
		});
		app.MapGet("/api/knowledge/remaining", (string userId) => Results.Text(Math.Max(0, Remaining(userId)).ToString()));
		app.MapPost("/api/knowledge/upload", async (HttpRequest req) =>
		{
			var form = await req.ReadFormAsync();
			var userId = form["userId"].ToString();
			var file = form.Files.GetFile("file");
			if (string.IsNullOrWhiteSpace(userId) || file == null || file.Length == 0)
				return Results.Json(new { error = "Файл не получен" }, statusCode: 400);
			if (Remaining(userId) <= 0)
				return Results.Json(new { error = "Превышен лимит загрузок на сегодня" }, statusCode: 429);
			var files = Files(userId);
			if (files.Sum(f => f.Size) + file.Length > MaxSizeBytes)
				return Results.Json(new { error = "Превышен объём базы знаний" }, statusCode: 413);
			Directory.CreateDirectory(UserDir(userId));
			var id = files.Select(f => f.Id).DefaultIfEmpty(0).Max() + 1;
			await using (var target = File.Create(Path.Combine(UserDir(userId), id + "_" + Path.GetFileName(file.FileName))))
				await file.CopyToAsync(target);
			var today = Uploads.GetOrAdd(userId, _ => new());
			lock (today) today.Add(DateTime.UtcNow);
			return Results.Json(new { id });
		});
		app.MapDelete("/api/knowledge/files/{id:long}", (long id, string userId) =>
		{
			var file = Files(userId).FirstOrDefault(f => f.Id == id);
			if (file.Path == null) return Results.Json(new { error = "Файл не найден" }, statusCode: 404);
			File.Delete(file.Path);
			return Results.Json(new { });
		});
	}
}
