using System.Linq;

namespace BfresSharp.Switch.Relocation {
	/// <summary>
	/// One region of the file and the run-length entries whose pointers the loader fixes up there.
	/// </summary>
	public sealed record RelocationSection(
		uint Position,
		/// <summary>
		/// The byte length of the region this section covers.
		/// </summary>
		uint Size,
		IReadOnlyList<RelocationEntry> Entries) {

		/// <summary>
		/// Every pointer revealed by expanding the run-length entries,
		/// in ascending order.
		/// </summary>
		public IEnumerable<long> Pointers()
			=> Entries.SelectMany(entry => entry.Pointers());
	}
}
