namespace QuabeRia.Apps.Common.Models
{
	/// <summary>
	/// Plain data holder with no behaviour.
	/// </summary>
	public class About
	{
		public string Address { get; set; }
		public string Copyright { get; set; }
		public string Company { get; set; }
	}
}
