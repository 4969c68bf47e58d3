namespace Microsoft.SqlServer.Replication
{
	// Whether a publication's articles are filtered
	internal enum PublicationFilterType
	{
		/// <summary>
		/// This is not a flags enum, so a publication is either unfiltered or statically filtered.
		/// </summary>
		None = 0,
		Static = 1
	}
}
