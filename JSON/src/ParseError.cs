using System;
using JSON.Internal;

namespace JSON
{
    /// <summary>
    /// Exception thrown when the JSON text has invalid formatting.
    /// </summary>
    public class ParseError : Exception
    {
        /// <summary>
        /// Stored separately from the message so callers can report the position without parsing
        /// the text.
        /// </summary>
        public int Line, Column;
        public ParseError(Token t, string message) : base(message + string.Format("\nAt ({0}, {1})", t.Line, t.Col))
        {
            this.Line = t.Line;
            this.Column = t.Col;
        }
        public ParseError(int line, int col, string message) : base(message + string.Format("\nAt ({0}, {1})", line, col))
        {
            this.Line = line;
            this.Column = col;
        }
        /// <summary>
        /// message is a composite format string. Literal braces must be doubled, or string.Format
        /// throws FormatException.
        /// </summary>
        public ParseError(int line, int col, string message, params object[] args) : base(string.Format(message, args) + string.Format("\nAt ({0}, {1})", line, col))
        {
            this.Line = line;
            this.Column = col;
        }
        public ParseError(int line, int col, string message, Exception inner) : base(message + string.Format("\nAt ({0}, {1})", line, col), inner)
        {
            this.Line = line;
            this.Column = col;
        }
    }

    /// <summary>
    /// ParseError for an unexpected Token.  This can be inherited and changed as needed (to perhaps ignore whitespace tokens).
    /// </summary>
    public class UnexpectedToken : ParseError
    {
        public Token Token;
        /// <summary>
        /// The token text is passed as a format argument, not as the format string, so braces in
        /// the input cannot break formatting.
        /// </summary>
        public UnexpectedToken(Token t) : base(t.Line, t.Col, "Unexpected token: {0}", t.Text)
        {
            this.Token = t;
        }
        /// <summary>
        /// The extra message is also a format argument, so braces in it are kept as written.
        /// </summary>
        public UnexpectedToken(Token t, string message) : base(t.Line, t.Col, "Unexpected token: {0}\n{1}", t.Text, message)
        {
            this.Token = t;
        }
    }
}
