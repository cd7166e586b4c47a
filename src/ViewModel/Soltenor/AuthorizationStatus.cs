namespace QuabeRia.Apps.Common.ViewModel.Soltenor
{
	/// <summary>
	/// Authorization outcomes, with Success as the default zero value.
	/// </summary>
	public enum AuthorizationStatus
	{
		Success,
		ErrorHttp,
		ProtocolError,
		UserCancel,
		UnknownError
	}
}
