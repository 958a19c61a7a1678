using Dorneno.DornenoDoc;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// Members of the item interfaces that 031's result tool (the ZTC result computer action) calls.
	/// </summary>
	public partial interface IGaltaNia
	{
		/// <summary>
		/// The fields of the form of the item's book.
		/// </summary>
		DornenoFormFields FormFields { get; }
	}

	public partial interface IGaltaNiaFolder
	{
		/// <summary>
		/// Works out the case's calculated fields and writes the case. This core has no
		/// calculated fields: it writes the case.
		/// </summary>
		/// <param name="bUpdateLinked">also the calculated fields of linked items</param>
		bool RecalcAndCommitMathMacros(bool bUpdateLinked);
	}

	/// <summary>
	/// A decision taken in a case (CDECISION, linked below the case by FOLDERCDECISION; its book
	/// is the decision type, DATE2 its objection date).
	/// </summary>
	public partial interface IGaltaNiaDecision : IGaltaNia
	{
	}
}
