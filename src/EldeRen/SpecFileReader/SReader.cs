/*
 * Reads a spec file as trimmed lines and tokenizes each line. Parse turns the tokens into nested
 * ArrayLists: a list starts with a "[" element, a predicate starts with its name plus "(", and
 * atoms are strings with quotes blanked out. The line index is passed by ref, so an item that
 * spans lines consumes those lines, and Parse resumes after them.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.IO;

namespace EldeRen.SpecFileReader
{
	public class SReader
	{
		public StringCollection spcList;

		public SReader()
		{
			spcList = new System.Collections.Specialized.StringCollection();
		}

		/// <summary>
		/// Read uses Encoding.Default. Errors are printed, not thrown, and lines read before an
		/// error stay in spcList.
		/// </summary>
		public void Read(String fileName)
		{
			try
			{
				using (StreamReader sr = new StreamReader(fileName, System.Text.Encoding.Default))
				{
					string entry;

					while ((entry = sr.ReadLine()) != null)
					{
						spcList.Add(entry.Trim());
					}
					sr.Close();
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}

		public void LoadStringCollection(StringCollection sc)
		{
			spcList = sc;
		}

		public ArrayList Parse()
		{
			ArrayList rules = new ArrayList();
			Tokenizer tk = new Tokenizer();

			ArrayList nltk = tk.Split(spcList);

			for (int i = 0; i < nltk.Count; i++)
			{
				int j = 0;
				StringCollection currentNode = (StringCollection)nltk[i];
				if (currentNode.Count > 0)
				{
					// j restarts at 0, so each rule is parsed from the first token of its line.
					// Any tokens after the item ends on that line are not parsed.
					rules.Add(parseItem(nltk, ref i, ref j));
				}
			}
			return rules;
		}

		private object parseItem(ArrayList nltk, ref int n, ref int i)
		{
			StringCollection items = (StringCollection)nltk[n];

			if (items[i].Length == 0)
				return "";

			if (items[i] == "[")
				return parseList(nltk, ref n, ref i);

			// A token starting with a letter and followed by a "(" token starts a predicate, as in
			// "dep" "(".
			if (Char.IsLetter(items[i][0]) && items.Count > i + 1 && items[i + 1][0] == '(')
				return parseFunction(nltk, ref n, ref i);

			return parseAtom(items[i]);
		}

		private object parseAtom(object o)
		{
			// Quotes become spaces before trimming, so "'abc'" yields "abc", and inner quotes turn
			// into spaces.
			return ((string)o).Replace('\'', ' ').Replace('"', ' ').Trim();
		}

		private object parseList(ArrayList nltk, ref int n, ref int i)
		{
			ArrayList lst = new ArrayList();
			StringCollection items = (StringCollection)nltk[n];

			lst.Add(items[i]);
			i++;

			// A list may span lines: when a line runs out before "]", parsing moves to the next
			// line and reads it from its first token. After a nested item, reading goes on in the
			// line where that item ended.
			while (n < nltk.Count)
			{
				items = (StringCollection)nltk[n];
				while (i < items.Count && items[i][0] != ']')
				{
					if (items[i][0] != ',')
					{
						lst.Add(parseItem(nltk, ref n, ref i));
						items = (StringCollection)nltk[n];
					}
					i++;
				}

				if (i < items.Count && items[i][0] == ']')
					break;

				n++;
				i = 0;
			}

			return lst;
		}

		private object parseFunction(ArrayList nltk, ref int n, ref int i)
		{
			ArrayList lst = new ArrayList();
			StringCollection items = (StringCollection)nltk[n];

			// The head element joins the name and the bracket, giving "dep(", the form
			// stateLineLoad compares against.
			lst.Add(items[i] + items[i + 1]);
			i += 2;

			// Like a list, a predicate may span lines.
			while (n < nltk.Count)
			{
				items = (StringCollection)nltk[n];
				while (i < items.Count && items[i][0] != ')')
				{
					if (items[i][0] != ',')
					{
						lst.Add(parseItem(nltk, ref n, ref i));
						items = (StringCollection)nltk[n];
					}
					i++;
				}

				if (i < items.Count && items[i][0] == ')')
					break;

				n++;
				i = 0;
			}

			return modifyFunctionObject(lst);
		}

		private object modifyFunctionObject(ArrayList lst)
		{
			return lst;
		}
	}
}
