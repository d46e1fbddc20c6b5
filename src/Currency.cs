using Godot;

/// <summary>
/// Globale Waehrung des Spielers. Erreichbar ueber die Singleton-Instanz <c>Currency.Instance</c>;
/// jeder Run beginnt mit <see cref="StartAmount"/>.
/// </summary>
public partial class Currency : Node
{
	/// <summary>
	/// Becomes null again once the registered node leaves the tree, so callers outside its lifetime
	/// should check it.
	/// </summary>
	public static Currency Instance { get; private set; } = default!;

	/// <summary>
	/// Startguthaben pro Run. Im Editor konfigurierbar; Default 0, damit der Spieler pro
	/// Run von Null loslegt und Upgrades sich erst erspielen muss.
	/// </summary>
	[Export] public int StartAmount { get; set; } = 0;

	/// <summary>Aktuell verfuegbarer Betrag. Reines Read-Only ueber die oeffentlichen Methoden.</summary>
	public int Current { get; private set; }

	/// <summary>Globales Wallet-Event — aendert sich bei Add/TrySpend/ResetForNewRun.</summary>
	[Signal] public delegate void CurrencyChangedEventHandler(int newValue);

	public override void _Ready()
	{
		// Singleton: ein Duplikat macht sich selbst frei, statt die Referenz zu ueberschreiben.
		if (Instance != null && Instance != this)
		{
			QueueFree();
			// Returning here skips ResetForNewRun, so a duplicate neither resets the shared
			// balance nor emits.
			return;
		}
		Instance = this;
		// Spielstart beginnt mit dem Startguthaben.
		ResetForNewRun();
	}

	public override void _ExitTree()
	{
		// Nur den eigenen Zeiger loeschen — eine andere Instanz bleibt unberuehrt.
		if (Instance == this) Instance = null;
	}

	/// <summary>
	/// Setzt die Wallet fuer einen frischen Run auf <see cref="StartAmount"/> zurueck und
	/// feuert das Event. Tut nichts, wenn die Instanz nicht mehr gueltig ist.
	/// </summary>
	public void ResetForNewRun()
	{
		if (!IsInstanceValid(this)) return;
		Current = StartAmount;
		EmitSignal(SignalName.CurrencyChanged, Current);
	}

	/// <summary>Fuegt <paramref name="amount"/> Muenzen hinzu. Negative/Null-Werte werden ignoriert.</summary>
	public void Add(int amount)
	{
		if (!IsInstanceValid(this)) return;
		if (amount <= 0) return;
		Current += amount;
		EmitSignal(SignalName.CurrencyChanged, Current);
	}

	/// <summary>
	/// Versucht, <paramref name="amount"/> Muenzen abzubuchen. Schreibt NUR bei vorhandenem
	/// Guthaben und feuert nur dann das Event — bei einem Fehlschlag bleibt die Wallet
	/// unveraendert. Negative/Null-Betraege gelten als erfolgreich, ohne abzubuchen.
	/// </summary>
	public bool TrySpend(int amount)
	{
		if (!IsInstanceValid(this)) return false;
		// A zero or negative amount counts as paid: true is returned, but Current stays the same
		// and no signal fires.
		if (amount <= 0) return true;
		// Checking before subtracting keeps this method from pushing Current below zero; on
		// failure it returns false without emitting.
		if (Current < amount) return false;
		Current -= amount;
		EmitSignal(SignalName.CurrencyChanged, Current);
		return true;
	}
}
