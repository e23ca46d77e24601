/*
 * Internal enum whose two members carry explicit values, fifteen and eighteen.
 */
namespace EldeRen.Builder
{
	internal enum DbmsType 
	{
		POSTGRESQL = 15,
		MySQL = 18,
	}
}
