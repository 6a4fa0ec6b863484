/*
 * Parses name=value arguments into a lookup, splitting at the first '=' so a value may contain
 * more. A later duplicate wins, a bare name maps to an empty string, and a missing name reads as
 * null.
 */
using System.Collections.Generic;


namespace ALBELOR.Sys
{
	public class AppArguments
	{
		readonly Dictionary<string, string> Values = new Dictionary<string, string>();

		public AppArguments(string[] args)
		{
			foreach (string arg in args)
			{
				int index = arg.IndexOf('=');

				if (index < 0)
					Values[arg] = "";
				else
					Values[arg.Substring(0, index)] = arg.Substring(index + 1);
			}
		}

		public string this[string name]
		{
			get
			{
				Values.TryGetValue(name, out string value);

				return value;
			}
		}

		public bool Exists(string name)
		{
			return Values.ContainsKey(name);
		}
	}
}
