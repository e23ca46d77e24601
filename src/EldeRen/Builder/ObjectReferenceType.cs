/*
 * Six reference kinds, numbered zero to five in declaration order.
 */
namespace EldeRen.Builder
{
	public enum ObjectReferenceType
	{
		InnerRef,
		Leaf,
		Copy,
		ExternalAssembly,
		CopyIfExists,
		OuterRef
	}
}
