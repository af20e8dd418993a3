/*
 * Splits JSON-like text from a TextReader into tokens and keeps every token read in a list that a
 * cursor walks, so a parser can peek, step back and seek. Get and Peek read lazily: when the
 * cursor runs past the list, Underflow asks UnderflowEx for one more token, which skips whitespace
 * and dispatches on the first character to a scanner for strings, numbers (decimal, octal, hex,
 * float) or bare words. The scanners share one character buffer, the lookahead field c and the
 * line and column counters, and a scanner that stops on a delimiter leaves that delimiter in c for
 * the next call. Underflow then copies the buffer into the token text, maps the words null,
 * undefined, true and false to their types and, with QuotedNumbers set, retypes quoted strings
 * that look like numbers. A reader must be supplied by a constructor or Attach before the first
 * Get or Peek.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace JSON 
{
    /// <summary>
    /// One instance holds one input at a time; Attach swaps in another input and drops the tokens
    /// of the old one.
    /// </summary>
    public class JSONReader : IDisposable {
        /// <summary>
        /// 262144 characters: the size of the shared token buffer and the longest token Put accepts
        /// before raising "Token too long".
        /// </summary>
        private const int TOKEN_MAX = 1<<18;
        
#region Constructors
        /// <summary>
        /// Leaves the reader null, so Attach must come before any Get or Peek that has to read
        /// input.
        /// </summary>
        public JSONReader() {
        }

        /// <summary>
        /// The stream is wrapped in a StreamReader; Close or Dispose closes that StreamReader,
        /// which also closes the stream.
        /// </summary>
        public JSONReader(Stream s) {
            this.reader = new StreamReader(s);
        }

        /// <summary>
        /// The given reader is used as is and is closed by Close or Dispose.
        /// </summary>
        public JSONReader(TextReader r) {
            this.reader = r;
        }

        public JSONReader(String s) {
            this.reader = new StringReader(s);
        }

#endregion

        /// <summary>
        /// Scratch buffer reused by every token; only its first tokl characters are the current
        /// token's text, and Underflow copies them out before the next token overwrites them.
        /// </summary>
        private readonly Char[] token = new Char[TOKEN_MAX];

        /// <summary>
        /// When set, quoted strings whose whole text reads as a number get a numeric token type;
        /// bare words are never retyped.
        /// </summary>
        public Boolean QuotedNumbers;
        private TextReader reader;
        /// <summary>
        /// One-character lookahead: -1 means nothing is pending and UnderflowEx must read first;
        /// any other value is a character already read but not yet used.
        /// </summary>
        private Int32 c = -1;
        /// <summary>
        /// Set once the reader returns -1; from then on UnderflowEx returns false without reading.
        /// </summary>
        private Boolean EOF;

        /// <summary>
        /// Number of characters of the current token in the buffer; Begin restarts it at 1, the
        /// string scanners at 0.
        /// </summary>
        private Int32 tokl;
            
        /// <summary>
        /// Line starts at 1 and column at 0, so the first character read is at column 1.
        /// </summary>
        private Int32 line = 1, column;

        /// <summary>
        /// Every token read so far, in order; it is only cleared by Attach, which is what lets the
        /// cursor move back over tokens already returned.
        /// </summary>
        internal List<Token> Tokens = new List<Token>();
        /// <summary>
        /// Index of the token the next Get returns; it may equal Tokens.Count, in which case Get
        /// reads one more token.
        /// </summary>
        private Int32 Cursor;
        /// <summary>
        /// Token being built; UnderflowEx fills its type and position, Underflow its text before it
        /// is added to Tokens.
        /// </summary>
        private Token Current;
        
        /// <summary>
        /// The new StreamReader goes through the TextReader overload, so the same reset applies.
        /// </summary>
        public void Attach(Stream s) { this.Attach(new StreamReader(s)); }
        /// <summary>
        /// A new input is read from its start: the end, lookahead, tokens and position of the
        /// previous input are dropped.
        /// </summary>
        public void Attach(TextReader r) {
            // The old reader is replaced without being closed; QuotedNumbers keeps its value
            // across inputs.
            this.reader = r;
            // Dropping the lookahead matters: a character left over from the old input would
            // otherwise become the first character of the new one.
            this.c = -1;
            this.EOF = false;
            this.Tokens.Clear();
            this.Cursor = 0;
            this.line = 1;
            this.column = 0;
        }
        public void Attach(String s) { this.Attach(new StringReader(s)); }

        public void Dispose() {
            this.Close();
        }

        public void Close() {
            // The null check makes a second Close do nothing. Tokens, Cursor, line and column are
            // kept, so tokens already read can still be reached with Seek and Get.
            if (this.reader != null) {
                this.reader.Close();
                this.reader = null;
                this.c = -1;
                this.Current = new Token();
                this.tokl = 0;
            }
        }

        /// <summary>
        /// The returned position can be passed to Seek later to come back to the same token.
        /// </summary>
        public Int32 Tell() { return this.Cursor; }

        public Int32 Seek(Int32 pos) {
            // Seek never reads input; it clamps to 0..Count. With 5 tokens read, Seek(9) gives 5
            // and Seek(-2) gives 0.
            this.Cursor = pos;
            if (this.Cursor > this.Tokens.Count) this.Cursor = this.Tokens.Count;
            else if (this.Cursor < 0) this.Cursor = 0;
            return this.Cursor;
        }

        public void Advance() {
            // Not clamped: moving past Count makes the next Get read until the list reaches the
            // cursor, so the tokens in between are read and skipped.
            this.Cursor++;
        }

        public void Backtrack() {
            // Unlike Seek, this is not clamped, so callers step back only over tokens already
            // returned.
            this.Cursor--;
        }

        public Token Get() {
            // A loop, because each Underflow adds at most one token and the cursor may be several
            // places past the list after Advance; if input ends first, EndOfStreamException is
            // raised.
            while (this.Cursor >= this.Tokens.Count) {
                if (!this.Underflow()) throw new EndOfStreamException();
            }

            // Returns the token at the cursor and then moves the cursor past it.
            return this.Tokens[this.Cursor++];
        }

        public Token Peek() {
            while (this.Cursor >= this.Tokens.Count) {
                if (!this.Underflow()) throw new EndOfStreamException();
            }

            // The cursor stays put, so the following Get returns this same token.
            return this.Tokens[this.Cursor];
        }

        private Boolean Underflow() {
            // UnderflowEx leaves the token in Current and the buffer; only when it reports a token
            // is the text built and the token stored.
            if (this.UnderflowEx()) {
                // The text is copied out now, because the next token reuses the same buffer.
                this.Current.Text = new String(this.token, 0, this.tokl);
                
                if (this.Current.Type == TokenType.Identifier) {
                    // Only bare words reach here: "true" becomes True with text "true", "null"
                    // becomes Null with null text, and "abc" becomes String with text "abc".
                    switch (this.Current.Text) {
                        case "null":
                            this.Current.Text = null;
                            this.Current.Type = TokenType.Null;
                            break;
                        case "undefined":
                            this.Current.Text = null;
                            this.Current.Type = TokenType.Undefined;
                            break;
                        case "true":
                            this.Current.Type = TokenType.True;
                            break;
                        case "false":
                            this.Current.Type = TokenType.False;
                            break;
                        default:
                            this.Current.Type = TokenType.String;
                            break;
                    }
                } else if (this.Current.Type == TokenType.String && this.QuotedNumbers) {
                    this.Current.Type = GetTokenTypeEx(this.Current.Text);
                }

                this.Tokens.Add(this.Current);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Classifies a whole string and returns String unless every character fits one number
        /// form; the first character picks the branch.
        /// </summary>
        internal static TokenType GetTokenTypeEx(String t) {
		    // An empty string has no first character to inspect.
		    if (t.Length == 0) return TokenType.String;

		    var i = 0;
		    char ch = t[i++];

		    Double d;
    		
		    switch (ch) {
			    case '-': 
				    // "-12" is Decimal. "-1.5", or a value too large for long, fails here and is
				    // tried as a double below, giving Float.
				    if (long.TryParse(t, out _)) return TokenType.Decimal;
				    goto case '.';
			    case '.': 
				    // The whole text must parse, so ".5" gives Float while ".5x" gives String.
				    if (!double.TryParse(t, NumberStyles.Any, PrimitiveTypeReader.numformat, out d)) return TokenType.String;
				    return TokenType.Float;
			    case '0':
				    // A lone "0" is Decimal here, although the scanner gives a bare 0 the type
				    // Octal.
				    if (i == t.Length) return TokenType.Decimal;
				    ch = t[i++];

				    switch (ch) {
					    case '8':
					    case '9':
						    goto decimalLoop;
					    case '.':
						    if (!double.TryParse(t, NumberStyles.Any, PrimitiveTypeReader.numformat, out d)) return TokenType.String;
						    return TokenType.Float;
					    case 'x': /* hex */
						    // "0x1F" gives Hex; "0x" and "0xG" give String because at least one
						    // hex digit must follow and all the rest must be hex too.
						    if (i == t.Length) return TokenType.String;
						    ch = t[i++];

						    if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f') && (ch < 'A' || ch > 'F')) return TokenType.String;

						    while (true) {
							    // Reaching the end with only hex digits seen means the whole text
							    // is hex.
							    if (i == t.Length) return TokenType.Hex;
							    ch = t[i++];

							    if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f') && (ch < 'A' || ch > 'F')) break;
						    }

						    // A non-hex character after the digits, as in "0x1G", makes the text a
						    // plain string.
						    return TokenType.String;
					    case '0':
					    case '1':
					    case '2':
					    case '3':
					    case '4':
					    case '5':
					    case '6':
					    case '7':
						    // octal
						    do {
							    // "0755" gives Octal; "01.5" gives Float if the whole text parses
							    // as a double; "01a" gives String.
							    if (i == t.Length) return TokenType.Octal;

							    ch = t[i++];

							    switch (ch) {
								    case '.':
									    if (!double.TryParse(t, NumberStyles.Any, PrimitiveTypeReader.numformat, out d)) return TokenType.String;
									    return TokenType.Float;
								    case '/':
									    return TokenType.String;
								    case '0':
								    case '1':
								    case '2':
								    case '3':
								    case '4':
								    case '5':
								    case '6':
								    case '7':
									    continue;
								    case '8':
								    case '9':
									    // The octal digits seen so far are also decimal digits, so
									    // the decimal loop continues from here: "0128" gives
									    // Decimal.
									    goto decimalLoop;
								    default:
									    goto Return_String;
							    }

						    } while (true);
					    // A second character that is no digit, dot or x, as in "0a", makes the
					    // text a plain string.
					    default:
						    return TokenType.String;
				    }
			    case '1':
			    case '2':
			    case '3':
			    case '4':
			    case '5':
			    case '6':
			    case '7':
			    case '8':
			    case '9':
				    // A leading 1 to 9 can only start a decimal or a float.
				    goto decimalLoop;
			    default:
				    return TokenType.String;
		    }

		    decimalLoop:

		    while (true) {
			    // Only digits up to the end: "123" gives Decimal. No exponent letter is accepted
			    // here, so "12e3" gives String.
			    if (i == t.Length) return TokenType.Decimal;
			    ch = t[i++];

			    switch (ch) {
				    case '.':
					    // The dot hands the whole text to double.TryParse: "1.5" gives Float,
					    // "1.2.3" gives String.
					    if (!double.TryParse(t, NumberStyles.Any, PrimitiveTypeReader.numformat, out d)) return TokenType.String;
					    return TokenType.Float;
				    case '/':
					    return TokenType.String;
				    case '0':
				    case '1':
				    case '2':
				    case '3':
				    case '4':
				    case '5':
				    case '6':
				    case '7':
				    case '8':
				    case '9':
					    continue;
			    }

			    // Any other character, as in "12a", falls out to String.
			    break;
		    }

		    Return_String:

		    return TokenType.String;
	    }


        /// <summary>
        /// Reads at most one token and returns true when one is left in Current and the buffer, or
        /// false once input has ended.
        /// </summary>
        private Boolean UnderflowEx() {
            // one token max
            if (this.EOF) return false;

            // Nothing pending: this is the first call, or the previous token consumed its last
            // character (a string or a punctuation mark). Number and word scanners instead leave
            // their delimiter in c, and it is used here without a new read.
            if (this.c < 0) {
                this.c = this.reader.Read();
                this.UpdatePos(this.c);
            }

            while (true) {
                switch (this.c) {
                    // End of input with no token started; EOF is set so later calls return false
                    // at once.
                    case -1:
                        this.EOF = true;
                        return false;

                    // Whitespace between tokens is skipped by reading the next character and going
                    // round the switch again.
                    case 9:   // \t
                    case 10:  // \n
                    case 13:  // \r
                    case 32:  // spc
                        // ignore
                        goto nextchar;

                    case 34:  // "
                        this.TokeniseDoubleQuotedString();
                        // The closing quote is consumed, so the next call must read a fresh
                        // character.
                        this.c = -1;
                        return true;

                    case 39:  // '
                        this.TokeniseSingleQuotedString();
                        this.c = -1;
                        return true;

                    case 44:  // ,
                    case 58:  // :
                    case 91:  // [
                    case 93:  // ]
                    case 123: // {
                    case 125: // }
                        // The character code itself is cast to TokenType, so the enum members for
                        // these six marks must have the same numeric values as the characters; the
                        // text is that single character.
                        this.Begin((TokenType)this.c, this.c);

                        this.c = -1;
                        return true;

                    case 46: // .
                        // A leading dot starts a Float with the dot already in the buffer, e.g.
                        // ".5"; TokeniseFloat then needs a digit or an exponent letter.
                        this.Begin(TokenType.Float, this.c);
                        this.TokeniseFloat();
                        return true;

                    case 48: // 0
                        // A leading 0 may begin an octal, hex, decimal or float number;
                        // TokeniseOctal decides from the next character.
                        this.TokeniseOctal();
                        break;

                    case 45: // -
                        // The minus sign becomes the first character of a Decimal, so "-12," gives
                        // "-12".
                        this.TokeniseNumber();
                        break;

                    default:
                        // ASCII letters and underscore start a bare word; digits may follow inside
                        // it.
                        if ((this.c >= 97 && this.c <= 122) || (this.c >= 65 && this.c <= 90) || this.c == 95) {
                            this.TokeniseIdentifier();
                            break;
                        }

                        if (this.c >= 49 && this.c <= 57) {
                            this.TokeniseNumber();
                            break;
                        }

                        // Any other first character, such as '+' or '/', raises ParseError at the
                        // current position.
                        throw new ParseError(this.line, this.column, "Unexpected character: " + (Char)this.c);
                }

                // Number and word scanners end here with their stopping character, if any, still
                // in c: "12}" gives Decimal "12", and the next call starts from the '}' without
                // reading.
                return true;

                nextchar:
                this.c = this.reader.Read();
                this.UpdatePos(this.c);
            }
        }

		private void TokeniseOctal() {
			// The buffer now holds "0" typed Octal; the character after it decides what the token
			// becomes.
			this.Begin(TokenType.Octal, this.c);

			// check for hex
			this.c = this.reader.Read();
			this.UpdatePos(this.c);

			var ch = this.c;
			switch (ch) {
				case 46: // .
					// "0.5" becomes a Float.
					goto tokenisefloat;
				case 120: // x
					// The x is kept in the text, and at least one hex digit must follow it.
					this.Put((Char)this.c);
					this.Current.Type = TokenType.Hex;
					goto hexTokenise;
				case 57: // 9
				case 56: // 8
					// "09" becomes Decimal; TokeniseDecimal reads the remaining digits.
					this.Put((Char)this.c);
					this.Current.Type = TokenType.Decimal;
					goto decimalTokenise;
				case -1:
					// A bare 0 at the end of input stays an Octal token "0"; EOF makes the next
					// UnderflowEx return false.
					this.EOF = true;
					return;
				case 9:
				case 10:
				case 13:
				case 58:
				case 44:
				case 123: // {
				case 125: // }
				case 93: // ]
				case 91: // [
				case 32:
					// The delimiter stays in c as lookahead for the next token.
					return; // Ok, Token stored
				default:
					if (this.c >= '0' && this.c <= '7') {
						this.Put((Char)this.c);
						goto octalTokenise;
					}
					throw new ParseError(this.line, this.column, "Unexpected character: " + (Char)this.c);
			}

			hexTokenise: // have to take care of this :(
			this.c = this.reader.Read();
			this.UpdatePos(this.c);
			// Input ending right after "0x" raises EndOfStreamException.
			if (this.c == -1) {
				this.EOF = true;
				throw new EndOfStreamException("Unexpected end of stream inside a token");
			}
			// The first hex digit is required, so "0x," raises ParseError.
			if ((this.c >= '0' && this.c <= '9') || (this.c >= 'a' && this.c <= 'f') || (this.c >= 'A' && this.c <= 'F')) {
				this.Put((Char)this.c);
			} else {
				throw new ParseError(this.line, this.column, "Unexpected character: " + (Char)this.c);
			}

		    // The remaining hex digits run until a delimiter or end of input; "0x1Fg" raises
		    // ParseError at the g.
		    while (true) {
		        this.c = this.reader.Read();
		        this.UpdatePos(this.c);

		        switch (this.c) {
		            case -1:
                        this.EOF = true;
		                return;
		            case 9:
		            case 10:
		            case 13:
                    case 58:
                    case 32:
                    case 44:
                    case 123:
                    case 125:
                    case 93:
		            case 91:
                        return; // Ok, Token stored
		            default:
		                if ((this.c >= '0' && this.c <= '9') || (this.c >= 'a' && this.c <= 'f') || (this.c >= 'A' && this.c <= 'F')) {
		                    this.Put((Char)this.c);
		                } else {
		                    throw new ParseError(this.line, this.column, "Unexpected character: " + (Char)this.c);
		                }
		                break;
		        }
            }

			octalTokenise:
			while (true) {
				this.c = this.reader.Read();
				this.UpdatePos(this.c);

			    switch (this.c) {
					case -1:
		                this.EOF = true;
						return;
                    case 9:
                    case 10:
                    case 13:
                    case 58:
                    case 32:
                    case 44:
					case 123: // {
					case 125: // }
					case 93: // ]
					case 91: // [
						return; // Ok, Token stored
					case 56: // 8
					case 57: // 9
						// An 8 or 9 turns the token into a Decimal, e.g. "0178".
						this.Put((Char)this.c);
						this.Current.Type = TokenType.Decimal;
						goto decimalTokenise;
				}

				// Any other character, '.' and 'e' included, raises ParseError, so "01.5" is
				// refused while "0.5" is read.
				if (this.c >= '0' && this.c <= '7') {
					this.Put((Char)this.c);
				} else {
					throw new ParseError(this.line, this.column, "Unexpected character: " + (Char)this.c);
				}
			}

			tokenisefloat:
			this.Put((Char)this.c);
			this.Current.Type = TokenType.Float;
			this.TokeniseFloat();
			return;

			decimalTokenise:
			this.TokeniseDecimal();
		}

		private void TokeniseNumber() {
			// c is '-' or a digit 1 to 9 and is kept as the first character.
			this.Begin(TokenType.Decimal, this.c);

			this.TokeniseDecimal();
		}

		private void TokeniseDecimal() {
			// Reads digits until something else; the characters already in the buffer start the
			// token.
			while (true) {
				this.c = this.reader.Read();
				this.UpdatePos(this.c);

			    if (this.c < 0) {
		            // End of input ends the token with whatever was read so far.
		            this.EOF = true;
			        return;
			    }

				if (this.c >= '0' && this.c <= '9') {
					this.Put((Char)this.c);
					continue;
				}
				break;
			}

		    // A delimiter ends the token and stays in c for the next token.
		    switch (this.c) {
                case 9:
                case 10:
                case 13:
                case 58:
                case 32:
                case 44:
                case 123:
                case 125:
                case 93:
                case 91:
		            // terminating characters
		            return;

                // "12.5" continues as a Float.
                case 46:
                    this.Put((Char)this.c);
                    this.Current.Type = TokenType.Float;
                    this.TokeniseFloat();
                    return;

		        // An exponent needs no dot: "12e3" becomes a Float.
		        case 69: // E
		        case 101: // e
                    this.Put((Char)this.c);
                    this.Current.Type = TokenType.Float;
                    this.TokeniseExponent();
                    return;
		        
                default:
		            // Anything else, as in "12a", raises ParseError.
		            throw new ParseError(this.line, this.column, "Unexpected character: " + (Char)this.c);
            }
		}

		private void TokeniseFloat() {
			// The buffer ends with a dot, and the next character must be a digit or an exponent
			// letter: "1.e5" is read, "1." at end of input raises EndOfStreamException and "1.,"
			// raises ParseError.
			this.c = this.reader.Read();
			this.UpdatePos(this.c);

			switch (this.c) {
				case 69: // E
				case 101: // e
                    this.Put((Char)this.c);
                    this.Current.Type = TokenType.Float;
                    this.TokeniseExponent();
                    return;
				case -1:
                    this.EOF = true;
				    throw new EndOfStreamException("Unexpected end of stream inside a token");
			}
			
		    // The first fraction digit is required.
		    if (this.c >= '0' && this.c <= '9') {
                this.Put((Char)this.c);
		    } else {
				throw new ParseError(this.line, this.column, "Unexpected character: " + (Char)this.c);
			}

		    // Further fraction digits run until a delimiter, an exponent letter or end of input.
		    while (true) {
                this.c = this.reader.Read();
                this.UpdatePos(this.c);

		        if (this.c >= '0' && this.c <= '9') {
                    this.Put((Char)this.c);
		            continue;
		        }

		        switch (this.c) {
		            case -1:
		                this.EOF = true;
		                return;
		            case 9:
		            case 10:
		            case 13:
		            case 44:
		            case 32:
                    case 58:
                    case 123:
                    case 125:
                    case 93:
                    case 91:
		                return;

                    // "1.5e3" goes on into the exponent.
                    case 69:
		            case 101:
                        this.Put((Char)this.c);
                        this.Current.Type = TokenType.Float;
                        this.TokeniseExponent();
                        return;

		            default:
		                throw new ParseError(this.line, this.column, "Bad suffix on number: " + (Char)this.c);
		        }
            }
		}

		private void TokeniseExponent() {
            // The buffer ends with e or E when this starts.
            this.c = this.reader.Read();
		    this.UpdatePos(this.c);

		    switch (this.c) {
                // End of input or a delimiter straight after the e ends the token with the e as
                // its last character, e.g. "1e," gives Float "1e".
                case -1:
                    this.EOF = true;
                    return;
                case '-':
                case '+':
                    // A sign must be followed by a digit: "1e+5" is read, "1e+," raises "Digit
                    // expected".
                    this.Put((Char)this.c);
                    goto suffixdigit;
                case 9:
                case 10:
                case 13:
		        case 32:
                case 44:
                case 58:
                case 123:
                case 125:
                case 93:
                case 91:
		            return;
                default:
		            // A digit straight after the e starts the exponent digits without a sign.
		            if (this.c >= '0' && this.c <= '9') {
                        this.Put((Char)this.c);
                        goto suffixwholedigit;
		            }

		            throw new ParseError(this.line, this.column, "Bad suffix on number: " + (Char)this.c);
		    }
		    suffixdigit:
            this.c = this.reader.Read();
		    this.UpdatePos(this.c);

		    if (this.c >= '0' && this.c <= '9') {
                this.Put((Char)this.c);
		    } else {
                throw new ParseError(this.line, this.column, "Digit expected");
		    }

		    suffixwholedigit:
            while (true) {
                this.c = this.reader.Read();
		        this.UpdatePos(this.c);

		        if (this.c >= '0' && this.c <= '9') {
                    this.Put((Char)this.c);
		            continue;
		        }

		        switch (this.c) {
		            case -1:
		                this.EOF = true;
		                return;
		            case 9:
		            case 10:
		            case 13:
		            case 44:
		            case 32:
                    case 58:
		            case 123:
		            case 125:
		            case 93:
		            case 91:
		                return;
		        }
                
                throw new ParseError(this.line, this.column, "Bad suffix on number: " + (Char)this.c);
            }
		}

        private void TokeniseIdentifier() {
            // "true," gives an Identifier "true" and leaves the ',' in c; Underflow later turns
            // the word into its final type.
            this.Begin(TokenType.Identifier, this.c);

            while (true) {
                this.c = this.reader.Read();
                this.UpdatePos(this.c);

                if ((this.c >= 'a' && this.c <= 'z') || (this.c >= 'A' && this.c <= 'Z') || (this.c >= '0' && this.c <= '9') || this.c == '_') {
                    this.Put((Char)this.c);
                    continue;
                }

                switch (this.c) {
                    case -1:
                        this.EOF = true;
                        return;
                    case 9:
                    case 10:
                    case 13:
                    case 44:
                    case 32:
                    case 58:
                    case 123:
                    case 125:
                    case 93:
                    case 91:
                        return;
                }
                
                // A character that can neither continue a word nor end it, as in abc- or a quote
                // right after a word, raises ParseError.
                throw new ParseError(this.line, this.column, "Unexpected character: " + (Char)this.c);
            }
        }

		private void TokeniseSingleQuotedString() {
			// tokl starts at 0 so the quote is not part of the text; Line and Col are those of the
			// opening quote.
			this.tokl = 0;

			this.Current.Line = this.line;
			this.Current.Col = this.column;
			this.Current.Type = TokenType.String;

			nextchar:
			while (true) {
				this.c = this.reader.Read();
				this.UpdatePos(this.c);
				switch (this.c) {
					case -1:
		                this.EOF = true;
				        // A string still open at end of input raises EndOfStreamException.
				        throw new EndOfStreamException("Unexpected end of stream inside a token");
					// Only an unescaped single quote closes this string; a double quote inside it
					// is ordinary text.
					case 39:
						this.c = -1;
						return;
					case 92:
						goto Escapes;
					// A raw line break is refused, so a line break inside the string must be
					// written as an escape.
					case 10:
						throw new ParseError(this.line, this.column, "Unexpected line break inside a string");
					case 13:
						throw new ParseError(this.line, this.column, "Unexpected line break inside a string");
				}

				this.Put((Char)this.c);
			}

			Escapes:
			this.c = this.reader.Read();
			this.UpdatePos(this.c);

			switch (this.c) {
				case 92:
					this.Put('\\');
					break;
				case 116:
					this.Put('\t');
					break;
				case 114:
					this.Put('\r');
					break;
				case 110:
					this.Put('\n');
					break;
				case 98:
					this.Put('\b');
					break;
				case 102:
					this.Put('\f');
					break;
				case 39:
					this.Put('\'');
					break;
				case 34:
					this.Put('"');
					break;
				// A backslash followed by a line break is refused too, so strings cannot continue
				// onto the next line.
				case 10:
					throw new ParseError(this.line, this.column, "Unexpected line break inside a string");
				case 13:
					throw new ParseError(this.line, this.column, "Unexpected line break inside a string");
				case 117:
					// "\uXXXX"
					goto Unicode;
				// An unknown escape keeps the escaped character itself, so "\/" gives "/".
				default:
					this.Put((Char)this.c);
					break;
			}

			goto nextchar;

			// taking care again :f
			Unicode:
			this.c = this.reader.Read();
			this.UpdatePos(this.c);
			var ch0 = GetHex(this.c);

			if (ch0 < 0) {
				throw new ParseError(this.line, this.column, "Unexpected character: " + (Char)this.c);
			}

			this.c = this.reader.Read();
			this.UpdatePos(this.c);
			var ch1 = GetHex(this.c);

			if (ch1 < 0) {
				throw new ParseError(this.line, this.column, "Unexpected character: " + (Char)this.c);
			}

			this.c = this.reader.Read();
			this.UpdatePos(this.c);
			var ch2 = GetHex(this.c);

			if (ch2 < 0) {
				throw new ParseError(this.line, this.column, "Unexpected character: " + (Char)this.c);
			}

			this.c = this.reader.Read();
			this.UpdatePos(this.c);
			var ch3 = GetHex(this.c);

			if (ch3 < 0) {
				throw new ParseError(this.line, this.column, "Unexpected character: " + (Char)this.c);
			}

			this.Put((Char)((ch0 << 12) | (ch1 << 8) | (ch2 << 4) | ch3));
			goto nextchar;
		}

        /// <summary>
        /// The double-quoted twin of TokeniseSingleQuotedString. It uses the same escapes and
        /// rules, and only the closing quote differs.
        /// </summary>
        private void TokeniseDoubleQuotedString() {
			this.tokl = 0;

			this.Current.Line = this.line;
			this.Current.Col = this.column;
			this.Current.Type = TokenType.String;

			nextchar:
			while (true) {
				this.c = this.reader.Read();
				this.UpdatePos(this.c);
				switch (this.c) {
					case -1:
		                this.EOF = true;
				        throw new EndOfStreamException("Unexpected end of stream inside a token");
					// Only an unescaped double quote closes this string; a single quote inside it
					// is ordinary text.
					case 34:
						this.c = -1;
                        return;
					case 92:
						goto Escapes;
					case 10:
						throw new ParseError(this.line, this.column, "Unexpected line break inside a string");
					case 13:
						throw new ParseError(this.line, this.column, "Unexpected line break inside a string");
				}

				this.Put((Char)this.c);
			}

			Escapes:
			this.c = this.reader.Read();
			this.UpdatePos(this.c);

			switch (this.c) {
				case 92:
					this.Put('\\');
					break;
				case 116:
					this.Put('\t');
					break;
				case 114:
					this.Put('\r');
					break;
				case 110:
					this.Put('\n');
					break;
				case 98:
					this.Put('\b');
					break;
				case 102:
					this.Put('\f');
					break;
				case 39:
					this.Put('\'');
					break;
				case 34:
					this.Put('"');
					break;
				case 10:
				case 13:
					throw new ParseError(this.line, this.column, "Unexpected line break inside a string");
				case 117:
					// "\uXXXX"
					goto Unicode;
				default:
					this.Put((Char)this.c);
					break;
			}

			goto nextchar;

			// taking care again :f
			Unicode:
			this.c = this.reader.Read();
			this.UpdatePos(this.c);
			var ch0 = GetHex(this.c);

			if (ch0 < 0) {
				throw new ParseError(this.line, this.column, "Unexpected character: " + (Char)this.c);
			}

			this.c = this.reader.Read();
			this.UpdatePos(this.c);
			var ch1 = GetHex(this.c);

			if (ch1 < 0) {
				throw new ParseError(this.line, this.column, "Unexpected character: " + (Char)this.c);
			}

			this.c = this.reader.Read();
			this.UpdatePos(this.c);
			var ch2 = GetHex(this.c);

			if (ch2 < 0) {
				throw new ParseError(this.line, this.column, "Unexpected character: " + (Char)this.c);
			}

			this.c = this.reader.Read();
			this.UpdatePos(this.c);
			var ch3 = GetHex(this.c);

			if (ch3 < 0) {
				throw new ParseError(this.line, this.column, "Unexpected character: " + (Char)this.c);
			}

			this.Put((Char)((ch0 << 12) | (ch1 << 8) | (ch2 << 4) | ch3));
			goto nextchar;
        }

		private void UpdatePos(Int32 c) {
			switch (c) {
				case 10:
					this.column = 0;
					this.line++;
					break;
				case 13:
					break;
				default:
					this.column++;
					break;
			}
		}

		/// <summary>
		/// Value of a hex digit: 'c' (99) gives 12, 'F' (70) gives 15; any other value, -1
		/// included, gives -1.
		/// </summary>
		private static Int32 GetHex(Int32 c) {
		    if (c >= '0' && c <= '9') return c - 48;
		    if (c >= 'a' && c <= 'f') return c - (97 - 10);
		    if (c >= 'A' && c <= 'F') return c - (65 - 10);
		    return -1;
		}

		private void Put(Char ch) {
			// A token of exactly 262144 characters fits; the next character raises "Token too
			// long".
			if (this.tokl >= TOKEN_MAX) throw new ParseError(this.line, this.column, "Token too long");
			this.token[this.tokl++] = ch;
		}

		/// <summary>
		/// Starts a token whose first character is already known; no bounds check is needed because
		/// tokl was just reset to 0.
		/// </summary>
		private void Begin(TokenType type, Int32 c) {
			this.Current.Type = type;
			this.Current.Line = this.line;
			this.Current.Col = this.column;

			this.tokl = 0;
			this.token[this.tokl++] = (Char)c;
		}

		internal Token LastToken {
			get {
				// The newest token read, which may lie ahead of the cursor; when none has been
				// read, a default Token is returned.
				return this.Tokens.Count > 0 ? this.Tokens[this.Tokens.Count - 1] : new Token();
			}
		}

    }
}
