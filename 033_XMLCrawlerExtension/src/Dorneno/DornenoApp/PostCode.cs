using System.Text.RegularExpressions;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Street and city of a postcode and house number, looked up through 030's BAG client
	/// (PostcodeAsync) at the URL of the setting BAG_API_URL (default: the BAG API stand-in on
	/// 127.0.0.1:5035).
	/// </summary>
	public class PostCode
	{
		private readonly App m_App;

		public PostCode(App app)
		{
			m_App = app;
		}

		public string GetCity(string zip, string house)
		{
			BAG.Client.PostcodeResult result = Lookup(zip, house);
			return result == null ? "" : result.City ?? "";
		}

		public string GetStreet(string zip, string house)
		{
			BAG.Client.PostcodeResult result = Lookup(zip, house);
			return result == null ? "" : result.Street ?? "";
		}

		/// <summary>
		/// The BAG answer for the postcode and the number at the start of the house number
		/// ("12a" is 12); null when there is none.
		/// </summary>
		private BAG.Client.PostcodeResult Lookup(string zip, string house)
		{
			Match m = Regex.Match(house ?? "", @"^\s*(\d+)");
			if (!m.Success)
				return null;
			using (BAG.Client.Client client = new BAG.Client.Client())
			{
				client.BaseUrl = m_App.Config.GetGlobalVar("BAG_API_URL", "http://127.0.0.1:5035");
				return client.PostcodeAsync(zip, int.Parse(m.Groups[1].Value)).GetAwaiter().GetResult();
			}
		}
	}
}
