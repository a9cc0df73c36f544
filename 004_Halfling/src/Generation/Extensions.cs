/*
 * Lets a char Markov chain learn from, and continue, a string or StringBuilder without copying the
 * text into a new list. Each public method checks its arguments, wraps the text in a small
 * read-only adapter exposing IReadOnlyList<char>, and hands it to the chain's IReadOnlyList
 * overload. The adapters read the underlying text on each access, so a StringBuilder changed after
 * wrapping shows its current contents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Halfling.Random;

namespace Halfling.Generation
{
	public static partial class Extensions
	{
		public static void Learn(this MarkovChain<char> markovChain, string word)
		{
			if (markovChain == null)
				throw new ArgumentNullException(nameof(markovChain));
			if (word == null)
				throw new ArgumentNullException(nameof(word));

			// A string does not implement IList<char>, so the wrapper is what lets it reach the
			// chain at all.
			markovChain.Learn(new StringWrapper(word));
		}

		public static void Learn(this MarkovChain<char> markovChain, StringBuilder word)
		{
			if (markovChain == null)
				throw new ArgumentNullException(nameof(markovChain));
			if (word == null)
				throw new ArgumentNullException(nameof(word));

			markovChain.Learn(new StringBuilderWrapper(word));
		}

		public static char GetNextValue(this MarkovChain<char> markovChain, string wordSoFar, Rand rand)
		{
			if (markovChain == null)
				throw new ArgumentNullException(nameof(markovChain));
			if (wordSoFar == null)
				throw new ArgumentNullException(nameof(wordSoFar));

			return markovChain.GetNextValue(new StringWrapper(wordSoFar), rand);
		}

		public static char GetNextValue(this MarkovChain<char> markovChain, StringBuilder wordSoFar, Rand rand)
		{
			if (markovChain == null)
				throw new ArgumentNullException(nameof(markovChain));
			if (wordSoFar == null)
				throw new ArgumentNullException(nameof(wordSoFar));

			return markovChain.GetNextValue(new StringBuilderWrapper(wordSoFar), rand);
		}

		private partial class StringWrapper : IReadOnlyList<char>
		{
			public int Count => _string.Length;
			public char this[int index] => _string[index];
			public StringWrapper(string str)
			{
				_string = str;
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			public IEnumerator<char> GetEnumerator()
			{
				return _string.GetEnumerator();
			}
		}

		private partial class StringBuilderWrapper : IReadOnlyList<char>
		{
			public int Count => _sb.Length;
			public char this[int index] => _sb[index];
			public StringBuilderWrapper(StringBuilder sb)
			{
				_sb = sb;
			}
			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			/// <summary>
			/// StringBuilder offers no char enumerator of its own, so this reads it by index,
			/// checking the current Length on every step.
			/// </summary>
			public IEnumerator<char> GetEnumerator()
			{
				for (int i = 0; i < _sb.Length; i++)
					yield return _sb[i];
			}
		}
	}
}
