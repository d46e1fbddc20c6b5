/*
 * Runs a wave-based spawn loop: `_Process` either advances the current wave or counts down the
 * rest between waves. Each wave starts by turning the wave number and a performance multiplier
 * into a difficulty budget, then spending it on weighted random enemy picks with a capped share
 * for Tank-tagged types. Enemies spawn from that list at a fixed interval. The wave ends once the
 * list is exhausted and the alive counter, fed by `OnEnemyDied`, reaches zero. Ending a wave
 * freezes its stats into pending fields, which `FlushPendingWaveEndAsync` reports to the
 * leaderboard when rest expires and before the next wave starts. A second instance frees itself in
 * `_Ready`, and the static Instance points at the surviving one.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public partial class WaveManager : Node
{
	/// <summary>
	/// Resolved in `_Ready`; if it is empty, `_spawnManager` stays null and `_Process` returns
	/// immediately, so no wave ever advances.
	/// </summary>
	[Export] public NodePath SpawnManagerPath { get; set; } = "";

	/// <summary>
	/// Only entries with a non-null `EnemyScene` and `MinWave` at or below `CurrentWave` take part
	/// in a wave's composition.
	/// </summary>
	[Export] public EnemyTypeConfig[] EnemyTypes { get; set; } = Array.Empty<EnemyTypeConfig>();

	/// <summary>
	/// The budget is `BaseDifficulty + DifficultyPerWave * (wave - 1)`, then multiplied by
	/// `_difficultyMultiplier`; with the defaults, wave 3 gets 5 + 3 * 2 = 11 before the
	/// multiplier.
	/// </summary>
	[Export] public float BaseDifficulty        { get; set; } = 5f;
	[Export] public float DifficultyPerWave     { get; set; } = 3f;
	/// <summary>
	/// Scales how far a faster-than-target wave raises the difficulty multiplier; zero or less
	/// turns that adjustment off entirely.
	/// </summary>
	[Export] public float PerformanceInfluence { get; set; } = 0.5f;
	/// <summary>
	/// At most one enemy spawns per frame, and the timer resets to zero rather than carrying over
	/// the excess.
	/// </summary>
	[Export] public float TimeBetweenSpawns    { get; set; } = 0.5f;
	[Export] public float RestDuration         { get; set; } = 10f;

	[Export] public bool  AutoStartFirstWave    { get; set; } = true;

	/// <summary>
	/// The target wave length in seconds is `TargetDurationBase + TargetDurationPerWave * (wave -
	/// 1)`, which is compared against the measured wave length.
	/// </summary>
	[Export] public float TargetDurationBase    { get; set; } = 15f;
	[Export] public float TargetDurationPerWave { get; set; } = 2f;
	[Export] public float MaxDifficultyMultiplier { get; set; } = 3f;
	/// <summary>
	/// Clamped to 0..1 before use; with 0.5 and a budget of 20, Tank-tagged picks may spend at most
	/// 10.
	/// </summary>
	[Export] public float MaxTankBudgetFraction { get; set; } = 0.5f;
	/// <summary>
	/// Every this many waves past a tank type's `MinWave` allows one more of it per wave; with 2,
	/// wave `MinWave + 4` allows 3.
	/// </summary>
	[Export] public int   TankWaveStepForExtraSlot { get; set; } = 2;

	[ExportCategory("Enemy Stat Scaling")]
	[Export] public float EnemyHealthGrowthPerWave { get; set; } = 0.08f;
	[Export] public float EnemyDamageGrowthPerWave { get; set; } = 0.06f;
	[Export] public float EnemySpeedGrowthPerWave { get; set; } = 0.02f;
	/// <summary>
	/// The share of the multiplier's excess over 1 that is applied to enemy stats.
	/// </summary>
	[Export] public float EnemyStatDifficultyInfluence { get; set; } = 0.5f;

	/// <summary>
	/// List order is spawn order; `_spawnIndex` walks it.
	/// </summary>
	private List<EnemyTypeConfig> _currentWaveList = new();
	public WaveState State { get; private set; } = WaveState.Rest;
	public int CurrentWave { get; private set; } = 0;

	private SpawnManager _spawnManager;

	private int _spawnIndex = 0;
	private int _enemiesAlive = 0;
	private float _spawnTimer = 0f;
	private float _restTimer  = 0f;
	/// <summary>
	/// Holds 10 seconds until the first wave is measured; it is floored at 1 second once measured.
	/// </summary>
	private float _lastWaveDuration = 10f;
	private float _waveElapsed = 0f;

	public int SpawnedThisWave      => _spawnIndex;
	public int TotalEnemiesThisWave => _currentWaveList?.Count ?? 0;

	/// <summary>
	/// Only raised, in `UpdateDifficultyMultiplier`, and kept within 1..`MaxDifficultyMultiplier`;
	/// `ResetForNewRun` sets it back to 1.
	/// </summary>
	private float _difficultyMultiplier = 1f;

	private int _currentWaveCurrencyCollected = 0;
	private int _currentWaveHealthCollected   = 0;
	/// <summary>
	/// Snapshots taken when a wave starts; they serve as the baselines for the gains reported at
	/// wave end.
	/// </summary>
	private int _currencyAtWaveStart = 0;
	private int _hpAtWaveStart = 0;
	public int CurrentWaveCurrencyCollected => _currentWaveCurrencyCollected;
	public int CurrentWaveHealthCollected   => _currentWaveHealthCollected;
	public int WaveElapsedMs => Mathf.RoundToInt(_waveElapsed * 1000f);

	/// <summary>
	/// Set when a wave ends, and cleared by the flush or by `ResetForNewRun`, so each wave end is
	/// sent at most once.
	/// </summary>
	private bool _waveEndPending = false;
	private int _pendingWave = 0;
	private int _pendingDurationMs = 0;
	private int _pendingSpawnedCount = 0;
	private int _pendingHpEndBase = 0;
	private int _pendingMaxHpEndBase = 0;
	private int _restSpentCurrency = 0;
	private int _lastCurrencyObserved = 0;
	/// <summary>
	/// The highest currency seen since rest began, raised by `OnCurrencyChanged`, so spending
	/// during rest does not lower the reported end currency.
	/// </summary>
	private int _maxCurrencyObserved = 0;
	private bool _currencyHooked = false;
	/// <summary>
	/// Blocks `UpdateRest` from starting a second transition while the asynchronous flush spans
	/// several frames.
	/// </summary>
	private bool _restTransitioning = false;

	public static WaveManager Instance { get; private set; }

	public override void _Ready()
	{
		// A second `WaveManager` removes itself and leaves the existing Instance untouched.
		if (Instance != null && Instance != this)
		{
			QueueFree();
			return;
		}
		Instance = this;

		if (!SpawnManagerPath.IsEmpty)
		{
			_spawnManager = GetNode<SpawnManager>(SpawnManagerPath);
		}
		else
		{
			GD.PrintErr("WaveManager: SpawnManagerPath ist nicht gesetzt");
		}

		// Deferred so the hook is attempted after the current frame's setup; `UpdateRest` and
		// `StartRestPhase` retry it anyway.
		CallDeferred(nameof(TryHookCurrencySignal));

		if (AutoStartFirstWave)
		{
			CallDeferred(nameof(StartNextWave));
		}
		else
		{
			State = WaveState.Rest;
			// Rest without a pending wave end, so the flush at rest expiry returns true at once
			// and wave 1 starts.
			_restTimer = RestDuration;
		}

		// Start gameplay music context
		AudioManager.Instance?.SetMusicContext(MusicContext.Gameplay);
	}

	public override void _Process(double delta)
	{
		if (_spawnManager == null)
			return;

		switch (State)
		{
			case WaveState.InWave:
				UpdateWave(delta);
				break;
			case WaveState.Rest:
				UpdateRest(delta);
				break;
		}
	}

	public override void _ExitTree()
	{
		if (Instance == this)
		{
			Instance = null;
		}

		UnhookCurrencySignal();
	}

	private void StartNextWave()
	{
		if (!IsInsideTree())
			return;

		var tree = GetTree();
		if (tree == null)
			return;

		// Incremented before the budget is computed, so wave 1 uses an index of 0.
		CurrentWave += 1;

		var player = tree.GetFirstNodeInGroup("Player") as PlayerController;
		_currencyAtWaveStart = Currency.Instance?.Current ?? 0;
		_hpAtWaveStart       = player?.CurrentHealth ?? 0;

		if (CurrentWave == 1)
		{
			RunDebugLogger.PrintRunStart(player, this);
		}

		GameManager.Instance?.NotifyWaveProgress(CurrentWave);

		// Uses the multiplier updated in the previous rest phase.
		float budget = CalculateDifficultyBudget();

		_currentWaveList = GenerateWaveComposition(budget);

		// Leaderboard failures are caught and logged so the counter resets and state switch below
		// still run.
		try
		{
			string[] bought = UpgradeManager.Instance?.ConsumeBoughtSinceLastWaveStart() ?? Array.Empty<string>();
			var enemyIds = _currentWaveList.Select(c => c.Id).ToArray();
			if (player != null)
			{
				var stats = new OnlineLeaderboard.PlayerStatsDto
				{
					Damage    = player.Damage,
					MaxHp     = player.MaxHealth,
					Hp        = player.CurrentHealth,
					MoveSpeed = player.MoveSpeed,
					Armor     = player.Armor,
					AtkSpeed  = player.AttackSpeedMultiplier,
					Knockback = player.KnockbackMultiplier,
				};
				GD.Print($"LB WaveStart w={CurrentWave} curr={Currency.Instance?.Current} upgrades=[{string.Join(",", bought)}] gmult={UpgradeManager.Instance?.GlobalCostMultiplier}");
				OnlineLeaderboard.Instance?.NotifyWaveStart(
					CurrentWave, budget, enemyIds, bought, Currency.Instance?.Current ?? 0, stats);
			}
		}
		catch (Exception e)
		{
			GD.PrintErr($"WaveManager: Leaderboard WaveStart Fehler: {e.Message}");
		}

		// Counters reset here, so the spawn loop and end check in `UpdateWave` start from zero.
		_spawnIndex = 0;
		_spawnTimer = 0f;
		_enemiesAlive = 0;
		State = WaveState.InWave;
		_waveElapsed = 0f;

		GD.Print($"Wave {CurrentWave} startet. Budget = {budget:0.0}, Gegner = {_currentWaveList.Count}");

		_currentWaveCurrencyCollected = 0;
		_currentWaveHealthCollected   = 0;

		var waveHud = WaveHudController.Instance;
		if (waveHud != null && GodotObject.IsInstanceValid(waveHud))
		{
			waveHud.ShowWaveIntro(CurrentWave, _currentWaveList.Count);
		}
	}

	private void StartRestPhase()
	{
		// Retries the currency hook before the rest snapshot so `OnCurrencyChanged` can track
		// rest-phase spending.
		TryHookCurrencySignal();
		State = WaveState.Rest;

		_pendingWave           = CurrentWave;
		// Duration, enemy count and HP are frozen now; they are sent later, when rest expires.
		_pendingDurationMs     = Mathf.RoundToInt(_waveElapsed * 1000f);
		_pendingSpawnedCount   = TotalEnemiesThisWave;

		var player = GetTree()?.GetFirstNodeInGroup("Player") as PlayerController;
		_pendingHpEndBase      = player?.CurrentHealth ?? _hpAtWaveStart;
		// Without a player, max HP falls back to the HP value with a floor of 1.
		_pendingMaxHpEndBase   = player?.MaxHealth ?? Math.Max(_pendingHpEndBase, 1);

		_restSpentCurrency = 0;

		// The maximum starts at the current value, so only rises during rest push the reported end
		// currency above it.
		_lastCurrencyObserved = Currency.Instance?.Current ?? _currencyAtWaveStart;
		_maxCurrencyObserved  = _lastCurrencyObserved;
		_waveEndPending       = true;
		_restTransitioning    = false;

		_restTimer = RestDuration;
		// `UpdateDifficultyMultiplier` reads this value and `CurrentWave`, so it must run after
		// this assignment and before the next wave increments the counter.
		_lastWaveDuration = Mathf.Max(1f, _waveElapsed);
		UpdateDifficultyMultiplier();

		UpgradeUIController.Instance?.ShowUpgradeChoices(0f);

		GD.Print($"LB RestStart w={CurrentWave} cNow={Currency.Instance?.Current}");

		var waveHud = WaveHudController.Instance;
		if (waveHud != null && GodotObject.IsInstanceValid(waveHud))
		{
			waveHud.ShowWaveCleared(CurrentWave, _currentWaveCurrencyCollected, _currentWaveHealthCollected);
		}

		GD.Print($"Rest nach Wave {CurrentWave} für {RestDuration} Sekunden. Dauer der Wave: {_lastWaveDuration:0.0}s");
	}

	private void UpdateWave(double delta)
	{
		_waveElapsed += (float)delta;

		// Spawning continues only while list entries remain; the timer accumulates only during
		// that time.
		if (_spawnIndex < _currentWaveList.Count)
		{
			_spawnTimer += (float)delta;
			if (_spawnTimer >= TimeBetweenSpawns)
			{
				_spawnTimer = 0f;

				var cfg = _currentWaveList[_spawnIndex];
				_spawnIndex++;

				// A null entry still consumes its slot and timer tick but spawns nothing.
				if (cfg != null)
				{
					SpawnEnemy(cfg);
				}
			}
		}

		// An empty wave list ends the wave on its first frame. `_enemiesAlive` counts `SpawnEnemy`
		// calls minus `OnEnemyDied` calls.
		if (_spawnIndex >= _currentWaveList.Count && _enemiesAlive <= 0)
		{
			StartRestPhase();
		}
	}

	private void UpdateRest(double delta)
	{
		TryHookCurrencySignal();

		_restTimer -= (float)delta;
		if (_restTimer > 0f)
			return;

		// The timer keeps falling below zero while transitioning; this flag alone prevents
		// repeated transitions.
		if (_restTransitioning)
			return;

		_restTransitioning = true;

		var uiRest = UpgradeUIController.Instance;
		if (uiRest != null && GodotObject.IsInstanceValid(uiRest))
		{
			uiRest.HideUpgrades();
		}

		// Not awaited; the next wave starts from the async method once the flush finishes.
		TransitionRestToNextWaveAsync();
	}

	private async void TransitionRestToNextWaveAsync()
	{
		try
		{
			await FlushPendingWaveEndAsync();
		}
		catch (Exception e)
		{
			GD.PrintErr($"WaveManager: FlushPendingWaveEndAsync Fehler: {e.Message}");
		}
		finally
		{
			// The flag is cleared even when the flush throws, and `StartNextWave` still runs
			// afterwards if the node is in the tree.
			_restTransitioning = false;
		}

		if (!IsInsideTree())
			return;

		StartNextWave();
	}

	public async Task<bool> FlushPendingWaveEndAsync()
	{
		if (!_waveEndPending)
			return true;

		var lb = OnlineLeaderboard.Instance;
		// When the leaderboard is missing, disabled or logged out, the pending data is discarded
		// and false is returned; the next wave still starts.
		if (lb == null || !GodotObject.IsInstanceValid(lb) || !lb.Enabled || !lb.IsLoggedIn)
		{
			_waveEndPending = false;
			return false;
		}

		// For example, start 100 and collected 40 give a base of 140; if 160 was seen during rest,
		// the end is 160 and the gain is 60. The next line keeps the base from falling below the
		// start value.
		int baseCurrency = _currencyAtWaveStart + _currentWaveCurrencyCollected;
		if (baseCurrency < _currencyAtWaveStart) baseCurrency = _currencyAtWaveStart;
		int currencyEndForWave = Math.Max(baseCurrency, _maxCurrencyObserved);
		int currencyGained = Math.Max(0, currencyEndForWave - _currencyAtWaveStart);

		var player = GetTree()?.GetFirstNodeInGroup("Player") as PlayerController;
		int hpNow = player?.CurrentHealth ?? _pendingHpEndBase;
		int maxHpNow = player?.MaxHealth ?? _pendingMaxHpEndBase;

		// Max-HP gained during rest is subtracted from current HP. For example, a pending max of
		// 100, now 120, with current 110 gives 90, clamped to 0..100. With a start HP of 80 that
		// reports a gain of 10.
		int deltaMaxHp = Math.Max(0, maxHpNow - _pendingMaxHpEndBase);
		int hpEndForWave = hpNow - deltaMaxHp;
		hpEndForWave = Mathf.Clamp(hpEndForWave, 0, _pendingMaxHpEndBase);

		int healthGained = hpEndForWave - _hpAtWaveStart;
		if (healthGained < 0) healthGained = 0;

		GD.Print($"LB WaveEnd SEND w={_pendingWave} durMs={_pendingDurationMs} cEnd={currencyEndForWave} gained={currencyGained} hpEnd={hpEndForWave} hpGained={healthGained}");

		bool ok = await lb.SendWaveEndAsync(
			_pendingWave,
			_pendingDurationMs,
			_pendingSpawnedCount,
			currencyGained,
			healthGained,
			currencyEndForWave,
			hpEndForWave
		);

		// Cleared whether or not the send succeeded, so a failed wave end is not retried.
		_waveEndPending = false;

		if (!ok)
		{
			GD.PrintErr("WaveManager: WaveEnd konnte nicht validiert/gesendet werden, Run wird serverseitig verworfen.");
		}

		return ok;
	}

	private void TryHookCurrencySignal()
	{
		// Hooks at most once; `UnhookCurrencySignal` clears the flag.
		if (_currencyHooked)
			return;

		var currency = Currency.Instance;
		if (currency == null || !GodotObject.IsInstanceValid(currency))
			return;

		currency.CurrencyChanged += OnCurrencyChanged;
		_currencyHooked = true;
		_lastCurrencyObserved = currency.Current;
	}

	private void UnhookCurrencySignal()
	{
		if (!_currencyHooked)
			return;

		var currency = Currency.Instance;
		if (currency != null && GodotObject.IsInstanceValid(currency))
		{
			currency.CurrencyChanged -= OnCurrencyChanged;
		}

		_currencyHooked = false;
	}

	private void OnCurrencyChanged(int newValue)
	{
		_lastCurrencyObserved = newValue;
		if (newValue > _maxCurrencyObserved)
			_maxCurrencyObserved = newValue;
	}

	/// <summary>
	/// Floored at zero so extra calls cannot push the counter negative and delay the wave's end.
	/// </summary>
	public void OnEnemyDied(EnemyController enemy)
	{
		_enemiesAlive = Mathf.Max(0, _enemiesAlive - 1);
	}

	private void SpawnEnemy(EnemyTypeConfig cfg)
	{
		if (_spawnManager == null || cfg == null)
			return;

		GetEnemyStatScale(cfg, out float healthScale, out float damageScale, out float speedScale);
		_spawnManager.SpawnEnemy(cfg.EnemyScene, cfg, healthScale, damageScale, speedScale);
		_enemiesAlive++;
	}

	private float CalculateDifficultyBudget()
	{
		// Wave 0 (before any start) is treated like wave 1.
		int idx = Mathf.Max(0, CurrentWave - 1);
		float baseBudget = BaseDifficulty + DifficultyPerWave * idx;
		return baseBudget * _difficultyMultiplier;
	}

	private void UpdateDifficultyMultiplier()
	{
		if (PerformanceInfluence <= 0f)
			return;

		// For example, wave 3 targets 15 + 2 * 2 = 19 s. A 9.5 s wave gives a ratio of 2; at
		// influence 0.5 the multiplier goes 1 → 1.5. A wave at or over target gives an adjustment
		// of 0 or less and no change, so the multiplier never falls here.
		float targetDuration = TargetDurationBase + TargetDurationPerWave * Mathf.Max(0, CurrentWave - 1);
		float actualDuration = Mathf.Max(1f, _lastWaveDuration);

		float ratio = targetDuration / actualDuration;
		ratio = Mathf.Clamp(ratio, 0.25f, 4.0f);

		float adjust = (ratio - 1f) * PerformanceInfluence;

		if (adjust <= 0f)
		{
			GD.Print($"WaveManager: DifficultyMult unverändert = {_difficultyMultiplier:0.00} (ratio={ratio:0.00})");
			return;
		}

		_difficultyMultiplier += adjust;
		_difficultyMultiplier = Mathf.Clamp(_difficultyMultiplier, 1f, MaxDifficultyMultiplier);

		GD.Print($"WaveManager: DifficultyMult jetzt = {_difficultyMultiplier:0.00} (ratio={ratio:0.00})");
	}

	private List<EnemyTypeConfig> GenerateWaveComposition(float budget)
	{
		var result = new List<EnemyTypeConfig>();

		var available = EnemyTypes
			.Where(t => t != null && t.EnemyScene != null && t.MinWave <= CurrentWave)
			.ToList();

		if (available.Count == 0)
		{
			GD.PrintErr("WaveManager: keine EnemyTypes für diese Wave konfiguriert");
			return result;
		}

		// Picking continues while the remainder covers the cheapest type; a non-positive cheapest
		// cost is replaced by 0.5 so the loop can end.
		float minCost = available.Min(c => c.DifficultyCost);
		if (minCost <= 0)
			minCost = 0.5f;

		float remaining = budget;

		var tankConfigs = available
			.Where(c => c.Tags != null && c.Tags.Contains("Tank"))
			.ToList();

		var generalPool = available
			.Where(c => c.Tags == null || !c.Tags.Contains("Tank"))
			.ToList();

		float tankBudgetCap = budget * Mathf.Clamp(MaxTankBudgetFraction, 0f, 1f);
		float tankBudgetUsed = 0f;
		var tankCountPerConfig = new Dictionary<string, int>();

		// Caps the loop at 500 picks whatever the budget.
		int safety = 500;
		int iter = 0;

		while (remaining >= minCost && iter++ < safety)
		{
			// A tank-first attempt needs both tank and non-tank types available and tank budget
			// left; it then happens with 25% probability.
			bool canAddTankThisStep = tankConfigs.Count > 0
				&& generalPool.Count > 0
				&& tankBudgetUsed < tankBudgetCap;

			EnemyTypeConfig chosen = null;

			if (canAddTankThisStep && GD.Randf() < 0.25f)
			{
				var tankPool = new List<(EnemyTypeConfig cfg, float weight)>();

				foreach (var cfg in tankConfigs)
				{
					if (cfg.DifficultyCost <= 0) continue;

					// Counts are keyed by `Id`, then `Name`, then a fixed fallback; configs
					// resolving to the same key share one count.
					string key = cfg.Id ?? cfg.Name ?? "tank";
					tankCountPerConfig.TryGetValue(key, out int countUsed);
					// Integer division: with `MinWave` 3, wave 8 and step 2, (8 - 3) / 2 = 2,
					// allowing 3 of that tank.
					int allowedMax = 1 + Mathf.Max(0, (CurrentWave - cfg.MinWave) / Mathf.Max(1, TankWaveStepForExtraSlot));

					if (countUsed >= allowedMax)
						continue;

					float w = GetBaseEnemyWeight(cfg) * 0.5f;
					tankPool.Add((cfg, w));
				}

				chosen = WeightedPick(tankPool);

				// A tank that does not fit the remaining or tank budget is dropped, and this same
				// iteration falls through to the general pick.
				if (chosen != null && chosen.DifficultyCost <= remaining
					&& tankBudgetUsed + chosen.DifficultyCost <= tankBudgetCap)
				{
					result.Add(chosen);
					remaining -= chosen.DifficultyCost;
					tankBudgetUsed += chosen.DifficultyCost;
					string key = chosen.Id ?? chosen.Name ?? "tank";
					if (!tankCountPerConfig.ContainsKey(key)) tankCountPerConfig[key] = 0;
					tankCountPerConfig[key]++;
					continue;
				}

				chosen = null;
			}

			// The general pool also includes tanks at full weight, under the same budget and
			// per-type caps.
			var allowedPool = new List<(EnemyTypeConfig cfg, float weight)>();

			foreach (var cfg in available)
			{
				if (cfg.DifficultyCost <= 0) continue;
				// Only affordable types are offered, so `remaining` never goes negative.
				if (cfg.DifficultyCost > remaining) continue; 

				bool isTank = cfg.Tags != null && cfg.Tags.Contains("Tank");
				if (isTank)
				{
					if (tankBudgetUsed + cfg.DifficultyCost > tankBudgetCap)
						continue;

					string key = cfg.Id ?? cfg.Name ?? "tank";
					tankCountPerConfig.TryGetValue(key, out int countUsed);
					int allowedMax = 1 + Mathf.Max(0, (CurrentWave - cfg.MinWave) / Mathf.Max(1, TankWaveStepForExtraSlot));
					if (countUsed >= allowedMax)
						continue;
				}

				float w = GetBaseEnemyWeight(cfg);
				allowedPool.Add((cfg, w));
			}

			chosen = WeightedPick(allowedPool);

			// Stops when nothing is affordable, even if `remaining` is still at least `minCost`.
			if (chosen == null)
			{
				break;
			}

			result.Add(chosen);
			remaining -= chosen.DifficultyCost;
			if (chosen.Tags != null && chosen.Tags.Contains("Tank"))
			{
				tankBudgetUsed += chosen.DifficultyCost;
				string key = chosen.Id ?? chosen.Name ?? "tank";
				if (!tankCountPerConfig.ContainsKey(key)) tankCountPerConfig[key] = 0;
				tankCountPerConfig[key]++;
			}
		}

		// Grouped by `Id`, for the log only; the list returned is ungrouped and in pick order.
		var waveCounts = result
			.GroupBy(e => e.Id)
			.Select(g => new { Id = g.Key, Count = g.Count() })
			.ToList();

		GD.Print("=====================================");
		GD.Print($"Wave {CurrentWave} Komposition:");
		foreach (var entry in waveCounts)
		{
			GD.Print($"  {entry.Id}: {entry.Count}");
		}
		GD.Print($"Wave {CurrentWave} startet. Budget = {budget:0.0}, Gegner = {result.Count}");

		return result;
	}

	/// <summary>
	/// Negative weights count as zero; if all are zero, the pick is uniform. Otherwise it is a
	/// cumulative scan: with weights 1 and 0.5 (total 1.5), r = 1.2 selects the second entry.
	/// </summary>
	private EnemyTypeConfig WeightedPick(List<(EnemyTypeConfig cfg, float weight)> pool)
	{
		if (pool == null || pool.Count == 0)
			return null;

		float total = 0f;
		foreach (var (_, weight) in pool)
			total += Mathf.Max(0f, weight);

		if (total <= 0f)
			return pool[(int)(GD.Randi() % (uint)pool.Count)].cfg;

		float r = GD.Randf() * total;
		float accum = 0f;

		foreach (var (cfg, weight) in pool)
		{
			accum += Mathf.Max(0f, weight);
			if (r <= accum)
				return cfg;
		}

		// Reached only if float rounding leaves r above the final sum.
		return pool[^1].cfg;
	}

	private float GetBaseEnemyWeight(EnemyTypeConfig cfg)
	{
		float w = 1f;

		// The weight is 1/√cost with cost floored at 0.25: cost 4 → 0.5, cost 1 → 1, cost 0.1 → 2,
		// so cheaper enemies are picked more often.
		float diffFactor = 1f / Mathf.Sqrt(Mathf.Max(0.25f, cfg.DifficultyCost));
		w *= diffFactor;

		return Mathf.Max(0.01f, w);
	}

	/// <summary>
	/// Non-positive amounts are ignored. The totals reset at each wave start, are shown when the
	/// wave is cleared, and feed the currency base in the flush.
	/// </summary>
	public void OnPickupCollected(int currency, int health)
	{
		if (currency > 0)
			_currentWaveCurrencyCollected += currency;

		if (health > 0)
			_currentWaveHealthCollected += health;
	}

	/// <summary>
	/// Returns to wave 0 in rest with a pending-free state, so the next start is wave 1 and logs a
	/// run start. The currency subscription is kept.
	/// </summary>
	public void ResetForNewRun()
	{
		CurrentWave = 0;
		State = WaveState.Rest;
		_currentWaveList.Clear();

		_spawnIndex = 0;
		_enemiesAlive = 0;
		_spawnTimer = 0f;
		_restTimer = 0f;
		_lastWaveDuration = 10f;
		_waveElapsed = 0f;

		_difficultyMultiplier = 1f;

		_currentWaveCurrencyCollected = 0;
		_currentWaveHealthCollected = 0;

		var uiReset = UpgradeUIController.Instance;
		if (uiReset != null && GodotObject.IsInstanceValid(uiReset))
		{
			uiReset.HideUpgrades();
		}

		// Uses `GetNodeOrNull`, so an unresolved path leaves `_spawnManager` null instead of
		// throwing.
		if (_spawnManager == null && !SpawnManagerPath.IsEmpty)
		{
			_spawnManager = GetNodeOrNull<SpawnManager>(SpawnManagerPath);
		}

		_waveEndPending = false;
		_pendingWave           = 0;
		_pendingDurationMs     = 0;
		_pendingSpawnedCount   = 0;
		_pendingHpEndBase      = 0;
		_pendingMaxHpEndBase   = 0;

		_restSpentCurrency = 0;
		_lastCurrencyObserved = Currency.Instance?.Current ?? 0;
		_maxCurrencyObserved  = _lastCurrencyObserved;
		_restTransitioning    = false;

		// Overrides the zero set above, so the first wave of the new run waits a full rest.
		_restTimer = RestDuration;
	}

	private void GetEnemyStatScale(EnemyTypeConfig cfg, out float healthScale, out float damageScale, out float speedScale)
	{
		// Growth counts waves since the type unlocked. For example, wave 7 with `MinWave` 3 gives
		// 4, so health is 1 + 4 * 0.08 = 1.32. A multiplier of 1.5 at influence 0.5 gives a factor
		// of 1.25, making health 1.65. Each scale has a floor of 0.5.
		int effectiveWave = Mathf.Max(0, CurrentWave - cfg.MinWave);

		float rawHealth = 1f + effectiveWave * EnemyHealthGrowthPerWave;
		float rawDamage = 1f + effectiveWave * EnemyDamageGrowthPerWave;
		float rawSpeed  = 1f + effectiveWave * EnemySpeedGrowthPerWave;

		float difficultyFactor = 1f + (_difficultyMultiplier - 1f) * EnemyStatDifficultyInfluence;

		healthScale = Mathf.Max(0.5f, rawHealth * difficultyFactor);
		damageScale = Mathf.Max(0.5f, rawDamage * difficultyFactor);
		speedScale  = Mathf.Max(0.5f, rawSpeed * difficultyFactor);
	}
}
