using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;

namespace Nimbus
{
    /// <summary>
    /// Class that holds parsers until their job is done and then they are removed
    /// </summary>
    public class ParserContainer
    {
        private List<Parser> ParserList { get; set; }

        protected IByteParser ByteParser { get; set; }

        /// <summary>
        /// Holds the partial line between calls to Parse. Only Parse and AddParser(IByteParser) use
        /// it.
        /// </summary>
        private String Row;

        /// <summary>
        /// Guards ParserList and ByteParser. The Add and Remove methods wait up to one second for
        /// it, then return false without changing anything.
        /// </summary>
        private Object thisLock;

        /// <summary>
        /// Public constructor
        /// </summary>
        public ParserContainer()
        {
            ParserList = new List<Parser>();
            Row = String.Empty;
            thisLock = new Object();
        }

        /// <summary>
        /// Public method for adding a parser to the list
        /// </summary>
        /// <param name="newParser"></param>
        /// <returns></returns>
        public bool AddParser(Parser newParser)
        {
            //Returns true if the lock was attained
            if (Monitor.TryEnter(thisLock, TimeSpan.FromMilliseconds(1000)))
            {
                try
                {
                    ParserList.Add(newParser);
                }
                finally
                {
                    Monitor.Exit(thisLock);
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Public method for adding a parser to the container
        /// </summary>
        /// <param name="parser"></param>
        /// <returns></returns>
        public bool AddParser(IByteParser parser)
        {
            
            if(Monitor.TryEnter(thisLock, TimeSpan.FromMilliseconds(1000)))
            {
                try
                {
                    ByteParser = parser;
                    // A new byte parser starts from an empty line, so half-built text from an
                    // earlier one is not mixed in.
                    Row = String.Empty;
                }
                finally
                {
                    Monitor.Exit(thisLock);
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Public method for removing a parser from the list
        /// </summary>
        /// <param name="parserToBeRemoved"></param>
        /// <returns></returns>
        public bool RemoveParser(Parser parserToBeRemoved)
        {
            if (Monitor.TryEnter(thisLock, TimeSpan.FromMilliseconds(1000)))
            {
                try
                {
                    ParserList.Remove(parserToBeRemoved);
                }
                finally
                {
                    Monitor.Exit(thisLock);
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Public method for removing a parser from the list
        /// </summary>
        /// <param name="parser"></param>
        /// <returns></returns>
        public bool RemoveParser(IByteParser parser)
        {
            if (Monitor.TryEnter(thisLock, TimeSpan.FromMilliseconds(1000)))
            {
                try
                {
                    // Clears only when the given parser is the current one, and still returns true
                    // when it is not.
                    if (ByteParser == parser)
                        ByteParser = null;
                }
                finally
                {
                    Monitor.Exit(thisLock);
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Public method for calling all parsers currently in the container with the input
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        //Parses the input into the parser container
        public String Parse(Byte input)
        {
            // The byte parser sees every byte first. When it returns false, the byte is dropped
            // and the partial line is discarded.
            lock(thisLock)
            {
                if (ByteParser != null)
                {
                    if (!ByteParser.ParseCharacter(input))
                    {
                        Row = String.Empty;
                        return string.Empty;
                    }
                }
            }
                       

            // Each byte becomes one char, so this assumes single-byte text. A line ends once the
            // platform newline, "\r\n" on Windows, has been collected.
            Row += Convert.ToChar(input).ToString();

            //If end of line, iterate over the string
            if (Row.Contains(Environment.NewLine))
            {
                // Trimming removes the newline, so patterns and parsers see bare text.
                Row = Row.Trim();
                //Copy the row so that we can clear the row variable
                String tempRow = Row;
                Row = String.Empty;

                //Lock the container so that we can iterate this without worrying about thread synchronization
                lock (thisLock)
                {
                    //Loops over a copy of the list so that parsers can be removed while iterating
                    foreach (Parser parser in new List<Parser>(ParserList))
                    {
                        //If the string contains text and there is a match in the current parser, enter parseCommal
                        if (tempRow.Length > 1 && Regex.IsMatch(tempRow, parser.RegexMatch))
                        {
                            //Parse the command, if it returns false the line is not passed on
                            if (!parser.ParseCommand(tempRow))
                            { 
                                // A parser returning false swallows the line, and the parsers
                                // after it do not see it.
                                return String.Empty;
                            }
                        }
                    }
                }
                //Pass the completed line
                return tempRow;
            }
            //Don't pass incomplete lines
            return String.Empty;
        }
    }
}
