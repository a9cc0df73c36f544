namespace Halfling.ObjectText;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The whole input is tokenized up front by one of the two factories, so any parse error is thrown
/// there and Read only drains the finished queue.
/// </summary>
internal class OTTokenizer
{
    private readonly Queue<OTToken> _tokens = new Queue<OTToken>();

    private enum FState
    {
        Start,
        Identifier,
        Whitespace,
        Slash, // this might be '/', '//' or '/*'
        MaybeCommentStart, // a '/' after whitespace, which might start a '//' or '/*' comment
        LineComment, // this is a '//' … '\n'
        BlockComment, // this is a '/*' … '*/'
        BlockCommentMaybeEnd, // a '/*' block comment ends with a '/', but there may also be '*'s before that
        Quote,
        QuoteBackslash, // we saw a backslash inside a quote, so we need the next character to complete the pair
        VerbatimQuoteMaybeStartOrEnd, // we've seen one '@', but we need to check if there's another '@'
        VerbatimQuote,
        AddToken, // the current token is finished, so we need to add it to the queue and start a new one
        Error
    }

    /// <summary>
    /// Instances come only from the factories, which always set the EOF token before returning.
    /// </summary>
    private OTTokenizer()
    {}

    /// <summary>
    /// Holds null text, positioned just past the last token.
    /// </summary>
    private OTToken? _eofToken = null;

    public static OTTokenizer TokenizeFile(TextReader reader)
    {
        if (reader == null)
        {
            throw new ArgumentNullException(nameof(reader));
        }

        string text = reader.ReadToEnd();

        OTTokenizer lexer = new OTTokenizer();

        int start = 0; //start index of the current token
        int i = 0; //current index

        // our function is to tokenize the input stream, but also to pass out any whitespace and comments in their own tokens

        FState state = FState.Start;

        LineCharPosition tokenStart = LineCharPosition.Initial; //current line & character 

        // A case that ends its token switches to AddToken and continues without advancing i, so
        // the character that ended it is scanned again from Start; a case that breaks keeps the
        // current character inside the token.
        while (true)
        {
            // get the next character for this iteration
            int c = i < text.Length ? text[i] : -1;

            // what we do depends on what we're currently building and our current input
            // the states mean we're in the middle of building a token, other than Start
            // that means we're looking at the *next* character to see if it's still part
            // of our current token
            // Once we know that the current token is complete (ie the next character starts a
            // new token), we create a new token from the start of the current token to the
            // next token start
            // Note: we don't look for delimiters in quoted strings, comments or symbols
            switch (state)
            {
                case FState.Start:
                    // Digits start the same kind of token as letters, so "12ab" comes out as one
                    // token. Non-ASCII letters reach the last branch and become single-character
                    // tokens.
                    if (c is >= 'A'  and <= 'Z' or >= 'a' and <= 'z' or '_' or >= '0' and <= '9')
                    {
                        state = FState.Identifier;
                    }
                    else if (c is ' ' or '\t' or '\r' or '\n' or '\\')
                    {
                        // A backslash outside a quote counts as whitespace, here and in the
                        // Whitespace case.
                        state = FState.Whitespace;
                    }
                    else if (c == '/')
                    {
                        state = FState.Slash;
                    }
                    else if (c == '"')
                    {
                        state = FState.Quote;
                    }
                    else if (c == '@')
                    {
                        state = FState.VerbatimQuoteMaybeStartOrEnd;
                    }
                    else if (c < 0)
                    {
                        // we're at EOF
                        state = FState.AddToken;
                        // At Start, start always equals i, so AddToken finds nothing pending and
                        // returns with the EOF token.
                        continue;
                    }
                    else
                    {
                        // any other character is a token of its own
                        state = FState.AddToken;
                    }
                    break;

                case FState.Identifier:
                    if (!(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '_' or >= '0' and <= '9'))
                    {
                        state = FState.AddToken;
                        continue;
                    }
                    break;

                case FState.Whitespace:
                    // A '/' after whitespace may open a comment that should join this same token,
                    // so it is held in MaybeCommentStart instead of ending the token here.
                    if (c == '/')
                    {
                        state = FState.MaybeCommentStart;
                    }
                    else if (!(c is ' ' or '\t' or '\r' or '\n' or '\\'))
                    {
                        state = FState.AddToken;
                        continue;
                    }
                    break;

                case FState.Slash:
                    if (c == '/')
                    {
                        state = FState.LineComment;
                    }
                    else if (c == '*')
                    {
                        state = FState.BlockComment;
                    }
                    else
                    {
                        state = FState.AddToken;
                        continue;
                    }
                    break;

                case FState.MaybeCommentStart:
                    if (c == '/')
                    {
                        state = FState.LineComment;
                    }
                    else if (c == '*')
                    {
                        state = FState.BlockComment;
                    }
                    else
                    {
                        // the '/' doesn't start a comment, so we move back one character to end the
                        // whitespace token before it; the '/' is then scanned again as a new token
                        i--;
                        c = i < text.Length ? text[i] : -1;

                        state = FState.AddToken;
                        continue;
                    }
                    break;

                case FState.LineComment:
                    if (c == '\n')
                    {
                        state = FState.Whitespace;
                    }
                    else if (c < 0)
                    {
                        state = FState.AddToken;
                        continue;
                    }
                    break;

                case FState.BlockComment:
                    if (c == '*')
                    {
                        state = FState.BlockCommentMaybeEnd;
                    }
                    else if (c < 0)
                    {
                        state = FState.Error;
                    }
                    break;

                case FState.BlockCommentMaybeEnd:
                    if (c == '/')
                    {
                        state = FState.Whitespace;
                    }
                    else if (c == '*')
                    {
                        state = FState.BlockCommentMaybeEnd;
                    }
                    else if (c < 0)
                    {
                        state = FState.AddToken;
                        continue;
                    }
                    else
                    {
                        state = FState.BlockComment;
                    }
                    break;

                case FState.Quote:
                    if (c == '"')
                    {
                        // Break, not continue, so the closing quote is part of the string token.
                        state = FState.AddToken;
                    } 
                    else if (c == '\\')
                    {
                        state = FState.QuoteBackslash;
                    }
                    else if (c < 0 || c == '\n')
                    {
                        // if the quote isn't closed by the end of the line or file, that's an error
                        // except if it's an '@'quote, and we'll use a different State for those

                        state = FState.Error;
                        continue;
                    }
                    break;

                case FState.QuoteBackslash:
                    if (c < 0 || c == '\n')
                    {
                        // if there's a dangling backslash at the end of the file or line, that's an error
                        state = FState.Error;
                        continue;
                    }

                    // Any character after the backslash, including '"' or another backslash, stays
                    // in the string without ending it.
                    state = FState.Quote;
                    break;

                case FState.VerbatimQuoteMaybeStartOrEnd:
                    // This state serves both the '@' that opens a verbatim string and a '"' inside
                    // one. Another '"' keeps the string going, so "" is an escaped quote; anything
                    // else ends the token. @"a""b" is one token, and a lone '@' is a token of its
                    // own.
                    if (c == '"')
                    {
                        state = FState.VerbatimQuote;
                    }
                    else
                    {
                        state = FState.AddToken;
                        continue;
                    }
                    break;

                case FState.VerbatimQuote:
                    // Unlike Quote, newlines are allowed here; only end of input is an error.
                    if (c == '"')
                    {
                        state = FState.VerbatimQuoteMaybeStartOrEnd;
                    }
                    else if (c < 0)
                    {
                        state = FState.Error;
                    }
                    else
                    {
                        state = FState.VerbatimQuote;
                    }
                    break;

                case FState.AddToken:
                    // if we're in the AddToken state, that means current token is complete, so we go create a token
                    // except we won't create a token if there's no data left

                    if (i == start)
                    {
                        // if we're at the end of the input, there's no token to add, so we just create the EOF token

                        lexer._eofToken = new OTToken(null, tokenStart);

                        return lexer;
                    }

                    string tokenString = text.Substring(start, i - start);

                    var newToken = new OTToken(tokenString, tokenStart);

                    start = i;

                    lexer._tokens.Enqueue(newToken);
                    // Line and column come from advancing over each token's text, not from i.
                    tokenStart = tokenStart.Advance(tokenString);

                    state = FState.Start;
                    // since we know that the character that ended our last token is the start of the new token,
                    // we can just go back to the start of the loop rather than calling i++ and c = text[i]
                    continue;

                case FState.Error:
                    // The position reported is where the failing token began, not where the
                    // offending character is, and the text is that one character. For a quote left
                    // open at a newline, the text is "\n" and the position is the opening quote.
                    OTToken errToken = new OTToken(((char)c).ToString(), tokenStart);
                    throw new OTParseException(errToken);
            }

            i++;
        }
    }

    /// <summary>
    /// Path tokens leave out whitespace and separating slashes; only a leading '/' is emitted as a
    /// token.
    /// </summary>
    private enum PState
    {
        Start,
        RemainderStart, // anything after the first element of the path
        Identifier,
        DotStart,
        FilePath,
        Slash,
        Whitespace,
        DotInternal,
        AddToken,
        Error
    }

    /// <summary>
    /// The states accept optional '&amp;' prefixes, one first element ('&lt;...&gt;', '.', '..', an
    /// identifier, '^', '~' or a leading '/'), then only '/'-separated elements, each an
    /// identifier, '^' or '..'. "~/a/ b/.." gives "~", "a", "b", "..".
    /// </summary>
    public static OTTokenizer TokenizePath(string text)
    {
        if (text == null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        OTTokenizer lexer = new OTTokenizer();

        int start = 0; //start index of the current token
        int i = 0; //current index

        PState state = PState.Start;
        // The state to resume in after each token. Only Start, RemainderStart and Slash are valid,
        // as the switch after AddToken enforces.
        PState nextStart = PState.Start;
        LineCharPosition tokenStart = LineCharPosition.Initial;

        while (true)
        {
            int c = i < text.Length ? text[i] : -1;

            switch (state)
            {
                case PState.Start:
                    if (c is ' ' or '\n' or '\r' or '\t')
                    {
                        state = PState.Start;
                        // Leading whitespace is skipped by moving start, so it never appears in a
                        // token.
                        start++;

                        tokenStart.Advance((char)c); 
                    }
                    else if (c == '<')
                    {
                        state = PState.FilePath;
                        // The file path runs to the closing '>' inclusive. Reaching end of input
                        // first is an error.
                        nextStart = PState.RemainderStart;
                    }
                    else if (c == '.')
                    {
                        state = PState.DotStart;
                        nextStart = PState.RemainderStart;
                    }
                    else if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_' or '#')
                    {
                        state = PState.Identifier;
                        nextStart = PState.RemainderStart;
                    }
                    else if (c == '^' || c == '~')
                    {
                        state = PState.AddToken;
                        nextStart = PState.RemainderStart;
                    }
                    else if (c == '/')
                    {
                        // we treat a leading '/' as an implicit '~'; but we still add
                        // the '/' token, so that the path knows it started with a '/'
                        state = PState.AddToken;
                        // The '/' is its own token. Resuming in Slash lets an element follow
                        // without another separator, and a bare "/" is accepted.
                        nextStart = PState.Slash;
                    }
                    else if (c == '&')
                    {
                        // nextStart stays Start here, so any number of '&' tokens may come before
                        // the first element, but none after it.
                        state = PState.AddToken;
                    }
                    else if (c < 0)
                    {
                        state = PState.AddToken;
                        continue;
                    }
                    else
                    {
                        state = PState.Error;
                        continue;
                    }
                    break;

                case PState.RemainderStart:
                    if (c is ' ' or '\n' or '\r' or '\t')
                    {
                        state = PState.RemainderStart;
                        start++;
                        tokenStart.Advance((char)c);
                    }
                    else if (c == '/')
                    {
                        // Separators are skipped by moving start past them. After an element, only
                        // '/', whitespace or end of input are accepted.
                        state = PState.Slash;
                        start++;
                        tokenStart.Advance((char)c);
                    }
                    else if (c < 0)
                    {
                        state = PState.AddToken;
                        continue;
                    }
                    else
                    {
                        state = PState.Error;
                        continue;
                    }
                    break;

                case PState.Identifier:
                    if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_' or '#')
                    {
                        state = PState.Identifier;
                        // keep looping through the current string
                    }
                    else
                    {
                        state = PState.AddToken;
                        continue;
                    }
                    break;

                case PState.DotStart:
                    // A break here keeps the second dot, giving a ".." token; otherwise "." is the
                    // token.
                    if (c == '.')
                    {
                        state = PState.AddToken;
                    }
                    else
                    {
                        state = PState.AddToken;
                        continue;
                    }
                    break;

                case PState.FilePath:
                    if (c == '>')
                    {
                        state = PState.AddToken;
                    }
                    else if (c < 0)
                    {
                        state = PState.Error;
                    }
                    break;

                case PState.Slash:
                    if (c is ' ' or '\n' or '\r' or '\t')
                    {
                        state = PState.Whitespace;
                    }
                    else if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_' or '#')
                    {
                        // an identifier after a slash means it was internal, i.e. separating a type clause from a grouping clause
                        state = PState.Identifier;
                    }
                    else if (c == '^')
                    {
                        state = PState.AddToken;
                    }
                    else if (c == '.')
                    {
                        // After a separator, a dot must be doubled; a single '.' is an error.
                        state = PState.DotInternal;
                    }
                    else if (c < 0)
                    {
                        // A trailing separator is accepted: nothing is pending, so AddToken
                        // returns with the EOF token.
                        state = PState.AddToken;
                        continue;
                    }
                    else
                    {
                        state = PState.Error;
                        continue;
                    }
                    break;

                case PState.Whitespace:
                    // Slash did not move start past the whitespace character that led here, so
                    // start trails i by one; counting every character seen here, including the one
                    // that leaves this state, brings start to the first non-whitespace character.
                    // In "a/  b", start moves 2, 3, 4 and the token is "b".
                    start++;
                    tokenStart.Advance((char)c);

                    if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_' or '#')
                    {
                        state = PState.Identifier;
                    }
                    else if (c == '^')
                    {
                        state = PState.AddToken;
                    }
                    else if (c is < 0)
                    {
                        state = PState.AddToken;
                        continue;
                    }
                    else if (c is not (' ' or '\n' or '\r' or '\t'))
                    {
                        state = PState.Error;
                        continue;
                    }

                    break;

                case PState.DotInternal:
                    if (c == '.')
                    {
                        state = PState.AddToken;
                    }
                    else
                    {
                        state = PState.Error;
                        continue;
                    }
                    break;

                case PState.AddToken:
                    if (i <= start)
                    {
                        // if we're at the end of the input, we create no token but just create the EOF token
                        lexer._eofToken = new OTToken(null, tokenStart);

                        return lexer;
                    }

                    string tokenString = text.Substring(start, i - start);

                    var newToken = new OTToken(tokenString, tokenStart);

                    lexer._tokens.Enqueue(newToken);

                    // Since we know that the character that ended our last token is the start of the new token,
                    // we can just go back to the start of the loop rather than calling i++ and c = text[i]
                    start = i;
                    tokenStart = tokenStart.Advance(tokenString);

                    state = nextStart;
                    switch (state)
                    {
                        case PState.Start:
                            continue;
                        case PState.RemainderStart:
                            continue;
                        case PState.Slash:
                            // Slash is resumed only once, after the leading '/'; tokens after that
                            // return to RemainderStart.
                            nextStart = PState.RemainderStart;
                            continue;
                        default:
                            throw new Exception("Invalid nextStart.");
                    }

                case PState.Error:
                    var errToken = new OTToken(((char)c).ToString(), tokenStart);
                    throw new OTParseException(errToken);
            }

            i++;
        }
    }

    /// <summary>
    /// Once the queue is empty, the same EOF token is returned on every call.
    /// </summary>
    public OTToken Read()
    {
        if (_tokens.TryDequeue(out OTToken token))
        {
            return token;
        }

        return _eofToken;
    }
}
