namespace Lanvino;

/// <summary>What a clean does to one text cell.</summary>
internal enum CleanAction
{
	None,
	Clear,
	Strip,
	ToNumber,
	Ambiguous,
}

/// <summary>How the engine read one text: a number, not a number, or either.</summary>
internal enum NumberOutcome
{
	Number,
	NotNumber,
	Ambiguous,
}
