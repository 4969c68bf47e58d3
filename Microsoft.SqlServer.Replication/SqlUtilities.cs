/*
 * Splits T-SQL script text into batches at GO separator lines, rewrites double-quoted string
 * literals as single-quoted ones, and runs a caller's transaction delegate with retries on
 * deadlock. It also declares empty base types for work items and worker thread providers. The two
 * text types are character-by-character state machines that track single- and double-quoted
 * strings, bracketed identifiers and both comment styles. A GO or a double quote inside any of
 * these is left as it is. The transaction manager does its querying, rollback and logging through
 * the AgentCore it is given, and keeps a flag that decides whether a transaction left open may
 * later be committed.
 */
using System;
using System.Collections;
using System.Collections.Specialized; // HybridDictionary
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

using Microsoft.Win32;

using System.Data.SqlClient;

using System.Runtime.CompilerServices;

namespace Microsoft.SqlServer.Replication
{
    /// <summary>
    /// Makes the batch splitter usable in a foreach loop. Every enumerator it returns reads from
    /// the same reader, and an enumerator closes that reader when it reaches end of input.
    /// </summary>
    internal class TSQLBatchEnumeratorFactory : System.Collections.IEnumerable
    {
        
        /// <summary>
        /// States of the batch splitter. The G and GO states hold back a possible separator until
        /// the rest of its line shows whether it really is one. The Bare variants are used only at
        /// the start of a batch, where a GO line is dropped rather than ending a batch.
        /// </summary>
        private enum ParserState
        {
            StartOfLine     = 0,
            Normal          = 1,
            InSQuotedToken  = 2,
            InDQuotedToken  = 3,
            InBracketQuotedToken        = 4,
            SeenMatchingBracket         = 5, 
            SeenOneSlash                = 6, 
            InSlashStarComment          = 7,
            SeenStarInSlashStarComment  = 8, 
            SeenOneDash = 9, 
            InDashDashComment   = 10, 
            SeenLeadingG = 11, 
            SeenLeadingGO = 12,
            StartOfBatch        = 13,
            SeenBareLeadingG    = 14,
            SeenBareLeadingGO   = 15
        }
        
        /// <summary>
        /// Shared by every enumerator created from this factory; it is not copied.
        /// </summary>
        System.IO.TextReader    m_TSQLTextReader;
        
        private TSQLBatchEnumeratorFactory()
        {}
        
        public TSQLBatchEnumeratorFactory(System.IO.TextReader TSQLTextReader)
        {
            m_TSQLTextReader        = TSQLTextReader;
        }
        
        /// <summary>
        /// A new enumerator starts in StartOfBatch but continues from wherever the shared reader
        /// currently is.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return new TSQLBatchEnumerator(m_TSQLTextReader);
        }
        
        /// <summary>
        /// Forward-only enumerator whose Current is the text of one batch. Batch text keeps its
        /// newlines and excludes the GO line that ended it.
        /// </summary>
        private class TSQLBatchEnumerator : System.Collections.IEnumerator
        {
            private const int   cInitialGoBufferCapacity        = 10; // This is the initial size of the StringBuffer containing the possible GO separator.  The minimum size the StringBuffer can be is 2 ('g' and 'o'), and the maximum number of characters that can appear between the 'g' and the 'o' is unbounded.  I arbitrarily chose 10 as an initial size.
            
            System.IO.TextReader    m_TSQLTextReader;
            /// <summary>
            /// Set once the reader returns -1. The batch built during that same call can still be
            /// reported, so this flag alone does not end the enumeration.
            /// </summary>
            bool                    m_bReachedEndOfTextReader       = false;
            /// <summary>
            /// Set by the MoveNext call after input ran out; from then on Current throws.
            /// </summary>
            bool                    m_bReachedEndOfBatchEnumerator  = false;
        
            /// <summary>
            /// Null until the first MoveNext. A new builder is made for each batch, so a string
            /// taken from Current earlier is not affected.
            /// </summary>
            System.Text.StringBuilder   m_sbCurrentBatch;
            
#pragma warning disable 1591        // Though I could add comments for inline documentation, I opted not to since, on second thought, I think it's better to have this a private class, to enforce good coding practices
#pragma warning disable 219
            
            private TSQLBatchEnumerator()
            {}
#pragma warning restore 219
            
            public TSQLBatchEnumerator(System.IO.TextReader TSQLTextReader)
            {
                m_TSQLTextReader                = TSQLTextReader;
            }

            /// <summary>
            /// Rewinding is not supported because the reader has already been consumed and may be
            /// closed.
            /// </summary>
            public void Reset()
            {
                throw new System.InvalidOperationException("Internal error: TSQLBatchEnumerator cannot be reset.");
            }
            
            /// <summary>
            /// Chooses the state that follows an ordinary character in code: a newline opens a line
            /// where GO may appear, quote, bracket, slash and dash characters may start a token or
            /// comment, and anything else stays Normal.
            /// </summary>
            private ParserState DoDefaultStateTransition(char currentChar)
            {
                ParserState currentState = ParserState.Normal;
                switch(currentChar)
                {
                    case '\n':
                        currentState = ParserState.StartOfLine;
                        break;
                    case '\'':
                        currentState = ParserState.InSQuotedToken;
                        break;
                    case '\"':
                        currentState = ParserState.InDQuotedToken;
                        break;
                    case '[':
                        currentState = ParserState.InBracketQuotedToken;
                        break;
                    case '/':
                        currentState = ParserState.SeenOneSlash;
                        break;
                    case '-':
                        currentState = ParserState.SeenOneDash;
                        break;
                    default:
                        break;                        
                }
                return currentState;
            }
            
            /// <summary>
            /// Reads characters until a GO line or end of input. Each character is appended to the
            /// current batch unless a case skips it with continue. For "select 1\ngo\nselect 2" the
            /// first call yields "select 1\n" and the second yields "select 2\r\n".
            /// </summary>
            public bool MoveNext()
            {
                int                 iCurrentChar;
                char                cCurrentChar;
                // Remembers the case of the g that was read, so that if the line proves not to be
                // GO, the held-back letter is restored exactly as written.
                char                cFirstChar      = 'g';
                // Collects "go" and any breaking spaces after it. If a non-space character
                // follows, this text goes back into the batch; if a newline follows, it is dropped
                // together with the separator.
                System.Text.StringBuilder   sbPossibleEnd   = new System.Text.StringBuilder("", cInitialGoBufferCapacity);
                
                // The last batch was already returned, so this call only ends the enumeration.
                if (m_bReachedEndOfTextReader)
                {
                    m_bReachedEndOfBatchEnumerator  = true;
                    return false;
                }
                
                // StartOfBatch lets a GO line at the very start of a batch, including one right
                // after a previous separator, be discarded without returning an empty batch.
                ParserState         ps              = ParserState.StartOfBatch;
                m_sbCurrentBatch    = new System.Text.StringBuilder("", 2048);
                
                do
                {
                    iCurrentChar    = m_TSQLTextReader.Read();
                    // End of input is fed to the state machine as a newline, so a final line or a
                    // trailing GO is completed. The extra '\r' makes the batch end in "\r\n"; for
                    // example, "select 1" yields "select 1\r\n".
                    if (iCurrentChar == -1)
                    {
                        m_sbCurrentBatch.Append('\r');
                        cCurrentChar    = '\n';
                    }
                    else
                    {
                        cCurrentChar    = (char) iCurrentChar;
                    }
                    
                    switch (ps)
                    {
                        case ParserState.Normal : // Normal
                            ps  = DoDefaultStateTransition(cCurrentChar);
                            break;
                        case ParserState.StartOfLine : // Start of line
                            // A g at the start of a line is held back and not appended yet,
                            // because it may begin a GO separator.
                            if (cCurrentChar == 'g' || cCurrentChar == 'G') // 'g' or 'G'
                            {
                                cFirstChar  = cCurrentChar;
                                ps  = ParserState.SeenLeadingG;
                                continue;
                            }
                            // Empty lines should be skipped
                            else if (!Utilities.IsBreakingSpace(cCurrentChar)) 
                            {
                                ps  = DoDefaultStateTransition(cCurrentChar);
                            }
                            break;
                        // An escaped quote such as 'it''s' works without a separate state: the
                        // first quote returns to Normal, and DoDefaultStateTransition sends the
                        // second quote straight back into the string.
                        case ParserState.InSQuotedToken : // In SQuoted Token
                            if (cCurrentChar == '\'')
                            {
                                ps  = ParserState.Normal; // Normal;
                            }
                            break;
                        case ParserState.InDQuotedToken : // In DQuoted Token
                            if (cCurrentChar == '\"')
                            {
                                ps  = ParserState.Normal; // Normal;
                            }
                            break;
                        // Newlines inside a string or bracketed name never reach StartOfLine, so a
                        // GO on its own line inside them does not split the batch.
                        case ParserState.InBracketQuotedToken : // In Bracket Quoted Token
                            if (cCurrentChar == ']')
                            {
                                ps  = ParserState.SeenMatchingBracket; // SeenMatchingBracket;
                            }
                            break;
                        // Two closing brackets together are an escaped ']' inside the name, so the
                        // parser stays in the identifier; any other character ends the name and is
                        // handled as normal code.
                        case ParserState.SeenMatchingBracket : // SeenMatchingBracket
                            if (cCurrentChar == ']')
                            {
                                ps  = ParserState.InBracketQuotedToken; // InBracketQuotedToken;
                            }
                            else
                            {
                                ps  = DoDefaultStateTransition(cCurrentChar);
                            }
                            break;
                        // A slash not followed by '*' is an ordinary character and goes through
                        // the default transition. A newline here still leads to StartOfLine.
                        case ParserState.SeenOneSlash : // SeenOneSlash
                            if (cCurrentChar == '*')
                            {
                                ps  = ParserState.InSlashStarComment; // InSlashStartComment;
                            }
                            else
                            {
                                ps  = DoDefaultStateTransition(cCurrentChar);
                            }
                            break;
                        case ParserState.InSlashStarComment : // InSlashStarComment
                            if (cCurrentChar == '*')
                            {
                                ps  = ParserState.SeenStarInSlashStarComment; // SeenStarInSlashStarComment;
                            }
                            break;
                        case ParserState.SeenStarInSlashStarComment : // SeenStarInSlashStarComment
                            if (cCurrentChar == '/')
                            {
                                ps  = ParserState.Normal; // Normal;
                            }
                            // Not required in this algorithm, but included for correctness to account for '/**/'
                            else if (cCurrentChar != '*')
                            {
                                ps  = ParserState.InSlashStarComment; // InSlashStarComment;
                            }
                            break;
                        case ParserState.SeenOneDash : // SeenOneDash
                            if (cCurrentChar == '-')
                            {
                                ps  = ParserState.InDashDashComment; // InDashDashComment;
                            }
                            else
                            {
                                ps = DoDefaultStateTransition(cCurrentChar);
                            }
                            break;
                        // The newline that ends a line comment leads to StartOfLine, so a GO on
                        // the next line is found.
                        case ParserState.InDashDashComment : // InDashDashComment
                            if (cCurrentChar == '\n')
                            {
                                ps  = ParserState.StartOfLine; // StartOfLine;
                            }
                            break;
                        // Only a g followed directly by an o can begin a separator. For "gx", the
                        // held-back 'g' is appended and then 'x' is handled as normal code.
                        case ParserState.SeenLeadingG : // SeenLeadingG
                            if (cCurrentChar == 'o' || cCurrentChar == 'O') // 'o' or 'O'
                            {
                                sbPossibleEnd.Append(cFirstChar);
                                sbPossibleEnd.Append(cCurrentChar);
                                ps  = ParserState.SeenLeadingGO;
                                continue;
                            }
                            else
                            {
                                m_sbCurrentBatch.Append(cFirstChar);
                                ps  = DoDefaultStateTransition(cCurrentChar);
                            }
                            break;
                        case ParserState.SeenLeadingGO : // SeenLeadingGO
                            // The separator is complete. Its letters, trailing spaces and this
                            // newline are never added to the batch, and the next call starts a new
                            // one.
                            if (cCurrentChar == '\n')
                            {
                                return true; // We have the separator
                            }
                            else if (Utilities.IsBreakingSpace(cCurrentChar))
                            {
                                // Note we do not specifically check here that what we have is not simply
                                // an identifier beginning with 'go'
                                sbPossibleEnd.Append(cCurrentChar);
                                continue;
                            }
                            else
                            {
                                // The line only began with "go", so the held-back text goes back
                                // into the batch before the current character, keeping the
                                // original order.
                                m_sbCurrentBatch.Append(sbPossibleEnd.ToString());
                                sbPossibleEnd = new System.Text.StringBuilder("", cInitialGoBufferCapacity);
                                ps  = DoDefaultStateTransition(cCurrentChar);
                            }
                            break;
                        // Same as StartOfLine, except that a GO found from here starts the
                        // bare-separator states and does not end a batch.
                        case ParserState.StartOfBatch : // Start of Batch
                            if (cCurrentChar == 'g' || cCurrentChar == 'G') // 'g' or 'G'
                            {
                                cFirstChar  = cCurrentChar;
                                ps  = ParserState.SeenBareLeadingG;
                                continue; // Don't adjoin character to current batch
                            }
                            else if (!Utilities.IsBreakingSpace(cCurrentChar))
                            {
                                ps  = DoDefaultStateTransition(cCurrentChar);
                            }
                            break;
                        // Same as SeenLeadingG, but the result leads to the bare GO state.
                        case ParserState.SeenBareLeadingG : // SeenBareLeadingG
                            if (cCurrentChar == 'o' || cCurrentChar == 'O') // 'o' or 'O'
                            {
                                sbPossibleEnd.Append(cFirstChar);
                                sbPossibleEnd.Append(cCurrentChar);
                                ps  = ParserState.SeenBareLeadingGO;
                                continue;
                            }
                            else
                            {
                                m_sbCurrentBatch.Append(cFirstChar);
                                ps  = DoDefaultStateTransition(cCurrentChar);
                            }
                            break;
                        case ParserState.SeenBareLeadingGO : // SeenBareLeadingGO
                            // A GO at the start of a batch is dropped together with whatever
                            // leading spaces were appended before it, and parsing starts a new
                            // batch. No batch is returned. If this happens at end of input, the
                            // loop ends in StartOfBatch and the call returns false.
                            if (cCurrentChar == '\n')
                            {
                                ps  = ParserState.StartOfBatch; // StartOfBatch;
                                sbPossibleEnd = new System.Text.StringBuilder("", cInitialGoBufferCapacity);
                                m_sbCurrentBatch = new System.Text.StringBuilder("", 2048);
                                continue;
                            }
                            else if (Utilities.IsBreakingSpace(cCurrentChar))
                            {
                                // Note we do not specifically check here that what we have is not simply
                                // an identifier that begins with 'go'
                                // Note the case where we have a lead-in of something other than spaces, however
                                // such as 'go|no', .  In this case, when we run into the 'n', we append the
                                // sbPossibleEnd (i.e. 'go') to the current batch, and change states.
                                sbPossibleEnd.Append(cCurrentChar);
                                continue;
                            }
                            else
                            {
                                // Same recovery as for SeenLeadingGO: the held-back "go" text is
                                // put back and the current character is parsed normally.
                                m_sbCurrentBatch.Append(sbPossibleEnd.ToString());
                                sbPossibleEnd = new System.Text.StringBuilder("", cInitialGoBufferCapacity);
                                ps  = DoDefaultStateTransition(cCurrentChar);
                            }
                            break;
                    } // end 'switch'
                    // Reached by every character not skipped by continue, including the newline
                    // used for end of input.
                    m_sbCurrentBatch.Append(cCurrentChar);
                } while (iCurrentChar != -1); // -1 is when read hits end of stream
                
                // The batch built so far is still reported, but the next call returns false.
                m_bReachedEndOfTextReader   = true;
                //  close the reader
                m_TSQLTextReader.Close();


                // Input that ended in StartOfBatch, for example right after a bare GO line, gives
                // no further batch.
                if (ps != ParserState.StartOfBatch) // There was a partial batch at EOT.
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            
            public object Current
            {
                get
                {
                    // Throws before the first MoveNext and after the enumeration has ended. Each
                    // read builds a new string from the builder.
                    if (m_sbCurrentBatch == null || m_bReachedEndOfBatchEnumerator)
                    {
                        throw new System.InvalidOperationException();
                    }

                    // Generate a new string only when needed, as opposed to each time the batch is moved to the next one
                    return m_sbCurrentBatch.ToString();
                }
            }
#pragma warning restore 1591            // Missing XML Comment on enumerator methods
        }
    }
    /***************************************************************************************/
    /* private class DoubleToSingleQuoteDelimitedStringConverter
     *  This is a utility file to convert double-quote delimited strings
     *  to a format that SQLServer will accept. Other than doing that,
     *  the file input is identical to the file output.
     */
    internal class DoubleToSingleQuoteDelimitedStringConverter
    {
        /// <summary>
        /// Same structure as the batch splitter's states, plus SeenMatchingDQuote. There is no
        /// StartOfLine state, because this converter does not look for GO.
        /// </summary>
        private enum ParserState
        {
            Normal  = 0,
            InSQuotedToken  = 1,
            InDQuotedToken  = 2,
            SeenMatchingDQuote          = 3,
            InBracketQuotedToken        = 4,
            SeenMatchingBracket         = 5, 
            SeenOneSlash                = 6, 
            InSlashStarComment          = 7,
            SeenStarInSlashStarComment  = 8, 
            SeenOneDash = 9, 
            InDashDashComment = 10
        }

        /// <summary>
        /// Like the splitter's default transition, but it also rewrites an opening double quote
        /// into a single quote through the ref parameter, so the caller writes the converted
        /// character.
        /// </summary>
        private static ParserState DoDefaultStateTransition(ref char currentChar)
        {
            ParserState currentState = ParserState.Normal;
            switch(currentChar)
            {
                case '\'':
                    currentState = ParserState.InSQuotedToken;
                    break;
                case '\"':
                    currentState = ParserState.InDQuotedToken;
                    currentChar  = '\'';
                    break;
                case '[':
                    currentState = ParserState.InBracketQuotedToken;
                    break;
                case '/':
                    currentState = ParserState.SeenOneSlash;
                    break;
                case '-':
                    currentState = ParserState.SeenOneDash;
                    break;
                default:
                    break;                        
            }
            return currentState;
        }
        
        /// <summary>
        /// Copies input to output, changing only double-quoted strings. For "a""b'c" followed by a
        /// space, the output is 'a"b''c' followed by the space: the doubled double quote becomes
        /// one, the single quote inside is doubled, and the delimiters become single quotes.
        /// Neither stream is closed here.
        /// </summary>
        public static void DoConversion(System.IO.TextReader inputTextStream, System.IO.TextWriter outputTextStream)
        {  
            int iCurrentChar;
            
            ParserState  ps = ParserState.Normal;
            
            do
            {
                iCurrentChar    = inputTextStream.Read();
                char cCurrentChar;
                if (iCurrentChar == -1)
                {
                    // End of input is fed through the switch as a space so that a pending closing
                    // quote in SeenMatchingDQuote is still written. The space itself is not
                    // output.
                    cCurrentChar    = ' ';
                }
                else
                {
                    cCurrentChar    = (char) iCurrentChar;
                }

                switch(ps)
                {
                    case ParserState.Normal : // Normal
                        ps  = DoDefaultStateTransition(ref cCurrentChar);
                        break;
                    case ParserState.InSQuotedToken : // InSQuotedToken
                        if (cCurrentChar == '\'')
                        {
                            ps  = ParserState.Normal; // Normal;
                        }
                        break;
                    case ParserState.InDQuotedToken : // InDQuotedToken
                        if (cCurrentChar == '\"')
                        {
                            // A double quote may close the string or be the first half of an
                            // escaped pair. Nothing is written until the next character decides
                            // which.
                            ps  = ParserState.SeenMatchingDQuote; // SeenMatchingDQuote;
                            continue;
                        }
                        else
                        {
                            // A single quote inside the converted string is written twice, so it
                            // stays part of the single-quoted literal.
                            if (cCurrentChar == '\'')
                            {
                                 outputTextStream.Write('\'');
                            }
                        }
                        break;
                    case ParserState.SeenMatchingDQuote : // SeeMatchingDQuote
                        // A second double quote means an escaped quote; one '"' is written and the
                        // string continues.
                        if (cCurrentChar == '\"')
                        {
                            ps              = ParserState.InDQuotedToken; // InDQuotedToken;
                        }
                        else
                        {
                            // The string has ended, so the closing single quote is written before
                            // the character that follows it is handled as normal code.
                            outputTextStream.Write('\'');
                            ps              = DoDefaultStateTransition(ref cCurrentChar);
                        }
                        break;
                    case ParserState.InBracketQuotedToken : // InBracketQuotedToken
                        if (cCurrentChar == ']')
                        {
                            ps  = ParserState.SeenMatchingBracket; // SeenMatchingBracket;
                        }
                        break;
                    case ParserState.SeenMatchingBracket : // SeenMatchingBracket
                        if (cCurrentChar == ']')
                        {
                            ps  = ParserState.InBracketQuotedToken; // InBracketQuotedToken
                        }
                        else
                        {
                            ps  = DoDefaultStateTransition(ref cCurrentChar);
                        }
                        break;
                    case ParserState.SeenOneDash : // SeenOneDash
                        if (cCurrentChar == '-')
                        {
                            ps  = ParserState.InDashDashComment; // InDashDashComment;
                        }
                        else
                        {
                            ps = DoDefaultStateTransition(ref cCurrentChar);
                        }
                        break;
                    // The line comment ends at a newline, and the newline itself is copied
                    // through.
                    case ParserState.InDashDashComment : // InDashDashComment
                        if (cCurrentChar == '\n')
                        {
                            ps  = ParserState.Normal; // Normal
                        }
                        break;
                    case ParserState.SeenOneSlash : // SeenOneSlash
                        if (cCurrentChar == '*')
                        {
                            ps  = ParserState.InSlashStarComment; // InSlashStartComment;
                        }
                        else
                        {
                            ps  = DoDefaultStateTransition(ref cCurrentChar);
                        }
                        break;
                    case ParserState.InSlashStarComment : // InSlashStarComment
                        if (cCurrentChar == '*')
                        {
                            ps  = ParserState.SeenStarInSlashStarComment; // SeenStarInSlashStarComment;
                        }
                        break;
                    case ParserState.SeenStarInSlashStarComment : // SeenStarInSlashStarComment
                        if (cCurrentChar == '/')
                        {
                            ps  = ParserState.Normal; // Normal;
                        }
                        // Not required in this algorithm, but included for correctness to account for '/**/'
                        else if (cCurrentChar != '*')
                        {
                            ps  = ParserState.InSlashStarComment; // InSlashStarComment;
                        }
                        break;
                }
                // Skips only the space used for end of input; every character read is written,
                // possibly after changes made above.
                if (iCurrentChar != -1)
                {
                    outputTextStream.Write(cCurrentChar);
                }
            } while(iCurrentChar != -1); // -1 is when read hits end of stream
        }
    }
    /***************************************************************************/
    /* Class RetryableSqlServerTransactionManager
     *  Runs a transaction delegate, retrying it when a deadlock is encountered.
     */
    internal struct RetryableSqlServerTransactionManager
    {
        /// <summary>
        /// Used by the constructors that take no deadlock callback, so ExecuteTransaction can
        /// always call the callback without a null check.
        /// </summary>
        static private void NoOp(int retryDelay)
        {
           // Nothing to do
        }

        static private DeadlockEncounteredDelegate    NoOpDeadlockEncounteredDelegate 
             = new DeadlockEncounteredDelegate(NoOp);
        
        /// <summary>
        /// Total number of attempts. With 20, the first 19 deadlocks are retried and the 20th is
        /// rethrown.
        /// </summary>
        internal const int cDefaultDeadlockRetryCount      = 20;
        /// <summary>
        /// Milliseconds passed to the deadlock callback and to Thread.Sleep between attempts.
        /// </summary>
        internal const int cDefaultDeadlockRetryDelay      = 5000; // 5 secs
        
        internal delegate void DeadlockEncounteredDelegate(int retryDelay);
        internal delegate void TransactionDelegate(SqlConnection connection);

        private int m_DeadlockRetryCount;
        private TransactionDelegate m_TransactionDelegate;
        private DeadlockEncounteredDelegate m_DeadlockEncounteredDelegate;
        private int m_DeadlockRetryDelay;
        private SqlConnection m_Connection;
        private AgentCore m_AgentCore;
        /// <summary>
        /// True only after this instance's own COMMIT succeeds. Each new attempt resets it, and it
        /// stays false when the transaction is left open.
        /// </summary>
        private bool m_bTransactionCommitted;

        /// <summary>
        /// Defaults to 20 attempts and a 5000 ms delay. Every constructor rejects null delegates,
        /// connection and agent core. Only a negative count or delay is rejected, so zero is
        /// allowed.
        /// </summary>
        public RetryableSqlServerTransactionManager(TransactionDelegate transactionDelegate, DeadlockEncounteredDelegate deadlockEncounteredDelegate, SqlConnection connection, AgentCore agentCore)
        {
            if (transactionDelegate == null)
            {
                throw new ArgumentNullException("transactionDelegate");
            }

            if (deadlockEncounteredDelegate == null)
            {
                throw new ArgumentNullException("deadlockEncounteredDelegate");
            }

            if (connection == null)
            {
                throw new System.ArgumentNullException("connection");
            }
            
            if (agentCore == null)
            {
                throw new ArgumentNullException("agentCore");
            }

        
            m_DeadlockRetryCount = cDefaultDeadlockRetryCount;
            m_TransactionDelegate = transactionDelegate;
            m_DeadlockEncounteredDelegate = deadlockEncounteredDelegate;
            m_DeadlockRetryDelay = cDefaultDeadlockRetryDelay;
            m_Connection = connection;
            m_AgentCore = agentCore;
            m_bTransactionCommitted = false;
        }
        
        /// <summary>
        /// Caller-chosen delay, default attempt count. A delay of 0 retries without waiting.
        /// </summary>
        public RetryableSqlServerTransactionManager(TransactionDelegate transactionDelegate, DeadlockEncounteredDelegate deadlockEncounteredDelegate, int deadlockRetryDelay, SqlConnection connection, AgentCore agentCore)
        {
            if (transactionDelegate == null)
            {
                throw new ArgumentNullException("transactionDelegate");
            }

            if (deadlockEncounteredDelegate == null)
            {
                throw new ArgumentNullException("deadlockEncounteredDelegate");
            }

            if (deadlockRetryDelay < 0)
            {
                throw new System.ArgumentException("deadlockRetryDelay < 0");
            }
            
            if (connection == null)
            {
                throw new System.ArgumentNullException("connection");
            }

            if (agentCore == null)
            {
                throw new ArgumentNullException("agentCore");
            }
            
            m_DeadlockRetryCount = cDefaultDeadlockRetryCount;
            m_TransactionDelegate = transactionDelegate;
            m_DeadlockEncounteredDelegate = deadlockEncounteredDelegate;
            m_DeadlockRetryDelay = deadlockRetryDelay;
            m_Connection = connection;
            m_AgentCore = agentCore;
            m_bTransactionCommitted = false;
        }
        
        /// <summary>
        /// Caller chooses both the count and the delay. A count of 0 or 1 still allows one attempt,
        /// because the first deadlock already reaches the limit.
        /// </summary>
        public RetryableSqlServerTransactionManager(int deadlockRetryCount, TransactionDelegate transactionDelegate, DeadlockEncounteredDelegate deadlockEncounteredDelegate, int deadlockRetryDelay, SqlConnection connection, AgentCore agentCore)
        {
            if (deadlockRetryCount < 0)
            {
                throw new System.ArgumentException("deadlockRetryCount < 0");
            }

            if (transactionDelegate == null)
            {
                throw new ArgumentNullException("transactionDelegate");
            }

            if (deadlockEncounteredDelegate == null)
            {
                throw new ArgumentNullException("deadlockEncounteredDelegate");
            }

            if (deadlockRetryDelay < 0)
            {
                throw new System.ArgumentException("deadlockRetryDelay < 0");
            }
            
            if (connection == null)
            {
                throw new System.ArgumentNullException("connection");
            }
            
            if (agentCore == null)
            {
                throw new ArgumentNullException("agentCore");
            }

            m_DeadlockRetryCount = deadlockRetryCount;
            m_TransactionDelegate = transactionDelegate;
            m_DeadlockEncounteredDelegate = deadlockEncounteredDelegate;
            m_DeadlockRetryDelay = deadlockRetryDelay;
            m_Connection = connection;
            m_AgentCore = agentCore;
            m_bTransactionCommitted = false;
        }
        
        /// <summary>
        /// Caller-chosen count, with the default 5000 ms delay.
        /// </summary>
        public RetryableSqlServerTransactionManager(int deadlockRetryCount, TransactionDelegate transactionDelegate, DeadlockEncounteredDelegate deadlockEncounteredDelegate, SqlConnection connection, AgentCore agentCore)
        {
            if (deadlockRetryCount < 0)
            {
                throw new System.ArgumentException("deadlockRetryCount < 0");
            }

            if (transactionDelegate == null)
            {
                throw new ArgumentNullException("transactionDelegate");
            }

            if (deadlockEncounteredDelegate == null)
            {
                throw new ArgumentNullException("deadlockEncounteredDelegate");
            }

            if (connection == null)
            {
                throw new System.ArgumentNullException("connection");
            }
            
            if (agentCore == null)
            {
                throw new ArgumentNullException("agentCore");
            }

            m_DeadlockRetryCount = deadlockRetryCount;
            m_TransactionDelegate = transactionDelegate;
            m_DeadlockEncounteredDelegate = deadlockEncounteredDelegate;
            m_DeadlockRetryDelay = cDefaultDeadlockRetryDelay;
            m_Connection = connection;
            m_AgentCore = agentCore;
            m_bTransactionCommitted = false;
        }
        
        /// <summary>
        /// No callback is given, so the static no-op delegate is used and only the log and the
        /// sleep mark a deadlock.
        /// </summary>
        public RetryableSqlServerTransactionManager(TransactionDelegate transactionDelegate, SqlConnection connection, AgentCore agentCore)
        {
            if (transactionDelegate == null)
            {
                throw new ArgumentNullException("transactionDelegate");
            }

            if (connection == null)
            {
                throw new System.ArgumentNullException("connection");
            }
            
            if (agentCore == null)
            {
                throw new ArgumentNullException("agentCore");
            }

            m_DeadlockRetryCount = cDefaultDeadlockRetryCount;
            m_TransactionDelegate = transactionDelegate;
            m_DeadlockEncounteredDelegate = NoOpDeadlockEncounteredDelegate;
            m_DeadlockRetryDelay = cDefaultDeadlockRetryDelay;
            m_Connection = connection;
            m_AgentCore = agentCore;
            m_bTransactionCommitted = false;
        }
        
        /// <summary>
        /// No callback, caller-chosen count, default delay.
        /// </summary>
        public RetryableSqlServerTransactionManager(int deadlockRetryCount, TransactionDelegate transactionDelegate, SqlConnection connection, AgentCore agentCore)
        {
            if (deadlockRetryCount < 0)
            {
                throw new System.ArgumentException("deadlockRetryCount < 0");
            }

            if (transactionDelegate == null)
            {
                throw new ArgumentNullException("transactionDelegate");
            }

            if (connection == null)
            {
                throw new System.ArgumentNullException("connection");
            }
            
            if (agentCore == null)
            {
                throw new ArgumentNullException("agentCore");
            }
            
            m_DeadlockRetryCount = deadlockRetryCount;
            m_TransactionDelegate = transactionDelegate;
            m_DeadlockEncounteredDelegate = NoOpDeadlockEncounteredDelegate;
            m_DeadlockRetryDelay = cDefaultDeadlockRetryDelay;
            m_Connection = connection;
            m_AgentCore = agentCore;
            m_bTransactionCommitted = false;
        }
        
        /// <summary>
        /// No callback, caller-chosen delay, default count.
        /// </summary>
        public RetryableSqlServerTransactionManager(TransactionDelegate transactionDelegate, int deadlockRetryDelay, SqlConnection connection, AgentCore agentCore)
        {
            if (transactionDelegate == null)
            {
                throw new ArgumentNullException("transactionDelegate");
            }

            if (deadlockRetryDelay < 0)
            {
                throw new System.ArgumentException("deadlockRetryDelay < 0");
            }
            
            if (connection == null)
            {
                throw new System.ArgumentNullException("connection");
            }

            if (agentCore == null)
            {
                throw new ArgumentNullException("agentCore");
            }
            
            m_DeadlockRetryCount = cDefaultDeadlockRetryCount;
            m_TransactionDelegate = transactionDelegate;
            m_DeadlockEncounteredDelegate = NoOpDeadlockEncounteredDelegate;
            m_DeadlockRetryDelay = deadlockRetryDelay;
            m_Connection = connection;
            m_AgentCore = agentCore;
            m_bTransactionCommitted = false;
        }
        
        /// <summary>
        /// No callback; caller chooses both the count and the delay.
        /// </summary>
        public RetryableSqlServerTransactionManager(int deadlockRetryCount, TransactionDelegate transactionDelegate, int deadlockRetryDelay, SqlConnection connection, AgentCore agentCore)
        {
            if (deadlockRetryCount < 0)
            {
                throw new System.ArgumentException("deadlockRetryCount < 0");
            }

            if (transactionDelegate == null)
            {
                throw new ArgumentNullException("transactionDelegate");
            }

            if (deadlockRetryDelay < 0)
            {
                throw new System.ArgumentException("deadlockRetryDelay < 0");
            }
            
            if (connection == null)
            {
                throw new System.ArgumentNullException("connection");
            }

            if (agentCore == null)
            {
                throw new ArgumentNullException("agentCore");
            }
            
            m_DeadlockRetryCount = deadlockRetryCount;
            m_TransactionDelegate = transactionDelegate;
            m_DeadlockEncounteredDelegate = NoOpDeadlockEncounteredDelegate;
            m_DeadlockRetryDelay = deadlockRetryDelay;
            m_Connection = connection;
            m_AgentCore = agentCore;
            m_bTransactionCommitted = false;
        }
        
        
        /// <summary>
        /// The connection every statement and the delegate run on; this type never opens or closes
        /// it.
        /// </summary>
        public SqlConnection Connection 
        {
            get
            {
                return m_Connection;
            }
        }
        /// <summary>
        /// Runs the delegate in a transaction and commits it.
        /// </summary>
        public void ExecuteTransaction()
        {
            ExecuteTransaction(false);
        }
        
        /// <summary>
        /// Each attempt begins a READ COMMITTED transaction on the connection, runs the delegate,
        /// and commits unless the transaction is to be left open. Only SqlDeadlockException causes
        /// a retry: the transaction is rolled back, logged, the callback is told the delay, and the
        /// thread sleeps. Any other exception leaves needsRollback set, so the finally block rolls
        /// back before the exception propagates.
        /// </summary>
        public void ExecuteTransaction(bool bLeaveTransactionOpen)
        {
            int iAttempt            = 0;
            bool needsRollback      = false;            
            try
            {
                while (true)
                {
                    try
                    {
                        // The isolation level is set in the same batch as BEGIN, so each retry
                        // starts with the same level whatever the delegate changed.
                        ExecuteAdHocQueryDiscardResults("SET TRANSACTION ISOLATION LEVEL READ COMMITTED;BEGIN TRANSACTION", m_Connection);
                        m_bTransactionCommitted    = false;
                        // Set only after BEGIN has run. A failure before the first BEGIN therefore
                        // causes no rollback.
                        needsRollback = true;
                                    
                        // The delegate must use the given connection. Statements it runs elsewhere
                        // are not part of this transaction.
                        m_TransactionDelegate(m_Connection);
                
                        // When left open, the caller must later call CommitOutstandingTransaction,
                        // or the transaction stays open on the connection.
                        if (!bLeaveTransactionOpen)
                        {
                            ExecuteAdHocQueryDiscardResults("COMMIT TRANSACTION", m_Connection);
                            m_bTransactionCommitted    = true;
                        }
                        needsRollback = false;
                        break;
                    }
                    catch (SqlDeadlockException e)
                    {
                        // Stays true, so if the exception is rethrown below, the finally block
                        // issues another DoSafeRollback after this one.
                        needsRollback = true;
                        iAttempt++;
                        DoSafeRollback(m_Connection);
                        LogMessage(e);
                        if (iAttempt >= m_DeadlockRetryCount) // If this call is the last allowed attempt, we can rethrow the exception to the caller
                        {
                            throw; // rethrow the same exception
                        }
                        else // ...else, we simply log the deadlock to the various consoles we have, wait, and let iteration continue
                        {
                            // The callback runs before the sleep and is given the same delay. If
                            // it throws, the loop stops and the finally block rolls back.
                            m_DeadlockEncounteredDelegate(m_DeadlockRetryDelay);
                            System.Threading.Thread.Sleep(m_DeadlockRetryDelay);
                        }
                    }
                }
             }
             finally
             {
                // Reached on success with needsRollback false, on a rethrown deadlock, and on any
                // other exception.
                if (needsRollback)
                {
                    DoSafeRollback(m_Connection);
                }
             }
        }

        /// <summary>
        /// Commits a transaction left open by ExecuteTransaction(true). It throws if this instance
        /// has already committed. It does not check that a transaction was begun at all.
        /// </summary>
        public void CommitOutstandingTransaction()
        {
            if (m_bTransactionCommitted)
            {
                throw new System.InvalidOperationException("m_bTransactionCommitted must not be true.");
            }
            
            ExecuteAdHocQueryDiscardResults("COMMIT TRANSACTION", m_Connection);
            m_bTransactionCommitted = true;
        }

        /// <summary>
        /// These helpers forward to the AgentCore passed to the constructor; any error handling or
        /// logging is done there.
        /// </summary>
        private int ExecuteAdHocQueryDiscardResults(string strQuery, SqlConnection connection)
        {
            return m_AgentCore.ExecuteAdHocQueryDiscardResults(strQuery, connection);
        }

        private void DoSafeRollback(SqlConnection connection)
        {
            m_AgentCore.DoSafeRollback(connection);
        }
        
        private void LogMessage(Exception e)
        {
            m_AgentCore.LogMessage(e);
        }
    }
    /// <summary>
    /// Empty base for objects passed to BaseWorkerThreadProvider.DoWork. The protected constructor
    /// means only derived types can be created.
    /// </summary>
    internal abstract class WorkItem
     {
        protected WorkItem()
        {}
     }
     /// <summary>
     /// Base for providers that run work items. Subclasses must supply DoWork and AgentCore;
     /// Initialize and Dispose do nothing unless overridden.
     /// </summary>
     internal abstract class BaseWorkerThreadProvider : IWorkerThreadProvider, IDisposable
    {
        public abstract void DoWork(WorkItem workItem);
        public abstract AgentCore AgentCore { get; }

        /// <summary>
        /// No-op by default, so a subclass needs to override it only if it has setup to do.
        /// </summary>
        public virtual void Initialize()
        {
        }

        protected BaseWorkerThreadProvider()
        {
        }

        /// <summary>
        /// No-op by default. Override it to release what the subclass owns.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
