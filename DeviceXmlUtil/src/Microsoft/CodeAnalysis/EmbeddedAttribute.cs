/*
 * Declares an empty internal sealed attribute with no members.
 */
namespace Microsoft.CodeAnalysis
{  

	using System;

    internal sealed class EmbeddedAttribute : Attribute
    {

    }
}
