using System;

namespace PromeiaSuit {
	/// <summary>
	/// Masks carry one bit per control; only Promeia with bit 0 is defined.
	/// </summary>
	public static class PromeiaOutfitProtocol {
		public static readonly string[] Characters = { "Promeia" };
		public static readonly string[][] Controls = {
			new[] { "Cuffed pose and cloak" }
		};
		public static int CharacterIndex(string id) { return Array.IndexOf(Characters, id); }
		/// <summary>
		/// A mask is valid only if normalising leaves it unchanged, so stray high bits are
		/// rejected.
		/// </summary>
		public static bool Valid(byte c, byte mask) { return c < Characters.Length && Normalize(c, mask) == mask; }
		public static byte Normalize(int c, byte mask) { return (byte)(c == 0 ? mask & 1 : 0); }
		public static bool Authorized(ulong sender, ulong owner, byte c, byte mask) { return sender == owner && Valid(c, mask); }
		public static byte Next(int c, int control, byte state) { return c == 0 && control == 0 ? (byte)(Normalize(c, state) ^ 1) : Normalize(c, state); }
	}
}
