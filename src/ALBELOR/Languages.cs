/*
 * Languages a payment can name; the test server parses its language query value into one by exact,
 * case-sensitive name.
 */
namespace ALBELOR
{
	public enum Languages
	{
		English,
		French,
		German,
		Spanish,
		Italian,
		Dutch,
		Portuguese
	}
}
