using Godot;

/// <summary>
/// Eintrag im Upgrade-Katalog. Data-driven: diese Resource ist nur der Schema-Traeger
/// fuer Id, Anzeige, Effekt-Zuordnung und Kosten-Kurve.
/// </summary>
public partial class Upgrade : Resource
{
	/// <summary>Stabile Kennung des Upgrades.</summary>
	[Export] public string Id { get; set; } = "damage";

	/// <summary>Anzeigename im UI.</summary>
	[Export] public string DisplayName { get; set; } = "Mehr Schaden";

	/// <summary>Flavor-Text fuer die UI-Zelle neben dem Namen. Optional (darf leer bleiben).</summary>
	[Export] public string Description { get; set; } = "";

	/// <summary>Welche Stat / welches Verhalten durch dieses Upgrade beeinflusst wird.</summary>
	[Export] public UpgradeType Type { get; set; } = UpgradeType.Damage;

	/// <summary>Pro gekauftem Level addierter oder gesetzter Betrag — siehe <see cref="UpgradeType"/> fuer Semantik je Stat.</summary>
	[Export] public float ValuePerLevel { get; set; } = 1.0f;

	/// <summary>Preis des ersten Levels.</summary>
	[Export] public int BaseCost { get; set; } = 10;

	/// <summary>Kosten-Multiplikator pro Level. Hoehere Werte machen spaetere Level teurer.</summary>
	[Export] public float CostGrowth { get; set; } = 1.3f;
}
