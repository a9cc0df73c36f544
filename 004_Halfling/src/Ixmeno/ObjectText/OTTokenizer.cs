/*
 * Splits object text into string tokens using two hand-written character state machines.
 * TokenizeFile handles whole files and TokenizePath handles path expressions. Each builds a
 * private instance, scans the whole input at once, and queues every token with the line and
 * character position where it starts. At the end of input it stores an end token with null text
 * and returns the instance. Callers then drain the queue with Read, which keeps returning that end
 * token after the queue is empty. Bad input throws OTParseException during scanning, so a returned
 * tokenizer holds only complete tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ixmeno.ObjectText
{
    /// <summary>
    /// This takes OT text and turns it into a series of tokens.  The rules are
    /// intended to be simple and readable and similar to other programming
    /// languages.
    /// </summary>
    internal class OTTokenizer
    {
        /// <summary>
        /// TokenizeFile is the public interface to the OTTokenizer.
        /// </summary>
        /// <param name="reader">A stream to the object text file.</param>
        /// <returns>An enumerable config to the entire file pre-tokenized.</returns>
        public static OTTokenizer TokenizeFile(TextReader reader)
        {
            if (reader == null) { throw new ArgumentNullException("reader"); }

            // The whole input is read into memory before scanning, so every token is built before
            // this method returns.
            string inputText = reader.ReadToEnd();

            OTTokenizer tokenizer = new OTTokenizer();
            // start is the index where the current token begins, and ii is the scan index; pos is
            // the position of start and moves only when a token is emitted.
            int start = 0;
            int ii = 0;
            FState state = FState.Start;
            LineCharPosition pos = LineCharPosition.Initial;
            
            // Each pass looks at one character. A goto case re-dispatches that same character in
            // another state without consuming it, while break falls through to the ii++ at the
            // bottom.
            while (true)
            {
                // -1 marks the end of input, which is why every state tests for it < 0.
                int it = (ii < inputText.Length) ? inputText[ii] : -1;

                switch (state)
                {
                case FState.Start:
                    if ((it >= 'A' && it <= 'Z') ||
                        (it >= 'a' && it <= 'z') ||
                        (it >= '0' && it <= '9') ||
                        (it == '_'))
                    {
                        state = FState.Identifier;
                    }
                    else if (isWhitespace(it))
                    {
                        state = FState.Whitespace;
                    }
                    else if (it == '/')
                    {
                        state = FState.Slash;
                    }
                    else if (it == '\"')
                    {
                        state = FState.Quote;
                    }
                    else if (it == '@')
                    {
                        state = FState.VerbatimQuoteMaybeStartOrEnd;
                    }
                    else if (it < 0)
                    {
                        // no token here.
                        goto case FState.AddToken;
                    }
                    else
                    {
                        // Any other character becomes a one-character token: the state is set to
                        // AddToken, ii++ moves past the character, and the next pass emits it, so
                        // "{" yields the token "{".
                        state = FState.AddToken;
                    }
                    break;

                case FState.Identifier:
                    if ((it >= 'A' && it <= 'Z') ||
                        (it >= 'a' && it <= 'z') ||
                        (it >= '0' && it <= '9') ||
                        (it == '_'))
                    {
                        // good we are still an identifier.
                    }
                    else
                    {
                        // do not advance.
                        goto case FState.AddToken;
                    }
                    break;

                // Whitespace is emitted as a token rather than dropped. A comment that follows
                // whitespace is folded into the same token, and so is the whitespace after the
                // comment.
                case FState.Whitespace:
                    if (it == '/')
                    {
                        state = FState.MaybeCommentStart;
                    }
                    else if (isWhitespace(it))
                    {
                        // great we are continuing a whitespace block.
                    }
                    else
                    {
                        // end of whitespace, do not advance.
                        goto case FState.AddToken;
                    }
                    break;

                case FState.Slash:
                    if (it == '/') state = FState.LineComment;
                    else if (it == '*') state = FState.BlockComment;
                    else
                    { /* AddToken Whole operator SLASH.  */ goto case FState.AddToken; }
                    break;

                // For " /x", the '/' moves here, and 'x' steps ii back onto the '/'. AddToken then
                // emits " ", Start sees '/' again and goes to Slash, and the next pass emits "/"
                // before 'x' starts an identifier.
                case FState.MaybeCommentStart:
                    if (it == '/') state = FState.LineComment;
                    else if (it == '*') state = FState.BlockComment;
                    else
                    {
                        // do not advance the ii because we need to process this iteration again.
                        ii--; // This is the ONLY place we go backwards.
                        it = '/'; // The slash is the character to process again.
                        goto case FState.AddToken;
                    }
                    break;

                // The newline hands control back to Whitespace, so the comment text and any
                // whitespace after it end up in one token. At end of input the pending token is
                // emitted.
                case FState.LineComment:
                    if (it == '\n') state = FState.Whitespace;
                    else if (it < 0) goto case FState.AddToken;
                    else { /* Swallow chars until we end the comment. */ }
                    break;

                case FState.BlockComment:
                    // Reaching the end of input inside a block comment is an error.
                    if (it == '*') state = FState.BlockCommentMaybeEnd;
                    else if (it < 0) goto case FState.Error;
                    else { /* Swallow all chars until we end the comment. */ }
                    break;

                // A '/' straight after '*' closes the comment. Any other character resumes the
                // comment body.
                case FState.BlockCommentMaybeEnd:
                    if (it == '/') state = FState.Whitespace;
                    else if (it < 0) goto case FState.AddToken;
                    else state = FState.BlockComment;
                    break;

                // quoted strings; @" constructs mimic c# verbatim strings.
                case FState.Quote:
                    // The closing quote only sets AddToken instead of jumping there, so ii++ takes
                    // the quote into the token. String tokens keep their quotes and escapes as raw
                    // text.
                    if (it == '\"') state = FState.AddToken;
                    else if (it == '\\') state = FState.QuoteBackslash;
                    else if (it == '\n') goto case FState.Error;
                    else if (it < 0) goto case FState.Error;
                    else { /* NoOp nothing changes */ }
                    break;

                // The character after a backslash is taken as-is, so \" does not close the string.
                // Only a newline or the end of input fails here.
                case FState.QuoteBackslash:
                    if (it == '\n' || it < 0) { goto case FState.Error; }
                    else { state = FState.Quote; }
                    break;

                // This state serves both the '@' and every quote inside a verbatim string. For
                // @"a""b", the doubled quote returns to VerbatimQuote, and the final quote
                // followed by any other character or the end emits @"a""b". A lone '@' is emitted
                // as its own token.
                case FState.VerbatimQuoteMaybeStartOrEnd:
                    if (it == '\"') state = FState.VerbatimQuote;
                    else goto case FState.AddToken;
                    break;

                case FState.VerbatimQuote:
                    if (it == '\"') state = FState.VerbatimQuoteMaybeStartOrEnd;
                    else if (it < 0) goto case FState.Error;
                    else state = FState.VerbatimQuote;
                    break;

                // This state emits the text between start and ii, then re-reads the current
                // character from Start.
                case FState.AddToken:
                    if (ii > start)
                    {
                        // Not an empty token.
                        string t = inputText.Substring(start, ii - start);
                        start = ii; // Move the start of the next token.
                        OTToken otToken = new OTToken(t, pos);
                        tokenizer._tokens.Enqueue(otToken);
                        // Advancing pos by the token text keeps the next token's position correct
                        // across newlines inside tokens.
                        pos = pos.Advance(t);
                        state = FState.Start;
                        // The character at ii has not been consumed yet, so it is classified again
                        // in Start.
                        goto case FState.Start;
                    }
                    else // this is the case where there is no new token, end of file usually.
                    {
                        // An empty span here means the end of input was reached. The null-text end
                        // token is kept for Read to return once the queue is empty.
                        tokenizer._eofToken = new OTToken(null, pos);
                        return tokenizer;
                    }

                case FState.Error:
                    OTToken errorToken = new OTToken(((char)it).ToString(), pos);
                    throw new OTParseException(errorToken);
                }
                ii++;
            }
        }

        /// <summary>
        /// TokenizePath: this is how paths are tokenized.
        /// </summary>
        /// <param name="text">The text</param>
        /// <returns>An enumerable config to the entire file pre-tokenized.</returns>
        public static OTTokenizer TokenizePath(string text)
        {
            if (text == null) { throw new ArgumentNullException("text"); }

            OTTokenizer tokenizer = new OTTokenizer();
            int start = 0;
            int ii = 0;
            // nextStart chooses where AddToken resumes after emitting. In this method it is only
            // ever set to Start, RemainderStart or Slash.
            PState state = PState.Start;
            PState nextStart = PState.Start;
            LineCharPosition pos = LineCharPosition.Initial;

            while (true)
            {
                int it = (ii < text.Length) ? text[ii] : -1;

                switch (state)
                {
                case PState.Start:
                    {
                        if (it == ' ' || it == '\n' || it == '\r' || it == '\t')
                        {
                            state = PState.Start;
                            // Moving start forward drops leading whitespace from the next token's
                            // text.
                            start += 1; // Throw the whitespace away, we don't need it.
                            pos.Advance((char)it);
                        }
                        else if (it == '<')
                        {
                            state = PState.FilePath;
                            nextStart = PState.RemainderStart;
                        }
                        else if (it == '.')
                        {
                            state = PState.DotStart;
                            nextStart = PState.RemainderStart;
                        }
                        else if (it >= 'a' && it <= 'z' ||
                                 it >= 'A' && it <= 'Z' ||
                                 it >= '0' && it <= '9' ||
                                 it == '_' || it == '#')
                        {
                            state = PState.Identifier;
                            nextStart = PState.RemainderStart;
                        }
                        else if (it == '~' || it == '^')
                        {
                            // '~' and '^' are one-character tokens, emitted on the next pass.
                            state = PState.AddToken;
                            nextStart = PState.RemainderStart;
                        }
                        else if (it == '/')
                        {
                            // A leading '/' becomes its own token, and the segment after it is
                            // then read in Slash. For example, "/a" yields "/" and "a".
                            state = PState.AddToken;
                            nextStart = PState.Slash;
                        }
                        else if (it == '&')
                        {
                            // nextStart is left unchanged here. It is still Start only before any
                            // other token has been emitted, so each of a run of leading '&'
                            // characters becomes its own token ahead of the first element.
                            state = PState.AddToken;
                        }
                        else if (it < 0) 
                        { 
                            goto case PState.AddToken; 
                        }
                        else
                        {
                            goto case PState.Error;
                        }
                    }
                    break;

                // After an element, only whitespace, a '/' separator or the end of input may
                // follow. For example, "a b" throws at 'b'.
                case PState.RemainderStart:
                    {
                        if (it == ' ' || it == '\n' || it == '\r' || it == '\t')
                        {
                            state = PState.RemainderStart;
                            start += 1; // Throw the whitespace away, we don't need it.
                            pos.Advance((char)it);
                        }
                        else if (it == '/')
                        {
                            state = PState.Slash;
                            // Separators after the first element are dropped, so "<f.ot>/a/../b"
                            // yields "<f.ot>", "a", ".." and "b".
                            start += 1; // Throw the '/' whitespace away, we don't need it.
                            pos.Advance((char)it);
                        }
                        else if (it < 0)
                        {
                            goto case PState.AddToken;
                        }
                        else
                        {
                            goto case PState.Error;
                        }
                    }
                    break;

                case PState.Identifier:
                    if (it >= 'a' && it <= 'z' ||
                        it >= 'A' && it <= 'Z' ||
                        it >= '0' && it <= '9' ||
                        it == '_' || it == '#')
                    {
                        // Going on in the identifier column.
                    }
                    else
                    {
                        goto case PState.AddToken;
                    }
                    break;

                // A '.' at the start of a path becomes "." or "..". After a single dot, the next
                // character is re-read in RemainderStart.
                case PState.DotStart:
                    if (it == '.')
                    {
                        state = PState.AddToken;
                    }
                    else
                    {
                        goto case PState.AddToken;
                    }
                    break;

                // Every character up to '>' belongs to the file path, and the token includes both
                // brackets. An unterminated '<' is an error.
                case PState.FilePath:
                    if (it == '>')
                    {
                        state = PState.AddToken;
                    }
                    else if (it < 0)
                    {
                        goto case PState.Error;
                    }
                    break;

                // This state reads a segment after a separator: an identifier, '^', "..", or
                // whitespace before one of these. The end of input is also accepted, so a trailing
                // '/' is allowed.
                case PState.Slash:
                    if (it == ' ' || it == '\n' || it == '\r' || it == '\t')
                    {
                        state = PState.Whitespace;
                    }
                    else if (it >= 'a' && it <= 'z' ||
                             it >= 'A' && it <= 'Z' ||
                             it >= '0' && it <= '9' ||
                             it == '_' || it == '#')
                    {
                        state = PState.Identifier;
                    }
                    else if (it == '^')
                    {
                        state = PState.AddToken;
                    }
                    else if (it == '.')
                    {
                        state = PState.DotInternal;
                    }
                    else if (it < 0)
                    {
                        goto case PState.AddToken;
                    }
                    else
                    {
                        goto case PState.Error;
                    }
                    break;

                // start is incremented one step late here, because Slash did not skip the first
                // whitespace character. For "a/  b", start moves from 2 to 4 across the two
                // Whitespace passes, so the identifier token is just "b".
                case PState.Whitespace:
                    start++; // Throw the whitespace away, we don't need it.
                    pos.Advance((char)it);
                    if (it >= 'a' && it <= 'z' ||
                        it >= 'A' && it <= 'Z' ||
                        it >= '0' && it <= '9' ||
                        it == '_' || it == '#')
                    {
                        state = PState.Identifier;
                    }
                    else if (it == '^')
                    {
                        state = PState.AddToken;
                    }
                    else if (it < 0)
                    {
                        goto case PState.AddToken;
                    }
                    else if (it == ' ' || it == '\n' || it == '\r' || it == '\t')
                    {
                        // We are still in the whitespace column.
                    }
                    else
                    {
                        goto case PState.Error;
                    }
                    break;

                // After a separator only ".." is accepted; a single "." throws.
                case PState.DotInternal:
                    if (it == '.')
                    {
                        state = PState.AddToken;
                    }
                    else
                    {
                        goto case PState.Error;
                    }
                    break;

                case PState.AddToken:
                    if (ii > start)
                    {
                        // Not an empty token.
                        string t = text.Substring(start, ii - start);
                        start = ii; // Move the start of the next token.
                        OTToken otToken = new OTToken(t, pos);
                        tokenizer._tokens.Enqueue(otToken);
                        pos = pos.Advance(t);

                        // Go back to the right state.
                        state = nextStart;
                        if (state == PState.Start)
                        {
                            goto case PState.Start;
                        }
                        if (state == PState.RemainderStart)
                        {
                            goto case PState.RemainderStart;
                        }
                        if (state == PState.Slash)
                        {
                            // After the segment that follows a leading '/', later elements must go
                            // through RemainderStart, which requires a separator.
                            nextStart = PState.RemainderStart;
                            goto case PState.Slash;
                        }
                        // This line guards any nextStart value other than the three handled above.
                        throw new Exception("Invalid nextStart.");
                    }
                    else // this is the case where there is no new token.
                    {
                        // Reached with an empty span at the end of input. The end token holds the
                        // position after the last token.
                        tokenizer._eofToken = new OTToken(null, pos);
                        return tokenizer;
                    }

                case PState.Error:
                    OTToken errorToken = new OTToken(((char)it).ToString(), pos);
                    throw new OTParseException(errorToken);
                }
                ii++;
            }
        }
        /// <summary>
        /// Instances are made only by the two static methods, which fill the queue before
        /// returning.
        /// </summary>
        private OTTokenizer()
        {
            _tokens = new Queue<OTToken>();
        }

        /// <summary>
        /// This test also counts a backslash as whitespace. It is used only by TokenizeFile;
        /// TokenizePath uses its own check for space, newline, carriage return and tab.
        /// </summary>
        private static bool isWhitespace(int c) { return (c == ' ' || c == '\r' || c == '\n' || c == '\t' || c == '\\'); }

        /// <summary>
        /// Read: Read a token from the file.  You should have it read to the
        ///       end of the file, and it will return the end of file token after that.
        /// </summary>
        /// <returns>The token that was read or the end of file token if the end of the stream is reached.</returns>
        public OTToken Read()
        {

            // Tokens come back in scan order. After the last one, every call returns the same end
            // token with null text.
            if (_tokens.TryDequeue(out OTToken q))
            {
                return q;
            }

            return _eofToken;
        }

        enum PState // PathTokenizer state
        {
            Start, RemainderStart, Identifier,
            Whitespace, AddToken, Error, DotStart,
            FilePath, Slash, DotInternal
        }

        enum FState { Start, Identifier,
            Whitespace, AddToken, Error,
            Slash, MaybeCommentStart,
            LineComment, BlockComment, BlockCommentMaybeEnd,
            Quote, QuoteBackslash, VerbatimQuoteMaybeStartOrEnd, VerbatimQuote }

        /// <summary>
        /// This queue holds every token produced by the scan, in order.
        /// </summary>
        Queue<OTToken> _tokens;
        /// <summary>
        /// This is the end token, set once when scanning reaches the end of input.
        /// </summary>
        OTToken _eofToken;
    }
}
