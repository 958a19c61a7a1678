using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
	/// <summary>
	/// The item members that 031's result tool (the ZTC result computer action) calls.
	/// </summary>
	public partial class OGaltaNia
	{
		public DornenoFormFields FormFields
		{
			get { return new DornenoFormFields(Application, (this is OGaltaNiaContainer) ? ItemKey : ContainerItemKey); }
		}
	}

	public partial class OGaltaNiaFolder
	{
		public bool RecalcAndCommitMathMacros(bool bUpdateLinked)
		{
			return Commit();
		}
	}

	/// <summary>
	/// A decision of a case (CDECISION).
	/// </summary>
	public partial class OGaltaNiaDecision : OGaltaNia, IGaltaNiaDecision
	{
		public override string ItemType
		{
			get { return "CDECISION"; }
		}
	}
}
