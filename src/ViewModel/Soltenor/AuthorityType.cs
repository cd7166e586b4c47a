namespace QuabeRia.Apps.Common.ViewModel.Soltenor
{
	/// <summary>
	/// The authority kinds Aad, Adfs and B2C.
	/// </summary>
	public enum AuthorityType
	{
		Aad,
		Adfs,
		B2C
	}
}
