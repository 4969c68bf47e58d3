/*
 * Static pass-through that forwards each pack or unpack request to StringPacker and returns its
 * string result unchanged.
 */
using System;
using System.Security.Permissions;

namespace Microsoft.SqlServer.Replication.ManagedWrappers
{
    /// <summary>
    /// The link demand is checked against the immediate caller when the calling method is
    /// JIT-compiled, so only code with this strong-name identity and public key can bind to these
    /// methods.
    /// </summary>
    [StrongNameIdentityPermission(SecurityAction.LinkDemand, Name="Microsoft.SqlServer.Replication", PublicKey="0024000004800000940000000602000000240000525341310004000001000100272736ad6e5f9586bac2d531eabc3acc666c2f8ec879fa94f8f7b0327d2ff2ed523448f83c3d5c5dd2dfc7bc99c5286b2c125117bf5cbe242b9d41750732b2bdffe649c6efb8e5526d526fdd130095ecdb7bf210809c6cdad8824faa9ac0310ac3cba2aa0523567b2dfa7fe250b30facbd62d4ec99b94ac47c7d3b28f1f6e4c8")]
    internal sealed class StringPackerManagedWrapper
	{
        /// <summary>
        /// Private constructor: the class is used only through its static methods.
        /// </summary>
        private StringPackerManagedWrapper()
        {
		}

        public static String PackString(String unpackedString)
        {
            return(StringPacker.PackString(unpackedString));
		}

        public static String PackStringV2(String unpackedString)
        {
            return(StringPacker.PackStringV2(unpackedString));
        }

		public static String UnpackString(String packedString)
		{
            return(StringPacker.UnpackString(packedString));
        }
	}
}
