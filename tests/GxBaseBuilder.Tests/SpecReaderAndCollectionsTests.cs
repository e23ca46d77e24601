/*
 * Checks the spec-file reader and its tokenizer, and the least-recently-used collections and
 * string cache, against expected results. Each test builds its input in place, either as a file
 * written by Fixture.Folder or as in-memory lines, and then asserts on the parsed or stored
 * result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using EldeRen.SpecFileReader;
using Jalnora.Common.Collections;
using Jalnora.Common.Helpers.Cache;
using Xunit;

namespace GxBaseBuilder.Tests
{
	public class SpecReaderAndCollectionsTests
	{
		[Fact]
		public void ReaderParsesPredicatesListsAndAtomsOverSeveralLines()
		{
			// Terms in this input span line breaks, so parsing must join lines before splitting
			// terms.
			string dir = Fixture.Folder(new Dictionary<string, string>
			{
				["state.ari"] = "current_obj_i(hello,\nproc, 5).\n\nobj_parms_i(['int a', \"string b\"], [[a, in],\n[b, out]]).\npgm_main_i(proc, 7, x, [15,\namain]).\nis_pdf_i.\n",
			});
			SReader reader = new SReader();
			reader.Read(Path.Combine(dir, "state.ari"));

			// The expected tree keeps a predicate's name with its "(" as the first element, marks
			// each list with a leading "[", drops quotes and keeps a bare atom with its period.
			Assert.Equal<object>(new object[]
			{
				new object[] { "current_obj_i(", "hello", "proc", "5" },
				new object[] { "obj_parms_i(", new object[] { "[", "int a", "string b" }, new object[] { "[", new object[] { "[", "a", "in" }, new object[] { "[", "b", "out" } } },
				new object[] { "pgm_main_i(", "proc", "7", "x", new object[] { "[", "15", "amain" } },
				"is_pdf_i.",
			}, reader.Parse());
		}

		[Fact]
		public void TokenizerKeepsQuotedSeparatorsAndMissingFilesParseToNothing()
		{
			StringCollection lines = new StringCollection();
			lines.Add("a('x, [y]', b)");
			// Commas and brackets inside quotes stay within one token, quotes included.
			Assert.Equal(new[] { "a", "(", "'x, [y]'", ",", "b", ")" }, ((StringCollection)new Tokenizer().Split(lines)[0]).Cast<string>());

			SReader reader = new SReader();
			string output;
			// A missing file parses to an empty result, and the captured output names the file.
			Assert.Empty(Fixture.Call(Path.GetTempPath(), () => { reader.Read("missing.ari"); return reader.Parse(); }, out output));
			Assert.Contains("missing.ari", output);
		}

		[Fact]
		public void LRUCollectionsKeepTheMostRecentlyUsedFirst()
		{
			LRUDictionary<string, int> dictionary = new LRUDictionary<string, int>();
			dictionary.Add("a", 1);
			dictionary.Add("b", 2);
			dictionary["c"] = 3;
			dictionary.Add("d", 4);
			// Reading "a" moves it to the front, giving the order 1, 4, 3, 2.
			Assert.Equal(1, dictionary["a"]);
			Assert.Equal(new[] { 1, 4, 3, 2 }, dictionary.Values);

			List<string> removed = new List<string>();
			// The test expects the pair matching the predicate, "b", to survive, so only "c" and
			// "d" are removed.
			dictionary.ShrinkTo(2, pair => pair.Key == "b", pair => removed.Add(pair.Key));
			Assert.Equal(new[] { "c", "d" }, removed);
			Assert.Equal(new[] { 1, 2 }, dictionary.Values);

			LRUSet<int> set = new LRUSet<int>();
			set.Add(1);
			set.Add(2);
			set.Add(3);
			set.Add(1);
			// Re-adding 1 moves it to the front, giving 1, 3, 2, so shrinking to two drops 2.
			set.ShrinkTo(2);
			Assert.Equal(new[] { 1, 3 }, set);

			string unique = Guid.NewGuid().ToString();
			string first = new string(unique.ToCharArray()), second = new string(unique.ToCharArray());
			// Two separate but equal strings come back as the same instance.
			Assert.Same(StringCache.Get(first), StringCache.Get(second));
		}
	}
}
