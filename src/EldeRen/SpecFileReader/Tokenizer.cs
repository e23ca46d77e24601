/*
 * Splits each line into tokens. Each of ",[]()" is a token of its own, and spaces outside quotes
 * are dropped. A quoted run stays one token with its quotes, and a quote left open at the end of a
 * line continues onto the next line, so that line is consumed into the token.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;

namespace EldeRen.SpecFileReader
{
	public class Tokenizer
	{
		private string separators;
		private string delimiters;
		private string ignored;

		public Tokenizer()
		{
			separators = ",[]()";
			delimiters = "\"'";
			ignored = " ";
		}

		public Tokenizer(string separators, string delimiters, string ignored)
		{
			this.separators = separators;
			this.delimiters = delimiters;
			this.ignored = ignored;
		}

		public ArrayList Split(StringCollection nl)
		{
			ArrayList nodes = new ArrayList();

			for (int npos = 0; npos < nl.Count; npos++)
			{
				StringCollection currNodeItems = new StringCollection();
				int pos = 0;
				while (npos < nl.Count && pos < nl[npos].Length)
				{
					currNodeItems.Add(Next(nl, ref npos, ref pos));
				}
				nodes.Add(currNodeItems);
			}
			return nodes;
		}

		public String Next(StringCollection nl, ref int npos, ref int pos)
		{
			StringBuilder token = new StringBuilder();
			// The value 0 means no quote is open; otherwise it holds the quote character that will
			// close the run.
			Char delimiter = (char)0;

			int i = npos;
			while (i < nl.Count)
			{
				string strTest = nl[i];
				char[] chars = Encoding.Default.GetChars(Encoding.Default.GetBytes(strTest));
				int j = pos;
				while (j < chars.Length && i < nl.Count)
				{
					pos++;

					char currentChar = chars[j];
					if (delimiter != (char)0)
					{
						token.Append(currentChar);
						if (currentChar == delimiter)
						{
							delimiter = (char)0;
						}
						j++;
					}
					else
					{
						if (ignored.IndexOf(currentChar) != -1)
						{
							j++;
							continue;
						}
						if (separators.IndexOf(currentChar) != -1)
						{
							if (token.Length > 0)
							{
								// Moving pos back lets the next call return the separator as its
								// own token, so "a,b" yields "a", ",", "b".
								pos--;
								break;
							}
							else
							{
								token.Append(currentChar);
								break;
							}
						}
                        else if (delimiters.IndexOf(currentChar) != -1)
						{
							delimiter = currentChar;
						}
                        token.Append(currentChar);
                        j++;
					}
				}
				// The loop stops when the token ended inside the line, or when no quote is open at
				// the line's end. Only an open quote carries the token onto the next line and
				// advances npos.
				if (j < chars.Length || delimiter == (char)0)
					break;

				i++;
				pos = 0;
				npos++;
			}
			return token.ToString();
		}
	}
}
