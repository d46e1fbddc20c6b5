/*
 * Talks to a leaderboard server over HTTP with JSON in web casing. Account calls and the top-list
 * fetch return tasks that throw on failure, while run reports are chained one after another
 * through _runQueue and only log their failures. A successful register or login stores the bearer
 * token, and holding a token is what lets CanReportRun allow run reports. A run id is created by
 * the first wave start and reused by later reports until a wave abort, a refused wave end, or a
 * menu or local reset drops it. Every request goes through SendAsync, which throws while Enabled
 * is false.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// Client of the online leaderboard (autoload). Accounts and the top list are awaited by the UI;
/// the run reports of the current game go out in the order the game makes them.
/// </summary>
public partial class OnlineLeaderboard : Node {
	public static OnlineLeaderboard Instance { get; private set; }

	[Export] public string ServerUrl { get; set; } = "http://localhost:5080";
	[Export] public bool Enabled { get; set; } = true;

	public bool IsLoggedIn => !string.IsNullOrEmpty(_token);
	public string CurrentUserName { get; private set; }

	public sealed class AuthResponse {
		public string Token { get; set; }
		public string Name { get; set; }
	}

	public sealed class LeaderboardEntry {
		public string Name { get; set; }
		public int Score { get; set; }
	}

	public sealed class PlayerStatsDto {
		public int Damage { get; set; }
		public int MaxHp { get; set; }
		public int Hp { get; set; }
		public float MoveSpeed { get; set; }
		public float Armor { get; set; }
		public float AtkSpeed { get; set; }
		public float Knockback { get; set; }
	}

	/// <summary>
	/// One client and one set of options are shared by every instance and request;
	/// JsonSerializerDefaults.Web uses camelCase names and reads case-insensitively, so Token is
	/// read from "token".
	/// </summary>
	private static readonly HttpClient Http = new();
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

	private string _token;
	private string _runId;
	// The last queued run report; the next one is sent only after it has finished.
	private Task _runQueue = Task.CompletedTask;

	/// <summary>
	/// The first instance to become ready claims Instance; a later duplicate frees itself.
	/// </summary>
	public override void _Ready() {
		if (Instance != null && Instance != this) {
			QueueFree();
			return;
		}
		Instance = this;
	}

	public override void _ExitTree() {
		if (Instance == this) Instance = null;
	}

	// ── Account and top list (awaited; failures throw) ─────────────────────

	public Task<AuthResponse> RegisterAsync(string name, string password) => AuthenticateAsync("/auth/register", name, password);

	public Task<AuthResponse> LoginAsync(string name, string password) => AuthenticateAsync("/auth/login", name, password);

	public async Task DeleteAccountAsync(string name, string password) {
		using HttpResponseMessage res = await SendAsync(HttpMethod.Post, "/auth/delete", new { name, password }, null);
		res.EnsureSuccessStatusCode();
		// Reached only after the server reports success, because a failed status throws first; the
		// local token and name are then dropped, so no further run reports are sent.
		Logout();
	}

	public void Logout() {
		_token = null;
		CurrentUserName = null;
	}

	public async Task<List<LeaderboardEntry>> FetchTopAsync() {
		using HttpResponseMessage res = await SendAsync(HttpMethod.Get, "/leaderboard/top", null, null);
		res.EnsureSuccessStatusCode();
		// A JSON null body gives an empty list instead of null.
		return await res.Content.ReadFromJsonAsync<List<LeaderboardEntry>>(Json) ?? new List<LeaderboardEntry>();
	}

	private async Task<AuthResponse> AuthenticateAsync(string path, string name, string password) {
		using HttpResponseMessage res = await SendAsync(HttpMethod.Post, path, new { name, password }, null);
		res.EnsureSuccessStatusCode();
		AuthResponse auth = await res.Content.ReadFromJsonAsync<AuthResponse>(Json);
		// A response without a token leaves the earlier login state unchanged but is still
		// returned to the caller.
		if (auth != null && !string.IsNullOrEmpty(auth.Token)) {
			_token = auth.Token;
			CurrentUserName = auth.Name;
		}
		return auth;
	}

	// ── Run reports (only while enabled and logged in) ──────────────────────

	public void NotifyWaveStart(int wave, float budget, string[] enemyIds, string[] upgrades, int currency, PlayerStatsDto stats) {
		if (!CanReportRun()) return;
		// Only the first wave start of a run creates an id; waves 1 to 3, for example, share one
		// id until an abort or reset.
		_runId ??= Guid.NewGuid().ToString();
		_ = QueueRunReport("/run/wave-start", new { runId = _runId, wave, budget, enemyIds, upgrades, currency, stats });
	}

	/// <summary>
	/// Returns false when nothing could be sent or the server refused the wave end. The server
	/// then discards the run, so the local run id is dropped and the next wave start opens a new one.
	/// </summary>
	public async Task<bool> SendWaveEndAsync(int wave, int durationMs, int spawned, int currencyGained, int healthGained, int currencyEnd, int hpEnd) {
		if (!CanReportRun() || _runId == null) return false;
		// The id is copied because later calls may clear or replace _runId while this report waits
		// in the queue; only the id this report used is dropped on failure.
		string runId = _runId;
		bool ok = await QueueRunReport("/run/wave-end", new { runId, wave, durationMs, spawned, currencyGained, healthGained, currencyEnd, hpEnd });
		if (!ok && _runId == runId) _runId = null;
		return ok;
	}

	public void NotifyWaveAbort(int wave, int elapsedMs, int spawned, int currencyCollected, int healthCollected, int currency, int hp) {
		if (!CanReportRun() || _runId == null) return;
		// The abort is queued with the current id before that id is cleared, so it still goes out
		// after the earlier reports.
		_ = QueueRunReport("/run/abort", new { runId = _runId, wave, elapsedMs, spawned, currencyCollected, healthCollected, currency, hp });
		_runId = null;
	}

	public void NotifyPauseToggled(bool paused) {
		if (!CanReportRun() || _runId == null) return;
		_ = QueueRunReport("/run/pause", new { runId = _runId, paused });
	}

	public void ResetRunLocal() {
		_runId = null;
	}

	public void NotifyBackToMenu() {
		_runId = null;
	}

	private bool CanReportRun() => Enabled && IsLoggedIn;

	private Task<bool> QueueRunReport(string path, object body) {
		// The token is captured now, so a report queued before Logout still carries it. Each
		// report awaits the one before it, so the server receives them in call order.
		Task<bool> report = SendRunReportAsync(_runQueue, path, body, _token);
		_runQueue = report;
		return report;
	}

	private async Task<bool> SendRunReportAsync(Task previous, string path, object body, string token) {
		// previous never faults: every report catches its own errors.
		await previous;
		try {
			using HttpResponseMessage res = await SendAsync(HttpMethod.Post, path, body, token);
			if (res.IsSuccessStatusCode) return true;
			GD.PrintErr($"OnlineLeaderboard: {path} failed: {(int)res.StatusCode} {res.ReasonPhrase}");
		} catch (Exception ex) {
			GD.PrintErr($"OnlineLeaderboard: {path} failed: {ex.Message}");
		}
		return false;
	}

	// ── HTTP ────────────────────────────────────────────────────────────────

	private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object body, string token) {
		if (!Enabled) throw new InvalidOperationException("Online leaderboard is disabled.");
		using var request = new HttpRequestMessage(method, ServerUrl.TrimEnd('/') + path);
		// The body is serialized by its runtime type, which here is the anonymous object the
		// caller built.
		if (body != null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
		if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		return await Http.SendAsync(request);
	}
}
