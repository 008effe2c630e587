/*
 * Defines the one character, "Promeia", and its single control, which is bit 0 of the mask.
 * Normalize keeps only bit 0 for character 0 and returns 0 for any other index. Valid accepts only
 * masks already in normalized form. Next flips bit 0, e.g. 0 → 1 → 0.
 */
using System;

namespace PromeiaSuit {
	public static class PromeiaOutfitProtocol {
		public static readonly string[] Characters = { "Promeia" };
		public static readonly string[][] Controls = {
			new[] { "Cuffed pose and cloak" }
		};
		public static int CharacterIndex(string id) { return Array.IndexOf(Characters, id); }
		public static bool Valid(byte character, byte mask) { return character < Characters.Length && Normalize(character, mask) == mask; }
		public static byte Normalize(int character, byte mask) { return (byte)(character == 0 ? mask & 1 : 0); }
		public static bool Authorized(ulong sender, ulong owner, byte character, byte mask) { return sender == owner && Valid(character, mask); }
		public static byte Next(int character, int control, byte state) { return character == 0 && control == 0 ? (byte)(Normalize(character, state) ^ 1) : Normalize(character, state); }
	}
}
