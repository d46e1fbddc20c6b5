// Stands in for the game's leaderboard server: an in-memory ASP.NET Core minimal API speaking the
// protocol of the game's OnlineLeaderboard client. It is not the real server.
using System.Security.Cryptography;
using System.Text;

LeaderboardServerApp.Build(args).Run();

/// <summary>Builds the server from command-line arguments (`--urls` says where it listens).</summary>
public static class LeaderboardServerApp {
	public static WebApplication Build(string[] args) {
		WebApplication app = WebApplication.CreateBuilder(args).Build();
		var store = new Store();

		app.MapPost("/auth/register", (Credentials c) => {
			if (string.IsNullOrWhiteSpace(c.Name) || string.IsNullOrEmpty(c.Password)) return Results.BadRequest();
			lock (store.Gate) {
				if (store.Users.ContainsKey(c.Name)) return Results.Conflict();
				byte[] salt = RandomNumberGenerator.GetBytes(16);
				store.Users[c.Name] = new User { Name = c.Name, Salt = salt, Hash = Hash(salt, c.Password) };
				return Results.Ok(new AuthReply(store.NewToken(c.Name), c.Name));
			}
		});

		app.MapPost("/auth/login", (Credentials c) => {
			lock (store.Gate) {
				User? u = store.Check(c);
				if (u == null) return Results.Unauthorized();
				return Results.Ok(new AuthReply(store.NewToken(u.Name), u.Name));
			}
		});

		app.MapPost("/auth/delete", (Credentials c) => {
			lock (store.Gate) {
				User? u = store.Check(c);
				if (u == null) return Results.Unauthorized();
				store.Users.Remove(u.Name);
				foreach (string token in store.Tokens.Where(t => t.Value == u.Name).Select(t => t.Key).ToList()) store.Tokens.Remove(token);
				foreach (var key in store.Runs.Keys.Where(k => k.User == u.Name).ToList()) store.Runs.Remove(key);
				return Results.NoContent();
			}
		});

		app.MapGet("/leaderboard/top", () => {
			lock (store.Gate) {
				return Results.Ok(store.Users.Values
					.Where(u => u.Score > 0)
					.OrderByDescending(u => u.Score).ThenBy(u => u.Name, StringComparer.Ordinal)
					.Take(10)
					.Select(u => new Entry(u.Name, u.Score))
					.ToList());
			}
		});

		app.MapPost("/run/wave-start", (HttpRequest req, WaveStart w) => {
			lock (store.Gate) {
				string? user = store.UserOf(req);
				if (user == null) return Results.Unauthorized();
				var key = (user, w.RunId ?? "");
				if (!store.Runs.TryGetValue(key, out Run? run)) store.Runs[key] = run = new Run();
				run.LastStartedWave = w.Wave;
				run.WaveOpen = true;
				return Results.NoContent();
			}
		});

		app.MapPost("/run/wave-end", (HttpRequest req, WaveEnd w) => {
			lock (store.Gate) {
				string? user = store.UserOf(req);
				if (user == null) return Results.Unauthorized();
				var key = (user, w.RunId ?? "");
				if (!store.Runs.TryGetValue(key, out Run? run) || !run.WaveOpen || run.LastStartedWave != w.Wave) {
					store.Runs.Remove(key);
					return Results.Conflict();
				}
				run.WaveOpen = false;
				store.Score(user, w.Wave);
				return Results.NoContent();
			}
		});

		app.MapPost("/run/abort", (HttpRequest req, Abort a) => {
			lock (store.Gate) {
				string? user = store.UserOf(req);
				if (user == null) return Results.Unauthorized();
				// Only an abort of the run's last started wave counts; the run is closed either way.
				if (store.Runs.Remove((user, a.RunId ?? ""), out Run? run) && run.LastStartedWave == a.Wave) store.Score(user, a.Wave);
				return Results.NoContent();
			}
		});

		app.MapPost("/run/pause", (HttpRequest req, Pause p) => {
			lock (store.Gate) {
				if (store.UserOf(req) == null) return Results.Unauthorized();
				return Results.NoContent();
			}
		});

		return app;
	}

	private static byte[] Hash(byte[] salt, string password) => SHA256.HashData([.. salt, .. Encoding.UTF8.GetBytes(password)]);

	private sealed class User {
		public string Name = "";
		public byte[] Salt = [];
		public byte[] Hash = [];
		// Highest wave of an accepted wave end or abort; 0 until there is one.
		public int Score;
	}

	private sealed class Run {
		public int LastStartedWave;
		public bool WaveOpen;
	}

	/// <summary>Everything the server knows; every access holds <see cref="Gate"/>.</summary>
	private sealed class Store {
		public readonly object Gate = new();
		public readonly Dictionary<string, User> Users = new();
		public readonly Dictionary<string, string> Tokens = new();
		public readonly Dictionary<(string User, string RunId), Run> Runs = new();

		public User? Check(Credentials c) {
			if (c.Name == null || c.Password == null || !Users.TryGetValue(c.Name, out User? u)) return null;
			return CryptographicOperations.FixedTimeEquals(u.Hash, LeaderboardServerApp.Hash(u.Salt, c.Password)) ? u : null;
		}

		public string NewToken(string name) {
			string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
			Tokens[token] = name;
			return token;
		}

		public string? UserOf(HttpRequest req) {
			string header = req.Headers.Authorization.ToString();
			if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
			return Tokens.TryGetValue(header["Bearer ".Length..].Trim(), out string? name) ? name : null;
		}

		public void Score(string name, int wave) {
			User u = Users[name];
			u.Score = Math.Max(u.Score, wave);
		}
	}

	private sealed record Credentials(string? Name, string? Password);
	private sealed record AuthReply(string Token, string Name);
	private sealed record Entry(string Name, int Score);
	private sealed record PlayerStats(int Damage, int MaxHp, int Hp, float MoveSpeed, float Armor, float AtkSpeed, float Knockback);
	private sealed record WaveStart(string? RunId, int Wave, float Budget, string[]? EnemyIds, string[]? Upgrades, int Currency, PlayerStats? Stats);
	private sealed record WaveEnd(string? RunId, int Wave, int DurationMs, int Spawned, int CurrencyGained, int HealthGained, int CurrencyEnd, int HpEnd);
	private sealed record Abort(string? RunId, int Wave, int ElapsedMs, int Spawned, int CurrencyCollected, int HealthCollected, int Currency, int Hp);
	private sealed record Pause(string? RunId, bool Paused);
}
