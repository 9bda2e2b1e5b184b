// Stand-in for the maker's BasicLib.Attr.NotNullAttribute: marks a parameter, field or return value that is never null.
using System;

namespace BasicLib.Attr {
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.ReturnValue | AttributeTargets.Method)]
	public sealed class NotNullAttribute : Attribute { }
}
