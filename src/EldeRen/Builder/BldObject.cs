/*
 * Adds nothing to GxBaseBuilder, so it keeps every base default; CsprojBuilder instantiates it to
 * reach the inherited build methods.
 */
namespace EldeRen.Builder
{
	
	public class BldObject : GxBaseBuilder
	{
	}

}
