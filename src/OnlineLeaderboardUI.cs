/*
 * Drives a Godot panel that shows an online leaderboard and lets the player register, log in, log
 * out or delete an account through the OnlineLeaderboard singleton. _Ready resolves the exported
 * node paths, wires the two buttons and may start a first fetch. After that, RefreshAsync runs
 * again when a 60-second countdown in _Process runs out or when the panel becomes visible. Each
 * network action goes through SetBusy, which sets the shared _busy flag and re-runs UpdateAuthUi,
 * so buttons and inputs stay locked until the await ends. Fetched entries are rebuilt as fresh
 * label rows inside the entries container.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

public partial class OnlineLeaderboardUI : PanelContainer {
	/// <summary>
	/// Each path is resolved once with GetNodeOrNull in _Ready, which gives null instead of
	/// throwing when the path is unset or the node has another type.
	/// </summary>
	[Export] public NodePath StatusLabelPath { get; set; }
	[Export] public NodePath EntriesContainerPath { get; set; }
	[Export] public NodePath AccountLabelPath { get; set; }
	[Export] public NodePath NameInputPath { get; set; }
	[Export] public NodePath PasswordInputPath { get; set; }
	[Export] public NodePath PrimaryButtonPath { get; set; }
	[Export] public NodePath SecondaryButtonPath { get; set; }

	/// <summary>
	/// When false, the first fetch waits for the countdown in _Process or for a visibility change.
	/// </summary>
	[Export] public bool AutoRefreshOnReady { get; set; } = true;
	/// <summary>
	/// Shared by every entry label; when null, UpdateEntries loads a settings resource from a fixed
	/// path instead.
	/// </summary>
	[Export] public LabelSettings EntryLabelSettings { get; set; }

	private Label _statusLabel;
	private VBoxContainer _entriesContainer;
	private Label _accountLabel;
	private LineEdit _nameInput;
	private LineEdit _passwordInput;
	private Button _primaryButton;
	private Button _secondaryButton;

	/// <summary>
	/// One record per displayed entry, cleared and refilled together with the container's children.
	/// </summary>
	private readonly List<EntryRow> _rows = new();
	/// <summary>
	/// True while a network call runs; it blocks timed and visibility-driven refreshes and disables
	/// both buttons.
	/// </summary>
	private bool _busy = false;
	/// <summary>
	/// Seconds until the next automatic refresh; counts down only while visible and is reset to 60
	/// after a fetch succeeds or an account is deleted.
	/// </summary>
	private double _refreshTimer = 60.0f;

	/// <summary>
	/// Read fresh on every access, so the network methods copy it into a local and treat null as
	/// the leaderboard being unavailable.
	/// </summary>
	private OnlineLeaderboard Logic => OnlineLeaderboard.Instance;

	private sealed class EntryRow {
		public Label Name;
		public Label Score;
	}

	public override void _Ready() {
		_statusLabel = GetNodeOrNull<Label>(StatusLabelPath);
		_entriesContainer = GetNodeOrNull<VBoxContainer>(EntriesContainerPath);
		_accountLabel = GetNodeOrNull<Label>(AccountLabelPath);
		_nameInput = GetNodeOrNull<LineEdit>(NameInputPath);
		_passwordInput = GetNodeOrNull<LineEdit>(PasswordInputPath);
		_primaryButton = GetNodeOrNull<Button>(PrimaryButtonPath);
		_secondaryButton = GetNodeOrNull<Button>(SecondaryButtonPath);

		if (_primaryButton != null) _primaryButton.Pressed += OnPrimaryButtonPressed;
		if (_secondaryButton != null) _secondaryButton.Pressed += OnSecondaryButtonPressed;

		BuildRows();
		UpdateAuthUi();
		// The task is not awaited; RefreshAsync catches its own errors and reports them in the
		// status label.
		if (AutoRefreshOnReady) RefreshAsync();
		VisibilityChanged += OnVisibilityChanged;
	}

	public override void _Process(double delta) {
		if (!Visible) return;
		_refreshTimer -= delta;
		// While _busy the refresh is skipped, but the timer stays at or below zero, so a refresh
		// starts on the first visible frame after the busy call ends.
		if (_refreshTimer <= 0f && !_busy) {
			_refreshTimer = 60.0f;
			RefreshAsync();
		}
	}

	/// <summary>
	/// Removes rows already placed in the container by the scene; QueueFree deletes them at the end
	/// of the frame, not at once.
	/// </summary>
	private void BuildRows() {
		_rows.Clear();
		if (_entriesContainer == null) return;
		foreach (Node child in _entriesContainer.GetChildren(false)) child.QueueFree();
	}

	private void SetStatus(string text) {
		if (_statusLabel != null) _statusLabel.Text = text ?? "";
	}

	private void SetBusy(bool busy) {
		_busy = busy;
		UpdateAuthUi();
	}

	private void UpdateAuthUi() {
		var logic = Logic;
		bool loggedIn = logic != null && logic.IsLoggedIn;
		bool enabled = logic != null && logic.Enabled;
		// Both buttons share this rule: any action needs the logic present, enabled and no call in
		// flight.
		bool canAct = !_busy && enabled && logic != null;

		if (_primaryButton != null) {
			_primaryButton.Text = loggedIn ? "Logout" : "Register";
			_primaryButton.Disabled = !canAct;
		}
		if (_secondaryButton != null) {
			_secondaryButton.Text = loggedIn ? "Delete" : "Login";
			_secondaryButton.Disabled = !canAct;
		}
		if (_nameInput != null) {
			if (loggedIn) _nameInput.Text = logic.CurrentUserName;
			// While logged in, the name field shows the account name and is locked.
			_nameInput.Editable = !loggedIn && !_busy && enabled;
		}
		if (_passwordInput != null) {
			if (loggedIn) _passwordInput.Text = "";
			// The password field stays editable when logged in because DeleteAccountAsync needs
			// the password typed again.
			_passwordInput.Editable = enabled && !_busy;
		}
		if (_accountLabel != null) {
			if (loggedIn) {
				string name = string.IsNullOrEmpty(logic.CurrentUserName) ? "unknown" : logic.CurrentUserName;
				_accountLabel.Text = $"Logged in as {name}";
			} else {
				_accountLabel.Text = enabled ? "Not logged in" : "Leaderboard disabled";
			}
		}
	}

	private void UpdateEntries(IReadOnlyList<OnlineLeaderboard.LeaderboardEntry> entries) {
		if (_entriesContainer == null) return;
		// Old rows are only queued for freeing, so until the frame ends both old and new rows are
		// children of the container.
		foreach (Node child in _entriesContainer.GetChildren(false)) child.QueueFree();
		_rows.Clear();
		if (entries == null || entries.Count == 0) return;

		LabelSettings settings = EntryLabelSettings ?? GD.Load<LabelSettings>("res://Data/UI/Text16.tres");
		for (int i = 0; i < entries.Count; i++) {
			// Ha nem létezik a Text16.tres, végül default megy (LabelSettings nélkül)
			var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
			var rank = new Label { Text = $"{i + 1}.", LabelSettings = settings, SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter };
			var name = new Label { Text = entries[i]?.Name ?? "-", LabelSettings = settings, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, ClipText = true };
			// Each row holds rank, name and score; the third entry with Score 7 reads "3.", its
			// name and "Wave 7", and a null entry shows "-" for name and score.
			var score = new Label { Text = entries[i] != null ? $"Wave {entries[i].Score}" : "-", LabelSettings = settings, SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd, HorizontalAlignment = HorizontalAlignment.Right };

			row.AddChild(rank); row.AddChild(name); row.AddChild(score);
			_entriesContainer.AddChild(row);
			_rows.Add(new EntryRow { Name = name, Score = score });
		}
	}

	// ── Gomb-handlerek ──────────────────────────────────────────────────────

	private async void OnPrimaryButtonPressed() {
		// Has to be async void to subscribe to Pressed; the awaited methods catch their own
		// exceptions.
		if (Logic == null) return;
		if (Logic.IsLoggedIn) {
			Logic.Logout();
			UpdateAuthUi();
			SetStatus("Logged out.");
		} else {
			await RegisterAsync();
		}
	}

	private async void OnSecondaryButtonPressed() {
		if (Logic == null) return;
		if (Logic.IsLoggedIn) {
			await DeleteAccountAsync();
		} else {
			await LoginAsync();
		}
	}

	// ── Hálózati műveletek ──────────────────────────────────────────────────

	private async Task RefreshAsync() {
		var logic = Logic;
		if (logic == null) { SetStatus("Logic missing."); return; }

		SetBusy(true);
		SetStatus("Loading Leaderboard...");
		try {
			List<OnlineLeaderboard.LeaderboardEntry> entries = await logic.FetchTopAsync();
			UpdateEntries(entries);

			if (entries.Count == 0) SetStatus("No entries.");
			else SetStatus($"Top {Math.Min(entries.Count, 10)} loaded.");
			_refreshTimer = 60f;
		} catch (Exception) {
			// Any fetch error clears the list and shows a fixed "Offline" text instead of the
			// exception.
			UpdateEntries(null);
			SetStatus("Offline");
		} finally {
			SetBusy(false);
		}
	}

	private async Task RegisterAsync() {
        var logic = Logic;
        if (logic == null) { SetStatus("Logic missing."); return; }

		(string name, string password) = ReadCredentials();
		// The name is already trimmed, so a name made only of spaces counts as empty.
		if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password)) {
			SetStatus("Name and Password required."); return;
		}

		SetBusy(true);
		SetStatus("Registering...");
		try {
			var res = await logic.RegisterAsync(name, password);
			
			// A reply without a token counts as a failure, and the typed inputs are left in place.
			if (res == null || string.IsNullOrEmpty(res.Token)) {
				SetStatus("Empty response from server.");
				return;
			}
			
			_passwordInput.Text = "";
			UpdateAuthUi();
			// RefreshAsync sets its own status, so the result is shown after it.
			await RefreshAsync();
            SetStatus("Registered and logged in.");
		} catch (Exception ex) {
			// Unlike login, a failed registration shows the exception message to the player.
			SetStatus("Registration failed: " + ex.Message);
		} finally { 
			SetBusy(false); 
		}
    }

	private async Task LoginAsync() {
        var logic = Logic;
        if (logic == null) { SetStatus("Logic missing."); return; }

		(string name, string password) = ReadCredentials();
		if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password)) {
			SetStatus("Name and Password required."); return;
		}

		SetBusy(true);
		SetStatus("Logging in...");
		try {
			var res = await logic.LoginAsync(name, password);
			
			if (res == null || string.IsNullOrEmpty(res.Token)) {
				SetStatus("Empty response from server.");
				return;
			}
				
			_passwordInput.Text = "";
			UpdateAuthUi();
			await RefreshAsync();
			SetStatus("Logged in.");
		} catch (Exception) {
			SetStatus("Login failed.");
		} finally {
			SetBusy(false); 
		}
    }

	private async Task DeleteAccountAsync() {
        var logic = Logic;
        if (logic == null) { SetStatus("Logic missing."); return; }
        if (!logic.IsLoggedIn) { SetStatus("Login to delete account."); return; }

		string name = logic.CurrentUserName;
		// When the logic has no stored user name, the typed name is used, normalised the same way
		// as in ReadCredentials.
		if (string.IsNullOrEmpty(name)) name = (_nameInput?.Text ?? "").Trim().ToLowerInvariant();
		string password = _passwordInput?.Text ?? "";

		if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password)) {
			SetStatus("Name and Password required to delete account."); return;
		}

		SetBusy(true);
		SetStatus("Deleting Account...");
		try {
			await logic.DeleteAccountAsync(name, password);
			_nameInput.Text = "";
			_passwordInput.Text = "";
			SetStatus("Account deleted.");
			UpdateAuthUi();
			// The list is cleared without a new fetch; the next one comes from the timer, reset
			// below to a full 60 seconds, or from a visibility change.
			UpdateEntries(null);
			_refreshTimer = 60f;
		} catch (Exception) {
			SetStatus("Delete failed.");
		} finally { 
			SetBusy(false); 
		}
    }

	// ── Segédek ─────────────────────────────────────────────────────────────

	private (string name, string password) ReadCredentials() {
		// Names are trimmed and lowercased, so "  Alice " becomes "alice"; the password is passed
		// exactly as typed.
		string name = (_nameInput?.Text ?? "").Trim().ToLowerInvariant();
		string password = _passwordInput?.Text ?? "";
		return (name, password);
	}

	private void OnVisibilityChanged() {
		// Becoming visible forces an immediate refresh; hiding does nothing, and a call already in
		// flight is not started twice.
		if (Visible && !_busy) {
			_refreshTimer = 0;
			RefreshAsync(); 
		}
	}
}
