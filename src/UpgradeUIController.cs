/*
 * Offers random upgrades on a row of buttons and lets the player buy them with pumpkins, by mouse
 * or by gamepad. ShowUpgradeChoices fills one slot per configured button from
 * UpgradeManager.AllUpgrades. UpdateButtons then shows each slot's level, cost and affordability,
 * and it reruns every frame while the control is visible. A press goes to OnButtonPressed, which
 * buys through UpgradeManager and rerolls only that slot. The first controller to become ready
 * becomes Instance, and any later one frees itself.
 */
using Godot;
using System;

public partial class UpgradeUIController : Control
{
    /// <summary>
    /// _ExitTree clears this only while it still points at this node, so a freed duplicate cannot
    /// wipe the live instance.
    /// </summary>
    public static UpgradeUIController Instance { get; private set; }
	
	[Export]
	public NodePath[] OptionButtonPaths { get; set; } = Array.Empty<NodePath>();
	[Export]
	public NodePath InfoLabelPath { get; set; } = "";
	
	/// <summary>
	/// Indexed the same as OptionButtonPaths and _currentChoices; empty or unresolved paths leave
	/// null entries that every loop skips.
	/// </summary>
	private Button[] _buttons;
	private Label _infoLabel;
	// A purchase message shown instead of the prompt until the next purchase or new choices.
	private string _message;
	private Upgrade[] _currentChoices = Array.Empty<Upgrade>();
	private RandomNumberGenerator _rng;
	
	/// <summary>
	/// Index of the gamepad-focused button, shared by MoveSelection and the confirm action.
	/// </summary>
	private int _currentIndex = 0;

	public override void _Ready()
	{
		if (Instance != null && Instance != this)
		{
			QueueFree();
			return;
		}
		
		Instance = this;
		
		_rng = new RandomNumberGenerator();
		_rng.Randomize();
		
		_buttons = new Button[OptionButtonPaths.Length];
		
		for (int i = 0; i < OptionButtonPaths.Length; i++)
		{
			if (OptionButtonPaths[i].IsEmpty)
				continue;

			var btn = GetNodeOrNull<Button>(OptionButtonPaths[i]);
			_buttons[i] = btn;

			// Copy the index so each handler captures its own value rather than the shared loop
			// variable.
			int idx = i;
			if (btn != null)
				btn.Pressed += () => OnButtonPressed(idx);
		}

		if (!InfoLabelPath.IsEmpty)
			_infoLabel = GetNodeOrNull<Label>(InfoLabelPath);
		
		
		// Keeps _Process and input running while the scene tree is paused.
		ProcessMode = ProcessModeEnum.Always;
		
		Hide();
	}
	
	public override void _Process(double delta)
	{
		if (!Visible)
			return;
		
		// Refreshing every frame lets enabled states follow currency changes made elsewhere.
		UpdateButtons();
	}

	public override void _ExitTree()
	{
		if (Instance == this)
			Instance = null;
	}

	public void ShowUpgradeChoices(float visibleSeconds = 0f)
	{
		var mgr = UpgradeManager.Instance;
		var cur = Currency.Instance;

		if (mgr == null || cur == null || _buttons == null || _buttons.Length == 0)
		{
			Hide();
			return;
		}
		
		if (mgr.AllUpgrades == null || mgr.AllUpgrades.Length == 0)
		{
			Hide();
			return;
		}

		if (_currentChoices == null || _currentChoices.Length != _buttons.Length)
		{
			_currentChoices = new Upgrade[_buttons.Length];
		}

		// Each slot is drawn independently, so two slots can show the same upgrade.
		for (int i = 0; i < _buttons.Length; i++)
		{
			RollUpgradeForSlot(i);
		}
		
		_message = null;
		UpdateButtons();
		
		Show();
		FocusFirstSelectableButton();
	}

	private void FocusFirstSelectableButton()
	{
		if (_buttons == null || _buttons.Length == 0)
			return;
		
		for (int i = 0; i < _buttons.Length; i++)
		{
			var btn = _buttons[i];
			if (btn != null && btn.Visible && !btn.Disabled)
			{
				_currentIndex = i;
				btn.GrabFocus();
				break;
			}
		}
	}
	
	private void MoveSelection(int dir)
	{
		if (_buttons == null || _buttons.Length == 0)
			return;

		int count = _buttons.Length;
		int start = _currentIndex;
		
		for (int step = 0; step < count; step++)
		{
			// Adding count keeps the left side non-negative when moving left, e.g. count 3, index
			// 0, dir -1 gives (0 - 1 + 3) % 3 = 2.
			_currentIndex = (_currentIndex + dir + count) % count;

			var btn = _buttons[_currentIndex];
			if (btn != null && btn.Visible && !btn.Disabled)
			{
				btn.GrabFocus();
				return;
			}
		}

		// Restore the previous index if no button is selectable.
		_currentIndex = start; // none selectable
	}

	private void RollUpgradeForSlot(int index)
	{
		var mgr = UpgradeManager.Instance;
		if (mgr == null || mgr.AllUpgrades == null || mgr.AllUpgrades.Length == 0)
		{
			_currentChoices[index] = null;
			return;
		}

		// RandiRange includes both ends, hence Length - 1.
		int r = _rng.RandiRange(0, mgr.AllUpgrades.Length - 1);
		Upgrade u = mgr.AllUpgrades[r];

		_currentChoices[index] = u;
	}

	private void UpdateButtons()
	{
		var mgr = UpgradeManager.Instance;
		var cur = Currency.Instance;

		if (mgr == null || cur == null)
		{
			Hide();
			return;
		}

		int pumpkins = cur.Current;
		
		if (_infoLabel != null)
			_infoLabel.Text = _message ?? $"Select a upgrade (Pumpkins: {pumpkins})";
		
		for (int i = 0; i < _buttons.Length; i++)
		{
			var btn = _buttons[i];
			if (btn == null)
				continue;
			
			if (_currentChoices == null || i >= _currentChoices.Length || _currentChoices[i] == null)
			{
				btn.Visible = false;
				btn.Disabled = true;
				continue;
			}
			
			Upgrade up = _currentChoices[i];

			int level = mgr.GetLevel(up);
			int cost = mgr.GetCost(up);

			btn.Visible = true;
			// Only a strictly higher cost disables the button, so cost 10 with 10 pumpkins stays
			// enabled.
			btn.Disabled = (cost > pumpkins);
			// Shows the level that buying would reach, one above the current level.
			btn.Text = $"{up.DisplayName} (Lvl {level + 1})\n{up.Description}\nCost: {cost}";
		}
		
	}

	private void OnButtonPressed(int index)
	{
		if (_currentChoices == null || index < 0 || index >= _currentChoices.Length)
			return;

		var mgr = UpgradeManager.Instance;
		var cur = Currency.Instance;
		if (mgr == null || cur == null)
			return;

		Upgrade u = _currentChoices[index];
		if (u == null)
			return;

		int cost = mgr.GetCost(u);

		// Checked before TryBuyUpgrade so a shortfall gets its own message rather than the generic
		// failure message.
		if (cur.Current < cost)
		{
			_message = "Not enough Pumpkins!.";
			UpdateButtons();
			return;
		}

		bool success = mgr.TryBuyUpgrade(u);

		if (!success)
		{
			_message = "Was not able to buy this upgrade!.";
			UpdateButtons();
			return;
		}

		// Only the bought slot is rerolled; the other offers stay as they are.
		RollUpgradeForSlot(index);
		_message = null;
		UpdateButtons();
	}

	public void HideUpgrades()
	{
		Hide();
	}
	
	
	private bool HasGamepadConnected()
	{
		var pads = Input.GetConnectedJoypads();
		return pads != null && pads.Count > 0;
	}

	public override void _UnhandledInput(InputEvent @event)
	{
		if (!Visible)
			return;
		
		if (!HasGamepadConnected())
			return;

		if (_buttons == null || _buttons.Length == 0)
			return;

		
		if (@event.IsActionPressed("move_right"))
		{
			MoveSelection(1);
		}
		else if (@event.IsActionPressed("move_left"))
		{
			MoveSelection(-1);
		}
		else if (@event.IsActionPressed("c_click"))
		{
			if (_currentIndex >= 0 && _currentIndex < _buttons.Length)
			{
				var btn = _buttons[_currentIndex];
				if (btn != null && btn.Visible && !btn.Disabled)
				{
					// Raises the same Pressed signal a click would, so the handler connected in
					// _Ready runs.
					btn.EmitSignal(BaseButton.SignalName.Pressed);
					
				}
			}
		}

	}
}
