/*
 * Drives the main-menu leaderboard panel and in-game run reporting against a leaderboard server
 * built in-process for each test. It checks both what the panel's labels and rows show and what
 * the server's top list returns over plain HTTP. Each test instance starts its own server on a
 * loopback port the OS picks, so tests share no accounts or scores. Helpers either work through
 * the UI (Enter, Click, Rows) or talk straight to the server (Seed, Post, Top) to set up or
 * inspect state.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Microsoft.AspNetCore.Builder;
using Xunit;

/// <summary>
/// The leaderboard jobs through OnlineLeaderboardUI in the main menu and the real client, against
/// the server stand-in started here on a free loopback port.
/// </summary>
public class LeaderboardTests : GameTest
{
    /// <summary>
    /// One client serves every instance and holds no per-test state, because the bearer token goes
    /// on each request rather than on the client.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Port 0 lets the OS choose a free port, so the real address is known only after start-up. The
    /// Warning log level keeps routine request logging out of test output.
    /// </summary>
    private readonly WebApplication _server = LeaderboardServerApp.Build(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
    private readonly string _url;

    public LeaderboardTests()
    {
        // Off the game thread, whose synchronization context only runs posts during frames.
        Task.Run(() => _server.StartAsync()).Wait();
        // After StartAsync, Urls holds the bound address with its real port, and every helper
        // prefixes its paths with it.
        _url = _server.Urls.First();
    }

    public override void Dispose()
    {
        base.Dispose();
        // Stopping is also run off the game thread, for the same reason as start-up.
        Task.Run(() => _server.StopAsync()).Wait();
    }

    /// <summary>
    /// The label is read fresh on every access, so RunUntil predicates built on it see updates as
    /// frames run.
    /// </summary>
    private string Status => Get<Label>("/root/MainMenu/Leaderboard/Status").Text;

    private string Account => Get<Label>("/root/MainMenu/Leaderboard/Account").Text;

    private void StartMenu(string url = null)
    {
        Start(Scenes.MainMenu, leaderboardUrl: url ?? _url);
        // The panel fetches the top list on start and shows a text beginning with "Loading" until
        // the fetch settles. Callers then see a settled result such as "No entries.", "Top N
        // loaded." or "Offline".
        RunUntil(() => !Status.StartsWith("Loading"));
    }

    /// <summary>
    /// PrimaryButton acts as Register or Logout and SecondaryButton as Login or Delete, depending
    /// on login state, as the tests below show.
    /// </summary>
    private void Enter(string name, string password, string button)
    {
        Get<LineEdit>("/root/MainMenu/Leaderboard/NameInput").Text = name;
        Get<LineEdit>("/root/MainMenu/Leaderboard/PasswordInput").Text = password;
        Click($"/root/MainMenu/Leaderboard/{button}");
    }

    private string[] Rows()
    {
        // One frame is run before reading so that rows built by the latest load are in the tree.
        Tree.Step();
        // Each row's labels are joined with spaces, so the labels "1.", "emil" and "Wave 5" read
        // "1. emil Wave 5".
        return Get<VBoxContainer>("/root/MainMenu/Leaderboard/Entries").GetChildren()
            .Select(row => string.Join(" ", row.GetChildren().Cast<Label>().Select(l => l.Text))).ToArray();
    }

    /// <summary>
    /// Returns the server's raw JSON body; an empty board reads "[]".
    /// </summary>
    private string Top() => Task.Run(() => Http.GetStringAsync(_url + "/leaderboard/top")).Result;

    private void Post(string path, object body, string token = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, _url + path) { Content = JsonContent.Create(body) };
        if (token != null) request.Headers.Authorization = new("Bearer", token);
        // The call is run on the thread pool and blocked on, so no continuation waits for the game
        // thread. Any non-success status throws and fails the test.
        Task.Run(() => Http.SendAsync(request)).Result.EnsureSuccessStatusCode();
    }

    /// <summary>A user whose run ended the given wave, told to the server as the game tells it.</summary>
    private void Seed(string name, int wave)
    {
        // Registers with password "pw", which tests later type to log in; the reply must carry a
        // "token" property or GetProperty throws.
        var reply = Task.Run(() => Http.PostAsJsonAsync(_url + "/auth/register", new { name, password = "pw" })).Result;
        string token = JsonDocument.Parse(reply.Content.ReadAsStringAsync().Result).RootElement.GetProperty("token").GetString();
        // Starting and ending the same wave under one run id puts the user on the list at that
        // wave, so Seed("dora", 3) lists dora at Wave 3.
        Post("/run/wave-start", new { runId = "seed", wave }, token);
        Post("/run/wave-end", new { runId = "seed", wave }, token);
    }

    [Fact]
    public void RegisteringLogsInUnderTheTrimmedLowerCaseNameAndATakenNameFails()
    {
        StartMenu();
        // An empty password is refused locally, so the status is set at once without a server
        // round trip.
        Enter("  Alice ", "", "PrimaryButton");
        Assert.Equal("Name and Password required.", Status);

        Enter("  Alice ", "pw", "PrimaryButton");
        RunUntil(() => Status == "Registered and logged in.");
        // The name was typed as "  Alice " but the account shows "alice", so it is trimmed and
        // lower-cased.
        Assert.Equal("Logged in as alice", Account);
        Assert.Equal("Logout", Get<Button>("/root/MainMenu/Leaderboard/PrimaryButton").Text);
        Assert.False(Get<LineEdit>("/root/MainMenu/Leaderboard/NameInput").Editable);

        // While logged in, PrimaryButton reads Logout, so this click logs out. Registering "alice"
        // again then fails, even with a different password.
        Click("/root/MainMenu/Leaderboard/PrimaryButton");
        Enter("alice", "other", "PrimaryButton");
        RunUntil(() => Status.StartsWith("Registration failed: "));
        Assert.Equal("Not logged in", Account);
    }

    [Fact]
    public void LoginNeedsTheRightPasswordAndLogoutForgetsTheUser()
    {
        Seed("bob", 2);
        StartMenu();
        Enter("bob", "wrong", "SecondaryButton");
        RunUntil(() => Status == "Login failed.");
        Assert.Equal("Not logged in", Account);

        // "Bob" logs into the account seeded as "bob", so login lower-cases the name too.
        Enter("Bob", "pw", "SecondaryButton");
        RunUntil(() => Status == "Logged in.");
        Assert.Equal("Logged in as bob", Account);

        Click("/root/MainMenu/Leaderboard/PrimaryButton");
        Assert.Equal("Logged out.", Status);
        Assert.Equal("Not logged in", Account);
        // Logout clears the client singleton's state as well as the labels.
        Assert.False(OnlineLeaderboard.Instance.IsLoggedIn);
    }

    [Fact]
    public void DeletingAnAccountNeedsThePasswordAndTakesTheUserOffTheList()
    {
        Seed("carol", 2);
        StartMenu();
        Enter("carol", "pw", "SecondaryButton");
        RunUntil(() => Status == "Logged in.");

        // While logged in, SecondaryButton deletes; with empty inputs it refuses at once.
        Click("/root/MainMenu/Leaderboard/SecondaryButton");
        Assert.Equal("Name and Password required to delete account.", Status);
        Enter("carol", "pw", "SecondaryButton");
        RunUntil(() => Status == "Account deleted.");

        Assert.Equal("Not logged in", Account);
        // Once carol is gone the board is empty, so deleting an account also removes its scores.
        Assert.Equal("[]", Top());
    }

    [Fact]
    public void TheListShowsRanksNamesAndWavesBestFirstOrSaysWhenEmptyOrOffline()
    {
        StartMenu();
        Assert.Equal("No entries.", Status);

        Seed("dora", 3);
        Seed("emil", 5);
        // The menu is started again because the list is fetched only when the menu starts.
        StartMenu();
        Assert.Equal("Top 2 loaded.", Status);
        Assert.Equal(new[] { "1. emil Wave 5", "2. dora Wave 3" }, Rows());

        // With the server stopped, the reload cannot connect, so the panel shows "Offline" and no
        // rows.
        Task.Run(() => _server.StopAsync()).Wait();
        StartMenu();
        Assert.Equal("Offline", Status);
        Assert.Empty(Rows());
    }

    [Fact]
    public void ALoggedInRunReportsItsWavesAndTheScoreReachesTheList()
    {
        StartMenu();
        Enter("finn", "pw", "PrimaryButton");
        RunUntil(() => Status == "Registered and logged in.");

        Click("/root/MainMenu/StartButton");
        Tree.Step();
        // Waits until all of wave 1 has spawned, so that KillEnemies clears the whole wave and
        // wave 2 can begin.
        RunUntil(() => WaveManager.Instance.SpawnedThisWave == WaveManager.Instance.TotalEnemiesThisWave);
        KillEnemies();
        RunUntil(() => WaveManager.Instance.CurrentWave == 2);

        Tap("pause");
        // Returning to the menu reloads the list. Only wave 1 was finished, so finn is listed at
        // Wave 1.
        Click("/root/Main/PauseMenu/BackToMenu");
        Tree.Step();
        RunUntil(() => Status == "Top 1 loaded.");
        Assert.Equal(new[] { "1. finn Wave 1" }, Rows());
    }

    [Fact]
    public void ARefusedWaveEndIsReportedAndDyingInAWaveSendsTheAbort()
    {
        // The setup limits enemies to the first configured type at base difficulty 1 before the
        // scene runs, and the last argument points the client at this test's server.
        Start(Scenes.Main, root =>
        {
            var waves = root.GetNode<WaveManager>("WaveManager");
            waves.EnemyTypes = new[] { Scenes.EnemyTypes()[0] };
            waves.BaseDifficulty = 1;
            waves.AutoStartFirstWave = false;
        }, _url);
        // Registers straight through the client singleton, which logs in without the menu.
        var login = OnlineLeaderboard.Instance.RegisterAsync("gina", "pw");
        RunUntil(() => login.IsCompleted);
        var waves = WaveManager.Instance;
        RunUntil(() => waves.SpawnedThisWave == 1);

        // The server's last started wave moves on, so the end of wave 1 no longer fits the run.
        OnlineLeaderboard.Instance.NotifyWaveStart(2, 1f, Array.Empty<string>(), Array.Empty<string>(), 0, new OnlineLeaderboard.PlayerStatsDto());
        KillEnemies();
        Tree.Step();
        // Sends the pending wave-end report and awaits it. False means the server refused it, and
        // the empty top list confirms nothing was recorded.
        var flush = waves.FlushPendingWaveEndAsync();
        RunUntil(() => flush.IsCompleted);
        Assert.False(flush.Result);
        Assert.Equal("[]", Top());

        // The run still moves on to wave 2 locally after the refusal.
        RunUntil(() => waves.CurrentWave == 2);
        // Damage far above max health kills the player mid-wave, and the abort sent for that lands
        // the run on the list with score 2. Top is polled because the report arrives
        // asynchronously.
        Player.ApplyDamage(1000);
        RunUntil(() => Top().Contains("\"score\":2"));
        Assert.Contains("\"name\":\"gina\"", Top());
    }
}
