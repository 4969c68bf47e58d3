namespace Microsoft.SqlServer.Replication
{
	/// <summary>
	/// Contains a param name and value pair extracted from a command line
	/// </summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "This implementation is internal and not expected to be used with equality operators."), System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1028:EnumStorageShouldBeInt32", Justification = "Struct is internal")]
	internal struct NameParameterPair
	{
		/// <summary>
		/// the name of the parameter
		/// </summary>
		public	string					Name;
		/// <summary>
		/// the value of the parameter
		/// </summary>
		public	IAgentParameter			Parameter;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="NewName">Name of parameter text, i.e. "-publisher"</param>
		/// <param name="NewParameter">Value of parameter</param>
		public NameParameterPair(string		NewName,
									IAgentParameter		NewParameter)
		{
		// Parameter refers to the parameter object, not its text value. Copies of this struct
		// share that same object, which may be one of the shared placeholder instances.
		Name		= NewName;
		Parameter	= NewParameter;
		}
	}
}
