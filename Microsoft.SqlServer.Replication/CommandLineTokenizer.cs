using System;
using System.Collections;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;

namespace Microsoft.SqlServer.Replication
{
    #region CommandLineTokenizer
    /// <summary>
    /// Splits a command line into arguments using a per-character state machine. An argument is a
    /// bare word, a double-quoted string or a square-bracketed string. Quoted and bracketed forms
    /// may contain spaces, and their delimiters are dropped.
    /// </summary>
    internal class CommandLineTokenizer
    {
        #region private constructors
        /// <summary>
        /// Only static methods are exposed, so no instance is ever created.
        /// </summary>
        private CommandLineTokenizer(){}
        #endregion

        #region public static methods
        public static ArrayList ParseCommandLine()
        {
            // Environment.CommandLine includes the program name, so that name comes back as the
            // first token.
            return ParseCommandLine(Environment.CommandLine);
        }

        /// <summary>
        /// An empty or all-whitespace line yields an empty list. Malformed input throws
        /// InvalidCommandSyntaxException carrying the line with a ^ inserted before the offending
        /// character.
        /// </summary>
        public static ArrayList ParseCommandLine(String strCommandLine)
        {
            ArrayList arlTokenized = new ArrayList();
            StringBuilder sbCurrentToken = null;

            int nCount;
            char chCurrentChar;

            ParserState State = ParserState.NotInArgument;

            for (nCount = 0; nCount < strCommandLine.Length; nCount++) 
            {
                chCurrentChar = strCommandLine[nCount];

                switch(State)
                {
                    case ParserState.NotInArgument:
                        //not InDQuoteArgument because by default we're not.  A " invokes this state.
                        if(chCurrentChar == '[')
                        {
                            // The token starts empty because delimiters are not kept, so [] or ""
                            // yields an empty-string argument.
                            sbCurrentToken = new StringBuilder();
                            State = ParserState.InSquareBracketArgument;
                        }
                        else if (chCurrentChar == '"')
                        {
                            sbCurrentToken = new StringBuilder();
                            State = ParserState.InDQuoteArgument;
                        }
                        else if(!Utilities.IsBreakingSpace(chCurrentChar)) //means we DID see a token.
                        {
                            sbCurrentToken = new StringBuilder(chCurrentChar.ToString(CultureInfo.CurrentCulture));
                            State = ParserState.InBareArgument;
                        }

                        break;
                    
                    case ParserState.InBareArgument:
                        // Delimiters may only open a token, so a"b or a[b throws here.
                        if((chCurrentChar == '[') || (chCurrentChar == ']') || 
                            (chCurrentChar == '"'))//a bareword can't have a quote in it.  If it started the token with a ", it wouldn't be a bareword.
                        {
                            throw new InvalidCommandSyntaxException(strCommandLine.Insert(nCount, "^"));
                        }
                        else if(!Utilities.IsBreakingSpace(chCurrentChar))
                        {
                            sbCurrentToken.Append(chCurrentChar); //stick the token in there
                        }
                        else
                        {
                            arlTokenized.Add(sbCurrentToken.ToString());//end of your token, buddy.
                            sbCurrentToken = null;
                            State = ParserState.NotInArgument; //look for another one.
                        }
                        
                        break;

                    case ParserState.InDQuoteArgument:
                        
                        if(chCurrentChar == '"')
                        {
                            // This is not yet the end of the token. A second quote immediately
                            // after it stands for one literal quote.
                            State = ParserState.SeenMatchingDQuote;
                        }
                        else
                        {
                            sbCurrentToken.Append(chCurrentChar);
                        }
                        break;
                    
                    case ParserState.InSquareBracketArgument:
                        if(chCurrentChar == ']')
                        {
                            // This is not yet the end of the token. A second ] immediately after
                            // it stands for one literal ].
                            State = ParserState.SeenMatchingSquareBracket;
                        }
                        else
                        {
                            sbCurrentToken.Append(chCurrentChar);
                        }

                        break;
                    
                    //now comes what happens when you see a matching quote.  This basically lets you get away with Remove="One""Two" Add="Three" - not fantastic style, but works.
                    //also needed if you end a quoted string, but it's not the last string on the command line.
                    case ParserState.SeenMatchingDQuote:
                        // A doubled closing delimiter is an escape. For example, "a""b" yields
                        // a"b, and [x]]y] yields x]y.
                        if((chCurrentChar == '"'))
                        {
                            //stash your own.
                            sbCurrentToken.Append(chCurrentChar);
                            State = ParserState.InDQuoteArgument;
                        }
                        else if (Utilities.IsBreakingSpace(chCurrentChar))
                        {
                            arlTokenized.Add(sbCurrentToken.ToString());//EOT? add it.
                            State = ParserState.NotInArgument;
                        }
                        else
                        {
                            // A closing delimiter must be followed by whitespace or the end of
                            // input, so "a"b throws.
                            throw new InvalidCommandSyntaxException(strCommandLine.Insert(nCount, "^"));
                        }
                        
                        break;

                    case ParserState.SeenMatchingSquareBracket:
                    
                        if((chCurrentChar == ']'))
                        {
                            //stash your own.
                            sbCurrentToken.Append(chCurrentChar);
                            State = ParserState.InSquareBracketArgument;
                        }
                        else if (Utilities.IsBreakingSpace(chCurrentChar))
                        {
                            arlTokenized.Add(sbCurrentToken.ToString());//EOT? add it.
                            State = ParserState.NotInArgument;
                        }
                        else
                        {
                            throw new InvalidCommandSyntaxException(strCommandLine.Insert(nCount, "^"));
                        }
                        
                        break;
                }
            }

            // At end of input, a finished token that is still pending gets added. An unclosed
            // quote or bracket falls to default and throws; nCount then equals the length, so the
            // ^ lands at the very end.
            switch(State)
            {
                //if by the end of the stream I still have something in the token, add it to the return list finally.
                case ParserState.InBareArgument:
                case ParserState.SeenMatchingDQuote:
                case ParserState.SeenMatchingSquareBracket:
                    arlTokenized.Add(sbCurrentToken.ToString()); //add the final.
                    State = ParserState.NotInArgument;
                    return arlTokenized;

                default:
                    throw new InvalidCommandSyntaxException(strCommandLine.Insert(nCount, "^"));

                case ParserState.NotInArgument:
                    return arlTokenized;
            }
        }
        #endregion
        #region types
        private enum ParserState
        {
            NotInArgument,
            InBareArgument,
            InDQuoteArgument,
            InSquareBracketArgument,
            SeenMatchingDQuote,
            SeenMatchingSquareBracket,
        }
        #endregion //types
    }
    #endregion
}
