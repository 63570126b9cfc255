using System;

namespace Lanvino;

// Depth of the add-in's own Excel commands, and the hook that hands Excel back to its owner.
internal static class ExcelRepeat
{
	/// <summary>
	/// Invoked by Taken; null means nothing is told when Excel is handed back.
	/// </summary>
	internal static Action Owner { get; set; }

	// Depth of our own commands.
	static int _commandDepth;

	internal static void Taken() => Owner?.Invoke();

	// True while one of our own commands is running.
	internal static bool InCommand => _commandDepth > 0;

	// Ours now, for the life of the scope.
	internal static CommandScope Command() { _commandDepth++; return new CommandScope(open: true); }

	/// <summary>
	/// A struct, so a copy carries its own flag: disposing two copies of one scope lowers the depth
	/// twice.
	/// </summary>
	internal struct CommandScope : IDisposable
	{
		bool _open;
		internal CommandScope(bool open) => _open = open;
		public void Dispose()
		{
			// A default-constructed scope has _open false and never touches the depth; a second
			// Dispose of the same copy is a no-op.
			if (!_open) return;
			_open = false;
			_commandDepth--;
		}
	}

	// A repeat that cannot be proved valid, and is not to be asked.
	internal sealed class Withheld : Exception { public Withheld(string why) : base(why) { } }
}
